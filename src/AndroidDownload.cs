using System.IO;
using System.Net.Http;

namespace Lordador.NativeShell.Android;

public partial class AndroidPlatform {
	static readonly HttpClient Http = new();

	/// Fetches a page's download with the page's user agent and saves it like any other file.
	public async void Download(Uri target, string? userAgent, string? contentDisposition, string? mimeType)
	{
		try {
			using var request = new HttpRequestMessage(HttpMethod.Get, target);
			if (!string.IsNullOrWhiteSpace(userAgent)) {
				request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
			}
			using var response = await Http.SendAsync(request);
			response.EnsureSuccessStatusCode();
			var content = await response.Content.ReadAsByteArrayAsync();
			await SaveFile(FileNameFor(target, contentDisposition, mimeType), mimeType, content);
		} catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException) {
			Report("download: " + error.Message);
		}
	}
}
