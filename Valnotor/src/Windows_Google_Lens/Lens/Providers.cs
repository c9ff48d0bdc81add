using System;

namespace Windows_Google_Lens.Lens
{
	/// <summary>
	/// A provider whose service takes an image as a multipart form post and answers with a
	/// redirect to its result page.
	/// </summary>
	public class UploadProvider : Provider
	{
		public readonly Uri UploadUri;
		public readonly string FileField;

		public UploadProvider(string providerName, Uri uploadUri, string fileField) : base(providerName)
		{
			UploadUri = uploadUri;
			FileField = fileField;
		}
	}

	public static class Providers
	{
		public static readonly UploadProvider GoogleLens =
			new UploadProvider("Google Lens", new Uri("https://lens.google.com/v3/upload"), "encoded_image");
	}
}
