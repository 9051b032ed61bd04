/*
 * Drives one geometry check through ITrebleAppApi. It starts the task, then polls its state every
 * PollInterval and reports the service's status text and percent, with a generic text while the
 * service gives none. On Completed it fetches the result and, only when a feedback URL is set,
 * downloads the feedback JSON. An Error, Failed or Cancelled state returns an error-only result
 * instead of throwing. Cancelling the token ends polling, asks the service to cancel the task and
 * rethrows.
 */
using Microsoft.Extensions.Logging;
using FennoNex.Services.TrebleApp;

namespace FennoNex.Services.GeometryCheck;

/// <summary>
/// Runs a geometry check on the service: starts the task, polls it until it completes, fails or is
/// cancelled, then fetches the result and its feedback.
/// </summary>
public class GeometryCheckService : IGeometryCheckService
{
	/// <summary>
	/// Static and writable, so a change applies to the next wait of every running check.
	/// </summary>
	internal static TimeSpan PollInterval = TimeSpan.FromSeconds(1);

	private readonly ITrebleAppApi _trebleApi;
	private readonly ILogger<GeometryCheckService> _log;

	public GeometryCheckService(ITrebleAppApi trebleApi, ILogger<GeometryCheckService> log)
	{
		_trebleApi = trebleApi;
		_log = log;
	}

	public async Task<GeometryCheckRunResult?> RunAsync(long uploadId, IProgress<GeometryCheckProgress>? progress, CancellationToken cancellationToken)
	{
		var task = await _trebleApi.StartGeometryCheckAsync(uploadId, new GeometryCheckSettingsDto())
			?? throw new InvalidOperationException("The geometry check did not start");
		_log.LogInformation("Geometry check {TaskId} started for upload {UploadId}", task.Id, uploadId);
		try
		{
			while (true)
			{
				// Checked before each poll, so a token cancelled during a request stops the loop
				// here; the catch below turns this exception into a cancel on the service.
				cancellationToken.ThrowIfCancellationRequested();
				var state = (await _trebleApi.GetGeometryCheckTaskAsync(task.Id))?.Task;
				// A missing task or status gives an empty string, which matches no end state, so
				// polling goes on.
				var status = state?.Status ?? "";
				progress?.Report(new GeometryCheckProgress(
					string.IsNullOrWhiteSpace(state?.UserStatusMsg) ? "Geometry check running..." : state.UserStatusMsg,
					state?.ProgressPercentage));

				// Completed is matched ignoring case, while the failure names below must match
				// exactly.
				if (status.Equals("Completed", StringComparison.OrdinalIgnoreCase))
				{
					var result = await _trebleApi.GetGeometryCheckResultAsync(task.Id)
						?? throw new InvalidOperationException("The geometry check gave no result");
					var feedback = string.IsNullOrWhiteSpace(result.FeedbackDownloadUrl)
						? null
						: await _trebleApi.DownloadFeedbackJsonAsync(result.FeedbackDownloadUrl);
					return new GeometryCheckRunResult(result.MeshUploadId, null, feedback);
				}
				if (status is "Error" or "Failed" or "Cancelled")
				{
					_log.LogWarning("Geometry check {TaskId} ended as {Status}: {Details}", task.Id, status, state?.ErrorDetails);
					// For example, a Failed task without a user message gives "Geometry check
					// failed.".
					return new GeometryCheckRunResult(null,
						string.IsNullOrWhiteSpace(state?.UserErrorMessage) ? $"Geometry check {status.ToLowerInvariant()}." : state.UserErrorMessage,
						null);
				}
				await Task.Delay(PollInterval, cancellationToken);
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			_log.LogInformation("Geometry check {TaskId} cancelled, cancelling it on the service", task.Id);
			// A failing cancel request is only logged, so the caller still gets the original
			// cancellation.
			try
			{
				await _trebleApi.CancelGeometryCheckAsync(task.Id);
			}
			catch (Exception ex)
			{
				_log.LogWarning(ex, "Could not cancel geometry check {TaskId}", task.Id);
			}
			throw;
		}
	}
}
