/*
 * Base for named image-search providers; a name "Sample" prints as "{Sample image searching
 * provider}".
 */
namespace Windows_Google_Lens.Lens
{
    public abstract class Provider
    {
		public readonly string ProviderName;

        public Provider(string providerName)
		{
			ProviderName = providerName;
		}

		public override string ToString() => $"{{{ProviderName} image searching provider}}";
	}
}
