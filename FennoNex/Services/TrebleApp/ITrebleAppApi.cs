/*
 * Declares each call the plug-in makes to the service: projects, spaces, model bases and their
 * models, thumbnails, users, version checks, download URLs, issue reports and the geometry-check
 * task. Stored files are referred to by long upload ids, while projects, spaces, model bases,
 * models and check tasks use Guids.
 */
namespace FennoNex.Services.TrebleApp;

/// <summary>
/// The service API as the plug-in uses it; <see cref="TrebleAppApi"/> is its HTTP client.
/// </summary>
public interface ITrebleAppApi
{
	System.Threading.Tasks.Task<ICollection<ProjectDto>?> GetProjectsAsync();
	System.Threading.Tasks.Task<ProjectDto?> GetProjectByIdAsync(Guid projectId);
	System.Threading.Tasks.Task<ProjectDto?> CreateProjectAsync(string name, string? description);
	/// <summary>
	/// Project ids go in as strings here and in CreateSpaceAsync, but as Guids in
	/// GetProjectByIdAsync and CreateModelBaseAsync.
	/// </summary>
	System.Threading.Tasks.Task<ICollection<SpaceDto>?> GetSpacesByProjectIdAsync(string projectId);
	System.Threading.Tasks.Task<SpaceDto?> GetSpaceByIdAsync(Guid spaceId);
	System.Threading.Tasks.Task<SpaceDto?> CreateSpaceAsync(string name, string projectId, string? description = null, string? tag = null);
	System.Threading.Tasks.Task<ICollection<ModelBaseDto>?> GetModelBasesAsync(Guid spaceId);
	System.Threading.Tasks.Task<ModelBaseDto?> GetModelBaseByIdAsync(Guid modelBaseId);
	System.Threading.Tasks.Task<ModelBaseDto?> CreateModelBaseAsync(Guid projectId, string name);
	System.Threading.Tasks.Task DeleteModelBaseAsync(Guid modelBaseId);
	System.Threading.Tasks.Task<ICollection<ModelDto>?> GetModelsByBaseIdAsync(Guid modelBaseId);
	System.Threading.Tasks.Task<ModelDto?> GetModelAsync(Guid modelId);
	/// <summary>
	/// The zip and thumbnail ids are longs, the same kind of upload id that GetDownloadUrlAsync and
	/// StartGeometryCheckAsync take; only the thumbnail id may be null.
	/// </summary>
	System.Threading.Tasks.Task<ModelDto?> CreateModelAsync(
		Guid modelBaseId, string name, Guid documentReferenceId,
		long trebleGeometryZipId, string sourceModelSha256,
		string application, string applicationVersion,
		long? thumbnailId, string pluginVersion,
		long sourceGeometryZipId, string modelSha256);
	System.Threading.Tasks.Task<IDictionary<Guid, string>?> GetThumbnailsForModelBasesAsync(List<Guid> modelBaseIds);
	System.Threading.Tasks.Task<UserDto?> GetUserByAuth0IdAsync(string auth0Id);
	System.Threading.Tasks.Task<UserDto?> CreateUserAsync(UserDto user);
	System.Threading.Tasks.Task<StringResponse> GetLatestUrlAsync();
	System.Threading.Tasks.Task<StringResponse> GetMinSupportedVersionAsync();
	System.Threading.Tasks.Task<string?> GetDownloadUrlAsync(long? fileUploadId);
	System.Threading.Tasks.Task ResendEmailVerificationAsync();
	System.Threading.Tasks.Task CreateIssueReportAsync(string? description, string errorMessage, string application, long? fileUploadId);
	/// <summary>
	/// GeometryCheckService calls these in order: it starts a check with an upload id, polls the
	/// task by its id, fetches the result once the task completes and downloads feedback from the
	/// result's URL. It sends the cancel when its token is cancelled.
	/// </summary>
	System.Threading.Tasks.Task<GeometryCheckTaskDto?> StartGeometryCheckAsync(long fileUploadId, GeometryCheckSettingsDto settings);
	System.Threading.Tasks.Task<GeometryCheckTaskDto?> GetGeometryCheckTaskAsync(Guid geometryCheckTaskId);
	System.Threading.Tasks.Task<GeometryCheckResultDto?> GetGeometryCheckResultAsync(Guid taskId);
	System.Threading.Tasks.Task CancelGeometryCheckAsync(Guid geometryCheckTaskId);
	System.Threading.Tasks.Task<GeometryCheckFeedbackDto?> DownloadFeedbackJsonAsync(string feedbackUrl);
}
