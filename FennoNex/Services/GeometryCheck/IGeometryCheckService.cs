using FennoNex.Services.TrebleApp;

namespace FennoNex.Services.GeometryCheck;

/// <summary>
/// Status text of a running check, with its percent when the service gives one.
/// </summary>
public record GeometryCheckProgress(string Status, double? Percent);

/// <summary>
/// A finished check: the processed mesh's upload id and the feedback, or the user error message
/// of a check that failed.
/// </summary>
public record GeometryCheckRunResult(string? MeshUploadId, string? ErrorMessage, GeometryCheckFeedbackDto? Feedback);

public interface IGeometryCheckService
{
	/// <summary>
	/// Checks an uploaded file. A cancelled token cancels the check on the service too and ends in
	/// OperationCanceledException.
	/// </summary>
	Task<GeometryCheckRunResult?> RunAsync(long uploadId, IProgress<GeometryCheckProgress>? progress, CancellationToken cancellationToken);
}
