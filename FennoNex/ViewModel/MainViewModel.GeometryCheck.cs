/*
 * Adds two features to the main view model: a geometry check command and the loader for the fetch
 * dialog's list of model bases. The check exports the Rhino geometry to a zip in a temp folder,
 * uploads it to the binary store, and runs the check service on the upload id with a ten-minute
 * limit. It then fills the error, warning and feedback collections from the result. A stored
 * geometry hash lets a repeat run reuse earlier results while the geometry is unchanged. The model
 * base loader coalesces overlapping calls into a single follow-up reload.
 */
using System.Text.Json;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using Rhino;
using FennoNex.Services;
using FennoNex.Services.BinaryStore;
using FennoNex.Services.GeometryCheck;
using FennoNex.Services.TrebleApp;
using static FennoNex.Util;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace FennoNex.ViewModel
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The RelayCommand attribute generates a bindable command from this method; the guard
        /// makes it do nothing while CanRunGeometryCheck is false.
        /// </summary>
        [RelayCommand]
        private async Task CheckGeometry()
        {
            if (CanRunGeometryCheck)
                await ExportAndRunGeometryCheckAsync();
        }

        /// <summary>
        /// Runs one full check: it resets the UI flags, exports, uploads, runs the check and
        /// publishes the results. Each stage writes its own status text, and the finally block
        /// always restores the idle state and removes the temp folder, including on early returns.
        /// </summary>
        async Task ExportAndRunGeometryCheckAsync()
        {
            _log.LogInformation("{Method}: starting geometry check", nameof(CheckGeometry));
            // Cancelling the previous source makes an earlier run still waiting in RunAsync see
            // its linked token cancelled, so a new start supersedes it.
            _geometryCheckCts?.Cancel();
            _geometryCheckCts?.Dispose();
            _geometryCheckCts = new CancellationTokenSource();

            IsGeometryCheckRunning = true;
            // Interlocked keeps the increment atomic if other threads read or advance the epoch.
            Interlocked.Increment(ref _geometryCheckEpoch);
            HasGeometryCheckStatus = true;
            HasGeometryCheckResults = false;
            IsGeometryCheckProgressVisible = false;
            GeometryCheckPercent = 0;
            IsFeedbackPreviewOn = false;

            string? tempFolder = null;
            try
            {
                try
                {
                    // Reuse needs three things: a selected model with a nonzero upload id, a
                    // stored hash, and an ordinal match with the current hash. The return still
                    // passes through the finally block, where tempFolder is null.
                    if (SelectedModel != null && SelectedModel.ModelUploadId != 0 && _lastCheckedGeometryHash != null
                        && string.Equals(_rhinoDocService.GetTrebleGeometryHash(), _lastCheckedGeometryHash, StringComparison.Ordinal))
                    {
                        GeometryCheckStatus = "Geometry unchanged, using previous check results.";
                        HasGeometryCheckResults = true;
                        return;
                    }

                    // Stale feedback is cleared before exporting, so a failed export or upload
                    // leaves no old items on screen.
                    FeedbackItems.Clear();
                    SelectedFeedbackItem = null;

                    GeometryCheckErrors.Clear();
                    GeometryCheckWarnings.Clear();

                    GeometryCheckStatus = "Exporting geometry...";
                    tempFolder = IOUtil.GetTempFolder();
                    // The zip name and path are only meaningful when this returns true; the temp
                    // folder itself is removed in the finally block.
                    if (!_rhinoDocService.TryCreateSourceGeometryZip(tempFolder, out var zipFileName, out var zipFilePath))
                    {
                        GeometryCheckStatus = "Failed to export geometry for check.";
                        return;
                    }

                    GeometryCheckStatus = "Uploading geometry for check...";
                    // With no logged-in user this throws, which the general catch below turns into
                    // the "failed unexpectedly" status.
                    var userId = _userContext.CurrentUser?.Id.ToString() ?? throw new InvalidOperationException("No user logged in");
                    // Progress<T> runs its callback on the synchronization context captured here,
                    // so the byte counters update on that context.
                    var progress = new Progress<(long BytesTransferred, long TotalBytes)>(p =>
                    {
                        UploadBytesTransferred = p.BytesTransferred;
                        UploadTotalBytes = p.TotalBytes;
                    });
                    // zipFileName and zipFilePath are non-null here because
                    // TryCreateSourceGeometryZip returned true.
                    var result = await UploadFile(_binaryStoreApi, userId, zipFileName!, zipFilePath!, progress);
                    // Zeroing both counters after the upload hides the upload progress, as the two
                    // counters start together.
                    UploadTotalBytes = 0;
                    UploadBytesTransferred = 0;
                    // The store returns the id as a string; a non-numeric id stops the run before
                    // the check starts.
                    if (!long.TryParse(result.id, out var uploadId))
                    {
                        GeometryCheckStatus = "Upload returned an invalid ID.";
                        return;
                    }

                    GeometryCheckStatus = "Geometry check running...";

                    var checkProgress = new Progress<GeometryCheckProgress>(p =>
                    {
                        GeometryCheckStatus = p.Status;
                        // A null percent means the service reports no measurable progress, so the
                        // bar is hidden and the value falls back to 0.
                        IsGeometryCheckProgressVisible = p.Percent.HasValue;
                        GeometryCheckPercent = p.Percent ?? 0;
                    });

                    // The linked token cancels either when the ten-minute timeout fires or when a
                    // newer run cancels _geometryCheckCts. Both cases land in the
                    // OperationCanceledException handler.
                    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_geometryCheckCts.Token, timeoutCts.Token);
                    var runResult = await _geometryCheckService.RunAsync(uploadId, checkProgress, linkedCts.Token);
                    _log.LogInformation("Geometry check result: MeshUploadId={MeshUploadId}, ErrorMessage={ErrorMessage}, HasFeedback={HasFeedback}",
                        runResult?.MeshUploadId, runResult?.ErrorMessage, runResult?.Feedback != null);

                    // clear previous results
                    GeometryCheckErrors.Clear();
                    GeometryCheckWarnings.Clear();

                    // if we have feedback, use it to populate the UI
                    var feedback = runResult?.Feedback;
                    // With no feedback the error and warning lists stay empty, and the success
                    // branch below falls back to a generic summary.
                    if (feedback != null)
                    {
                        foreach (var err in feedback.Errors)
                        {
                            GeometryCheckErrors.Add(err);
                        }

                        foreach (var warn in feedback.Warnings)
                        {
                            GeometryCheckWarnings.Add(warn);
                        }

                        FeedbackItems.Clear();
                        var items = feedback.BuildFeedbackItems();
                        // The scale is read once per run and kept in a field, then used to order
                        // each item's offenses by proximity before the item is added.
                        _metersToDocScale = FeedbackConduit.GetMetersToDocScale();
                        foreach (var item in items)
                        {
                            FeedbackConduit.SortOffensesByProximity(item, _metersToDocScale);
                            FeedbackItems.Add(item);
                        }

                        // The first item is preselected, or null when the check produced no items.
                        SelectedFeedbackItem = FeedbackItems.Count > 0 ? FeedbackItems[0] : null;

                        _log.LogInformation("Geometry check completed: {ErrorCount} error(s), {WarningCount} warning(s), {BadgeCount} badge(s), {FaceCount} face(s), ExcludedFaces={ExcludedFaces}, IsolatedEdges={IsolatedEdges}, NakedEdges={NakedEdges}, SmallEdges={SmallEdges}, ProblemAreas={ProblemAreas}, SmallTetrahedrons={SmallTetrahedrons}, Volumes={VolumeCount}",
                            feedback.Errors.Count, feedback.Warnings.Count, items.Count, feedback.FaceCount, feedback.ExcludedFaces?.Count ?? 0, feedback.IsolatedEdges?.Count ?? 0, feedback.NakedEdges?.Count ?? 0, feedback.SmallEdges?.Count ?? 0, feedback.ProblemAreas?.Count ?? 0, feedback.SmallTetrahedrons?.Count ?? 0, feedback.Volumes?.Count ?? 0);
                    }

                    // if we got a result with the mesh upload ID and no error message, we can show it in the UI
                    if (runResult != null && string.IsNullOrEmpty(runResult.ErrorMessage) && !string.IsNullOrEmpty(runResult.MeshUploadId))
                    {
                        // updates the UI
                        HasGeometryCheckResults = true;
                        // This branch is reached only with a mesh upload id and no error message.
                        // Otherwise HasGeometryCheckResults stays false and the status keeps the
                        // last progress text.
                        HasGeometryCheckWarnings = feedback?.HasIssues ?? false;
                        GeometryCheckSummary = feedback?.Summary ?? "Geometry check completed.";

                        // Store hash of the geometry we just checked, so we skip re-checking if unchanged
                        try
                        {
                            // The hash is recorded only after a successful check. If hashing
                            // fails, only a warning is logged, the old hash stays in place, and a
                            // later run compares against it.
                            _lastCheckedGeometryHash = _rhinoDocService.GetTrebleGeometryHash();
                        }
                        catch (Exception hashEx)
                        {
                            _log.LogWarning(hashEx, "Failed to compute geometry hash after check");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation by a newer run and the ten-minute timeout both land here with
                    // the same status.
                    _log.LogInformation("{Method}: geometry check cancelled or timed out", nameof(CheckGeometry));
                    GeometryCheckStatus = "Geometry check cancelled.";
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "{Method}: geometry check failed", nameof(CheckGeometry));
                    GeometryCheckStatus = "Geometry check failed unexpectedly.";
                }
            }
            finally
            {
                IsGeometryCheckRunning = false;
                IsGeometryCheckProgressVisible = false;
                GeometryCheckPercent = 0;
                IOUtil.DeleteFolder(tempFolder);
            }
        }

        /// <summary>
        /// Rebuilds the fetch dialog's model base list for the selected space. Each base is shown
        /// with its newest model and its thumbnail; bases with no models or an unsupported
        /// application are skipped. A call made during a load only sets a flag, so several calls
        /// collapse into one reload after the current one ends.
        /// </summary>
        async Task LoadFetchDialogModelBases()
        {
            if (IsFetchDialogLoadingModels)
            {
                _fetchModelBasesRefreshPending = true;
                return;
            }

            IsFetchDialogLoadingModels = true;
            try
            {
                // The list is emptied first, so it stays empty when no valid space is selected.
                FetchDialogModelBases = new List<ModelBaseView>();

                // Guid.Empty is treated the same as no space.
                if (FetchDialogSelectedSpace?.Id is not null
                    && FetchDialogSelectedSpace.Id != Guid.Empty)
                {
                    var modelBases = await _trebleApi.GetModelBasesAsync(FetchDialogSelectedSpace.Id);

                    var modelBaseIds = modelBases.Select(x => x.Id).ToList();
                    var thumbnails = await _trebleApi.GetThumbnailsForModelBasesAsync(modelBaseIds);
                    // Keyed by model base id so each base can look up its thumbnail; a base
                    // without one gets the default value from TryGetValue.
                    var thumbnailDict = thumbnails.ToDictionary(x => x.Key, y => y.Value);

                    var modelBaseViews = new List<ModelBaseView>();
                    foreach (var modelBase in modelBases)
                    {
                        thumbnailDict.TryGetValue(modelBase.Id, out var thumbnail);
                        // Models are fetched one base at a time, so this makes one request per
                        // base, awaited in sequence.
                        var modelsByBase = await _trebleApi.GetModelsByBaseIdAsync(modelBase.Id);
                        if (modelsByBase.Any())
                        {
                            // The newest model by CreationTime decides the application check; a
                            // null Application is looked up as an empty string.
                            var latestModel = modelsByBase.OrderByDescending(x => x.CreationTime).First();
                            if (UnsupportedFetchApplications.Contains(latestModel.Application ?? ""))
                            {
                                continue;
                            }
                            var item = ModelBaseView.FromBase(modelBase, latestModel, thumbnail);
                            item.IsCurrentGeometry = modelBase.Id == SelectedModelBase?.Id;
                            modelBaseViews.Add(item);
                        }
                    }
                    // The final list is ordered newest first by CreatedAt.
                    FetchDialogModelBases = new List<ModelBaseView>(modelBaseViews.OrderByDescending(x => x.CreatedAt));
                }
            }
            finally
            {
                IsFetchDialogLoadingModels = false;
                // The pending reload is started fire-and-forget after the flag is cleared, and any
                // failure in it is only logged.
                if (_fetchModelBasesRefreshPending)
                {
                    _fetchModelBasesRefreshPending = false;
                    LoadFetchDialogModelBases().SafeFireAndForget(e => _log.LogError(e, $"{nameof(LoadFetchDialogModelBases)} failed"));
                }
            }
        }
    }
}
