using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Windows_Google_Lens.Lens
{
	public static class Worker
	{
		/// <summary>
		/// Uploads the image to the provider's service and opens the result page it redirects to
		/// in the default browser. Failures throw to the caller.
		/// </summary>
		public static async Task LaunchLens(UploadProvider provider, Task<byte[]> imageByteSource)
		{
			byte[] bytes = await imageByteSource;

			using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
			using (var client = new HttpClient(handler))
			using (var form = new MultipartFormDataContent())
			{
				var image = new ByteArrayContent(bytes);
				image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
				form.Add(image, provider.FileField, "image.png");

				using (HttpResponseMessage response = await client.PostAsync(provider.UploadUri, form))
				{
					Uri result = response.Headers.Location
						?? throw new HttpRequestException(provider + " gave no result page (" + (int)response.StatusCode + " " + response.ReasonPhrase + ")");
					if (!result.IsAbsoluteUri)
					{
						result = new Uri(provider.UploadUri, result);
					}
					Process.Start(result.AbsoluteUri);
				}
			}
		}
	}
}
