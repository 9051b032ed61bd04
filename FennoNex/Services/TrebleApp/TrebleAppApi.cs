/*
 * Wraps the service's HTTP endpoints as typed async methods. Each public method builds a path with
 * its query parameters and passes it to a private GET, POST, PATCH or DELETE helper. Those helpers
 * share one HttpClient, check the status with EnsureSuccessOrThrowAsync and parse the body with
 * DeserializeOrThrow. The public constructor puts a TrebleHttpRequestHandler in front of a plain
 * HttpClientHandler, so requests pass through it; a request that sets SkipAuthenticationOption
 * opts out, as the plugin queries and the feedback download do. Status failures and unreadable
 * bodies in the helpers both surface as TrebleApiException.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using FennoNex.Services.Authentication;

namespace FennoNex.Services.TrebleApp;

/// <summary>
/// Typed client for the service API. Every helper builds an absolute URL from the trimmed base URL,
/// throws TrebleApiException on a non-success status, and disposes the response before returning.
/// </summary>
public class TrebleAppApi : ITrebleAppApi
{
	/// <summary>
	/// Created once in the constructor and used for the object's whole life; every request,
	/// including those that skip authentication, goes through it and its handler chain.
	/// </summary>
	private readonly System.Net.Http.HttpClient _httpClient;
	/// <summary>
	/// Kept without a trailing slash because every path starts with '/', so a base ending in "/"
	/// would otherwise give a double slash when the two are joined.
	/// </summary>
	private readonly string _baseUrl;
	/// <summary>
	/// Optional, and null after the internal constructor, which is why every log call is
	/// null-conditional.
	/// </summary>
	private readonly ILogger<TrebleHttpRequestHandler>? _logger;

	/// <summary>
	/// Web defaults write camelCase property names and match names case-insensitively when reading;
	/// this one instance serves all serialization and parsing here.
	/// </summary>
	private static readonly System.Text.Json.JsonSerializerOptions _jsonOptions =
		new(System.Text.Json.JsonSerializerDefaults.Web);

	public TrebleAppApi(
		string baseUrl,
		IAuthenticationService authService,
		string pluginVersion,
		ILogger<TrebleHttpRequestHandler>? logger = null)
	{
		// Trimmed first so the same value serves both as BaseAddress and as the prefix of the
		// absolute request URLs.
		_baseUrl = baseUrl.TrimEnd('/');
		_logger = logger;
		// The handler receives the authentication service and logger; its inner HttpClientHandler
		// performs the actual network I/O.
		var handler = new TrebleHttpRequestHandler(authService, logger)
		{
			InnerHandler = new System.Net.Http.HttpClientHandler(),
		};
		// BaseAddress is set, but the helpers pass absolute URLs built from _baseUrl, so it would
		// only take effect for a relative request URI.
		_httpClient = new System.Net.Http.HttpClient(handler)
		{
			BaseAddress = new System.Uri(_baseUrl),
		};
		// TryParseAdd returns false rather than throwing when the version text does not form a
		// valid product token, in which case no User-Agent is added.
		_httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd($"FennoNexClient/{pluginVersion}");
	}

	/// <summary>
	/// Internal constructor for testing — allows injecting a custom HttpClient.
	/// </summary>
	internal TrebleAppApi(System.Net.Http.HttpClient httpClient, string baseUrl)
	{
		// The supplied client is used as is, with its own handlers; no User-Agent is set and
		// _logger stays null.
		_httpClient = httpClient;
		_baseUrl = baseUrl.TrimEnd('/');
	}

	/// <summary>
	/// Reads the body only on failure, so it can be logged and carried in the exception; on success
	/// the content is left unread for the caller.
	/// </summary>
	private async System.Threading.Tasks.Task EnsureSuccessOrThrowAsync(
		System.Net.Http.HttpResponseMessage response,
		string path)
	{
		if (!response.IsSuccessStatusCode)
		{
			var content = await response.Content.ReadAsStringAsync();
			// Logs at most the first 500 characters, e.g. a 2,000-character error page logs only
			// its first 500, while the exception receives the full text.
			_logger?.LogWarning("API error: {StatusCode} for {Path} — {Body}",
				(int)response.StatusCode, path,
				content?.Length > 500 ? content.Substring(0, 500) : content);
			throw new TrebleApiException(response.StatusCode, content);
		}
	}

	/// <summary>
	/// Both a "null" JSON literal and malformed JSON become TrebleApiException with status 500,
	/// so callers handle one exception type. The real HTTP status appears only in the message.
	/// </summary>
	private T DeserializeOrThrow<T>(string json, string path, System.Net.HttpStatusCode responseStatusCode)
	{
		try
		{
			// A JSON literal null yields null for the reference types used here and is rejected
			// just below.
			var deserialized = System.Text.Json.JsonSerializer.Deserialize<T>(json, _jsonOptions);
			if (deserialized == null)
			{
				throw new TrebleApiException(System.Net.HttpStatusCode.InternalServerError, json,
					$"Empty JSON payload for '{path}' (HTTP {(int)responseStatusCode})");
			}

			return deserialized;
		}
		catch (System.Text.Json.JsonException ex)
		{
			// Parse errors are rewrapped with the raw JSON and the JsonException attached, so
			// callers see one exception type.
			throw new TrebleApiException(System.Net.HttpStatusCode.InternalServerError, json,
				$"Invalid JSON payload for '{path}' (HTTP {(int)responseStatusCode})", ex);
		}
	}

	/// <summary>
	/// Every helper keeps the same order: send, check status, read body, stop timer, parse. The
	/// timer stops only on success, so the logged time covers sending and reading the body.
	/// </summary>
	private async System.Threading.Tasks.Task<T> GetAsync<T>(string path)
	{
		_logger?.LogDebug("API GET {Path}", path);
		var sw = System.Diagnostics.Stopwatch.StartNew();
		// If sending itself fails, for example on a network error, the exception leaves before the
		// try block, since no response exists to dispose.
		var response = await _httpClient.GetAsync($"{_baseUrl}{path}");
		try
		{
			await EnsureSuccessOrThrowAsync(response, path);
			var json = await response.Content.ReadAsStringAsync();
			sw.Stop();
			_logger?.LogDebug("API GET {Path} completed in {Elapsed}ms", path, sw.ElapsedMilliseconds);
			return DeserializeOrThrow<T>(json, path, response.StatusCode);
		}
		finally
		{
			response.Dispose();
		}
	}

	/// <summary>
	/// With a null body no content is sent; CreateModelBaseAsync uses this, because its arguments
	/// travel in the query string.
	/// </summary>
	private async System.Threading.Tasks.Task<T> PostAsync<T>(string path, object? body = null)
	{
		_logger?.LogDebug("API POST {Path}", path);
		System.Net.Http.HttpContent? content = null;
		if (body != null)
			content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(body, _jsonOptions), System.Text.Encoding.UTF8, "application/json");

		var sw = System.Diagnostics.Stopwatch.StartNew();
		var response = await _httpClient.PostAsync($"{_baseUrl}{path}", content);
		try
		{
			await EnsureSuccessOrThrowAsync(response, path);
			var json = await response.Content.ReadAsStringAsync();
			sw.Stop();
			_logger?.LogDebug("API POST {Path} completed in {Elapsed}ms", path, sw.ElapsedMilliseconds);
			return DeserializeOrThrow<T>(json, path, response.StatusCode);
		}
		finally
		{
			response.Dispose();
		}
	}

	/// <summary>
	/// Overload for endpoints whose reply is not needed; on success the body is never read.
	/// </summary>
	private async System.Threading.Tasks.Task PostAsync(string path, object? body = null)
	{
		_logger?.LogDebug("API POST {Path}", path);
		System.Net.Http.HttpContent? content = null;
		if (body != null)
			content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(body, _jsonOptions), System.Text.Encoding.UTF8, "application/json");

		var sw = System.Diagnostics.Stopwatch.StartNew();
		var response = await _httpClient.PostAsync($"{_baseUrl}{path}", content);
		try
		{
			await EnsureSuccessOrThrowAsync(response, path);
			sw.Stop();
			_logger?.LogDebug("API POST {Path} completed in {Elapsed}ms", path, sw.ElapsedMilliseconds);
		}
		finally
		{
			response.Dispose();
		}
	}

	/// <summary>
	/// Builds a PATCH HttpRequestMessage and sends it with SendAsync; the using declaration
	/// disposes the request, and with it the content, when the method returns.
	/// </summary>
	private async System.Threading.Tasks.Task<T> PatchAsync<T>(string path, object? body = null)
	{
		_logger?.LogDebug("API PATCH {Path}", path);
		System.Net.Http.HttpContent? content = null;
		if (body != null)
			content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(body, _jsonOptions), System.Text.Encoding.UTF8, "application/json");

		using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Patch, $"{_baseUrl}{path}") { Content = content };
		var sw = System.Diagnostics.Stopwatch.StartNew();
		var response = await _httpClient.SendAsync(request);
		try
		{
			await EnsureSuccessOrThrowAsync(response, path);
			var json = await response.Content.ReadAsStringAsync();
			sw.Stop();
			_logger?.LogDebug("API PATCH {Path} completed in {Elapsed}ms", path, sw.ElapsedMilliseconds);
			return DeserializeOrThrow<T>(json, path, response.StatusCode);
		}
		finally
		{
			response.Dispose();
		}
	}

	/// <summary>
	/// Used by CancelGeometryCheckAsync, which sends no body and ignores the reply.
	/// </summary>
	private async System.Threading.Tasks.Task PatchAsync(string path, object? body = null)
	{
		_logger?.LogDebug("API PATCH {Path}", path);
		System.Net.Http.HttpContent? content = null;
		if (body != null)
			content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(body, _jsonOptions), System.Text.Encoding.UTF8, "application/json");

		using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Patch, $"{_baseUrl}{path}") { Content = content };
		var sw = System.Diagnostics.Stopwatch.StartNew();
		var response = await _httpClient.SendAsync(request);
		try
		{
			await EnsureSuccessOrThrowAsync(response, path);
			sw.Stop();
			_logger?.LogDebug("API PATCH {Path} completed in {Elapsed}ms", path, sw.ElapsedMilliseconds);
		}
		finally
		{
			response.Dispose();
		}
	}

	/// <summary>
	/// Used by DeleteModelBaseAsync; the generic overload below parses a reply body instead.
	/// </summary>
	private async System.Threading.Tasks.Task DeleteAsync(string path)
	{
		_logger?.LogDebug("API DELETE {Path}", path);
		var sw = System.Diagnostics.Stopwatch.StartNew();
		var response = await _httpClient.DeleteAsync($"{_baseUrl}{path}");
		try
		{
			await EnsureSuccessOrThrowAsync(response, path);
			sw.Stop();
			_logger?.LogDebug("API DELETE {Path} completed in {Elapsed}ms", path, sw.ElapsedMilliseconds);
		}
		finally
		{
			response.Dispose();
		}
	}

	private async System.Threading.Tasks.Task<T> DeleteAsync<T>(string path)
	{
		_logger?.LogDebug("API DELETE {Path}", path);
		var sw = System.Diagnostics.Stopwatch.StartNew();
		var response = await _httpClient.DeleteAsync($"{_baseUrl}{path}");
		try
		{
			await EnsureSuccessOrThrowAsync(response, path);
			var json = await response.Content.ReadAsStringAsync();
			sw.Stop();
			_logger?.LogDebug("API DELETE {Path} completed in {Elapsed}ms", path, sw.ElapsedMilliseconds);
			return DeserializeOrThrow<T>(json, path, response.StatusCode);
		}
		finally
		{
			response.Dispose();
		}
	}

	/// <summary>
	/// Lists are parsed as List&lt;T&gt; and returned as ICollection; an empty JSON array gives an
	/// empty list, not an exception.
	/// </summary>
	public async System.Threading.Tasks.Task<ICollection<ProjectDto>?> GetProjectsAsync()
		=> await GetAsync<List<ProjectDto>>("/api/v2/Project/GetProjects");

	/// <summary>
	/// Guids format with the default hyphenated form and need no escaping, unlike free-text ids
	/// such as projectId in GetSpacesByProjectIdAsync.
	/// </summary>
	public async System.Threading.Tasks.Task<ProjectDto?> GetProjectByIdAsync(Guid projectId)
		=> await GetAsync<ProjectDto>($"/api/v2/Project/GetProjectById?id={projectId}");

	public async System.Threading.Tasks.Task<ProjectDto?> CreateProjectAsync(string name, string? description)
	{
		var body = new CreateProjectDto { Name = name, Description = description };
		return await PostAsync<ProjectDto>("/api/v2/Project/CreateProject", body);
	}

	public async System.Threading.Tasks.Task<ICollection<SpaceDto>?> GetSpacesByProjectIdAsync(string projectId)
		=> await GetAsync<List<SpaceDto>>($"/api/Space/GetSpacesByProjectId?projectId={Uri.EscapeDataString(projectId)}");

	public async System.Threading.Tasks.Task<SpaceDto?> GetSpaceByIdAsync(Guid spaceId)
		=> await GetAsync<SpaceDto>($"/api/Space/GetSpaceById?spaceId={spaceId}");

	public async System.Threading.Tasks.Task<SpaceDto?> CreateSpaceAsync(string name, string projectId, string? description = null, string? tag = null)
	{
		// Anonymous object serialized with the web options, so the fields go out as name,
		// description, tag and projectId, and null values are written as JSON null.
		var body = new { Name = name, Description = description, Tag = tag, ProjectId = projectId };
		return await PostAsync<SpaceDto>("/api/Space/CreateSpace", body);
	}

	public async System.Threading.Tasks.Task<ICollection<ModelBaseDto>?> GetModelBasesAsync(Guid spaceId)
		=> await GetAsync<List<ModelBaseDto>>($"/api/Model/GetModelBases?spaceId={spaceId}");

	public async System.Threading.Tasks.Task<ModelBaseDto?> GetModelBaseByIdAsync(Guid modelBaseId)
		=> await GetAsync<ModelBaseDto>($"/api/Model/GetModelBaseById?modelBaseId={modelBaseId}");

	/// <summary>
	/// Both values ride in the query string and the POST has no body; the name is escaped, so "A
	/// &amp; B" is sent as "A%20%26%20B".
	/// </summary>
	public async System.Threading.Tasks.Task<ModelBaseDto?> CreateModelBaseAsync(Guid projectId, string name)
		=> await PostAsync<ModelBaseDto>($"/api/Model/CreateModelBase?projectId={projectId}&modelName={Uri.EscapeDataString(name)}");

	public async System.Threading.Tasks.Task DeleteModelBaseAsync(Guid modelBaseId)
		=> await DeleteAsync($"/api/Model/DeleteModelBase?modelBaseId={modelBaseId}");

	public async System.Threading.Tasks.Task<ICollection<ModelDto>?> GetModelsByBaseIdAsync(Guid modelBaseId)
		=> await GetAsync<List<ModelDto>>($"/api/Model/GetModelsByBaseId?modelBaseId={modelBaseId}");

	public async System.Threading.Tasks.Task<ModelDto?> GetModelAsync(Guid modelId)
		=> await GetAsync<ModelDto>($"/api/Model/GetModel?modelId={modelId}");

	public async System.Threading.Tasks.Task<ModelDto?> CreateModelAsync(
		Guid modelBaseId, string name, Guid documentReferenceId,
		long trebleGeometryZipId, string sourceModelSha256,
		string application, string applicationVersion,
		long? thumbnailId, string pluginVersion,
		long sourceGeometryZipId, string modelSha256)
	{
		// Strings are capped before sending: 44 characters for the two hash fields, 64 for the
		// application, version and plugin-version texts; shorter or null values pass through
		// unchanged.
		var body = new CreateModelRequestDto
		{
			ModelBaseId = modelBaseId,
			ModelName = name,
			ExternalIds = [documentReferenceId],
			ModelUploadId = trebleGeometryZipId,
			SourceModelSha256 = Truncate(sourceModelSha256, 44),
			Application = Truncate(application, 64),
			ApplicationVersion = Truncate(applicationVersion, 64),
			ThumbnailUploadId = thumbnailId,
			ApplicationPluginVersion = Truncate(pluginVersion, 64),
			SourceModelUploadId = sourceGeometryZipId,
			ModelSha256 = Truncate(modelSha256, 44),
		};
		return await PostAsync<ModelDto>("/api/v2/Model/CreateModel", body);
	}

	/// <summary>
	/// Null and strings within the limit are returned as they are; a 70-character value with a
	/// limit of 64 keeps its first 64 characters.
	/// </summary>
	private static string? Truncate(string? value, int maxLength)
		=> value != null && value.Length > maxLength ? value[..maxLength] : value;

	public async System.Threading.Tasks.Task<IDictionary<Guid, string>?> GetThumbnailsForModelBasesAsync(List<Guid> modelBaseIds)
	{
		// The ids go out as a JSON array in the POST body, and the reply is read as a list of
		// key/value pairs.
		var result = await PostAsync<List<KeyValuePair<Guid, string>>>("/api/Model/GetThumbnailsForModelBases", modelBaseIds);
		// ToDictionary throws if the reply lists the same model-base id twice.
		return result?.ToDictionary(x => x.Key, x => x.Value);
	}

	/// <summary>
	/// The id is free text that may hold reserved URL characters, so it is escaped before going
	/// into the query string.
	/// </summary>
	public async System.Threading.Tasks.Task<UserDto?> GetUserByAuth0IdAsync(string auth0Id)
		=> await GetAsync<UserDto>($"/api/User/GetUserByAuth0Id?auth0Id={Uri.EscapeDataString(auth0Id)}");

	public async System.Threading.Tasks.Task<UserDto?> CreateUserAsync(UserDto user)
		=> await PostAsync<UserDto>("/api/User/CreateUser", user);

	public System.Threading.Tasks.Task<StringResponse> GetLatestUrlAsync()
		=> PostPluginQueryAsync("/api/Plugin/GetLatestUrl");

	public System.Threading.Tasks.Task<StringResponse> GetMinSupportedVersionAsync()
		=> PostPluginQueryAsync("/api/Plugin/GetMinSupportedVersion");

	/// <summary>
	/// Sets SkipAuthenticationOption, which the handler reads, and posts an empty body with a fixed
	/// application query parameter. The reply is treated as text, not passed through
	/// DeserializeOrThrow.
	/// </summary>
	private async System.Threading.Tasks.Task<StringResponse> PostPluginQueryAsync(string path)
	{
		var url = $"{_baseUrl}{path}?application=rhino";
		using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url)
		{
			Content = new System.Net.Http.StringContent(string.Empty),
		};
		request.Options.Set(TrebleHttpRequestHandler.SkipAuthenticationOption, true);
		var response = await _httpClient.SendAsync(request);
		try
		{
			await EnsureSuccessOrThrowAsync(response, path);
			// Accepts either plain text or a JSON string: surrounding whitespace, then quotes, are
			// removed, so a body of "\"abc\"\n" becomes abc.
			var value = (await response.Content.ReadAsStringAsync()).Trim().Trim('"');
			return new StringResponse { Value = value };
		}
		finally
		{
			response.Dispose();
		}
	}

	/// <summary>
	/// A null id throws before any request is made; the reply is cleaned as text the same way as in
	/// the plugin queries.
	/// </summary>
	public async System.Threading.Tasks.Task<string?> GetDownloadUrlAsync(long? fileUploadId)
	{
		if (fileUploadId == null) throw new ArgumentNullException(nameof(fileUploadId));
		var url = $"/api/Upload/GetDownloadUrl?fileUploadId={fileUploadId.Value}";
		var response = await _httpClient.GetAsync($"{_baseUrl}{url}");
		try
		{
			await EnsureSuccessOrThrowAsync(response, url);
			return (await response.Content.ReadAsStringAsync()).Trim().Trim('"');
		}
		finally
		{
			response.Dispose();
		}
	}

	public async System.Threading.Tasks.Task ResendEmailVerificationAsync()
		=> await PostAsync("/api/User/ResendEmailVerification");

	public async System.Threading.Tasks.Task CreateIssueReportAsync(
		string? description, string errorMessage, string application, long? fileUploadId)
	{
		var body = new { Description = description, ErrorMessage = errorMessage, Application = application, FileUploadId = fileUploadId };
		// Uses the POST overload that does not read the reply.
		await PostAsync("/api/IssueReport/CreateNewIssueReport", body);
	}

	/// <summary>
	/// The upload id goes in the query string and the settings form the PATCH body.
	/// </summary>
	public async System.Threading.Tasks.Task<GeometryCheckTaskDto?> StartGeometryCheckAsync(
		long fileUploadId, GeometryCheckSettingsDto settings)
		=> await PatchAsync<GeometryCheckTaskDto>(
			$"/api/GeometryCheck/StartGeometryCheckTask?fileUploadId={fileUploadId}", settings);

	public async System.Threading.Tasks.Task<GeometryCheckTaskDto?> GetGeometryCheckTaskAsync(Guid geometryCheckTaskId)
		=> await GetAsync<GeometryCheckTaskDto>(
			$"/api/GeometryCheck/GetGeometryCheckTask?geometryCheckTaskId={geometryCheckTaskId}");

	public async System.Threading.Tasks.Task<GeometryCheckResultDto?> GetGeometryCheckResultAsync(Guid taskId)
		=> await GetAsync<GeometryCheckResultDto>(
			$"/api/GeometryCheck/GetGeometryCheckResult?taskId={taskId}");

	public async System.Threading.Tasks.Task CancelGeometryCheckAsync(Guid geometryCheckTaskId)
		=> await PatchAsync($"/api/GeometryCheck/CancelGeometryCheckTask?geometryCheckTaskId={geometryCheckTaskId}");

	/// <summary>
	/// Unlike the other calls, feedbackUrl is used as given rather than appended to _baseUrl. The
	/// body is parsed directly, so a null literal returns null and malformed JSON throws
	/// JsonException instead of TrebleApiException.
	/// </summary>
	public async System.Threading.Tasks.Task<GeometryCheckFeedbackDto?> DownloadFeedbackJsonAsync(string feedbackUrl)
	{
		// Feedback URL is a presigned URL — skip auth handling since it has its own signature
		using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, feedbackUrl);
		request.Options.Set(TrebleHttpRequestHandler.SkipAuthenticationOption, true);
		var response = await _httpClient.SendAsync(request);
		try
		{
			await EnsureSuccessOrThrowAsync(response, feedbackUrl);
			var json = await response.Content.ReadAsStringAsync();
			return System.Text.Json.JsonSerializer.Deserialize<GeometryCheckFeedbackDto>(json, _jsonOptions);
		}
		finally
		{
			response.Dispose();
		}
	}
}
