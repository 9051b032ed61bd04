using System.Net.Http;
using Microsoft.Extensions.Logging;
using FennoNex.Services.Authentication;
using FennoNex.Services.TrebleApp;

namespace FennoNex.Services.BinaryStore;

/// <summary>
/// Client of the binary store. Requests go through the same authenticating handler as the service
/// API, and a failed upload throws TrebleApiException with the response body.
/// </summary>
public class BinaryStoreApi : IBinaryStoreApi
{
	private readonly System.Net.Http.HttpClient _httpClient;
	private readonly string _baseUrl;

	private static readonly System.Text.Json.JsonSerializerOptions _jsonOptions =
		new(System.Text.Json.JsonSerializerDefaults.Web);

	public BinaryStoreApi(
		string baseUrl,
		IAuthenticationService authService,
		string pluginVersion,
		ILogger<TrebleHttpRequestHandler>? logger = null)
	{
		_baseUrl = baseUrl.TrimEnd('/');
		var handler = new TrebleHttpRequestHandler(authService, logger)
		{
			InnerHandler = new System.Net.Http.HttpClientHandler(),
		};
		// Large models take longer than HttpClient's default 100 seconds to send.
		_httpClient = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
		_httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd($"FennoNexClient/{pluginVersion}");
	}

	public async Task<FileUploadDto?> UploadFileForUserAsync(string userId, string fileName, string filePath, IProgress<(long, long)>? progress = null)
	{
		var url = $"{_baseUrl}/api/Upload/UploadFileForUser?userId={Uri.EscapeDataString(userId)}&fileName={Uri.EscapeDataString(fileName)}";
		await using var file = File.OpenRead(filePath);
		using var content = new ProgressStreamContent(file, progress);
		content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
		using var response = await _httpClient.PostAsync(url, content);
		var body = await response.Content.ReadAsStringAsync();
		if (!response.IsSuccessStatusCode)
			throw new TrebleApiException(response.StatusCode, body);
		return System.Text.Json.JsonSerializer.Deserialize<FileUploadDto>(body, _jsonOptions);
	}

	/// <summary>
	/// Sends a stream in 80 KiB blocks and reports (bytes sent, total bytes) after each block.
	/// </summary>
	private sealed class ProgressStreamContent : HttpContent
	{
		private readonly Stream _stream;
		private readonly IProgress<(long, long)>? _progress;

		public ProgressStreamContent(Stream stream, IProgress<(long, long)>? progress)
		{
			_stream = stream;
			_progress = progress;
		}

		protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
		{
			var buffer = new byte[81920];
			long total = _stream.Length, sent = 0;
			int read;
			while ((read = await _stream.ReadAsync(buffer)) > 0)
			{
				await stream.WriteAsync(buffer.AsMemory(0, read));
				sent += read;
				_progress?.Report((sent, total));
			}
		}

		protected override bool TryComputeLength(out long length)
		{
			length = _stream.Length;
			return true;
		}
	}
}
