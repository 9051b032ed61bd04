/*
 * Uploads the active Rhino model as a new revision of a Treble base model and returns the created
 * model, or null whenever it stops early. It runs a fixed sequence: version check, the two
 * geometry hashes, a comparison with the newest existing revision, export and upload of the source
 * zip, a server geometry check limited to ten minutes, an optional thumbnail, and finally model
 * creation with the collected IDs. Early stops are either silent or explained in a dialog, and
 * exceptions become error dialogs. Once past the base-ID check, the finally block resets progress
 * and busy state and deletes the temp folder.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using static FennoNex.Exceptions;
using FennoNex.Services;
using FennoNex.Services.BinaryStore;
using FennoNex.Services.GeometryCheck;
using FennoNex.Services.RhinoAbstractions;
using FennoNex.Services.TrebleApp;
using UnitsNet;
using FennoNex.Geometry;

namespace FennoNex.ViewModel;

public sealed partial class MainViewModel : ObservableObject
{

    async Task<ModelDto?> UploadModel(ModelBaseDto modelBase)
    {
        var totalStopwatch = Stopwatch.StartNew();
        // A null modelBase and an empty Id both yield Guid.Empty, which returns before IsBusy is
        // set or the try block is entered.
        var modelId = modelBase?.Id ?? Guid.Empty;

        if (modelId == Guid.Empty)
        {
            return null;
        }

        var revisionName = $"Revision of {modelBase.Name}";

        IsBusy = true;
        // Declared outside the try block so the finally block can delete it; it is still null if
        // the version check ends the call first.
        string? tempFolder = null;

        try
        {
            if (!await CheckVersionSupport())
            {
                return null;
            }
            tempFolder = IOUtil.GetTempFolder();

            _log.LogInformation("{Method}: init completed after {Elapsed} ms", nameof(UploadModel), totalStopwatch.ElapsedMilliseconds);

            var clientGeometryHash = _rhinoDocService.GetTrebleGeometryHash();
            // A missing hash ends the upload with no dialog from this method.
            if (clientGeometryHash == null)
            {
                return null;
            }

            var clientSourceGeometryHash = _rhinoDocService.GetTrebleSourceGeometryHash();
            if (clientSourceGeometryHash == null)
            {
                return null;
            }

            var modelsForBase = await _trebleApi.GetModelsByBaseIdAsync(modelId);
            // Only the newest revision by CreationTime is compared. If its SourceModelSha256
            // equals the local source hash, that revision is selected and nothing is uploaded.
            var existingModel = modelsForBase
                .OrderByDescending(x => x.CreationTime)
                .FirstOrDefault();
            if (existingModel is not null && existingModel.SourceModelSha256 == clientSourceGeometryHash)
            {
                SelectedModel = existingModel;
                _dialogService.ShowMessage("Geometry is unchanged since last upload.", "Geometry unchanged");
                return null;
            }

            _log.LogInformation("{Method}: hash check completed after {Elapsed} ms", nameof(UploadModel), totalStopwatch.ElapsedMilliseconds);

            if (!_rhinoDocService.TryCreateSourceGeometryZip(tempFolder, out var zipFileName, out var zipFilePath))
            {
                return null;
            }

            _log.LogInformation("{Method}: geometry export completed after {Elapsed} ms", nameof(UploadModel), totalStopwatch.ElapsedMilliseconds);

            var referenceId = _rhinoDocService.GetTrebleReferenceId();
            // A missing user throws here, which falls to the general catch and shows the generic
            // failure message.
            var userId = _userContext.CurrentUser?.Id.ToString() ?? throw new InvalidOperationException("No user logged in");

            // Progress<T> runs its callback on the synchronization context captured when it is
            // created, so the byte counters are updated there.
            var uploadProgress = new Progress<(long Transferred, long Total)>(p =>
            {
                UploadBytesTransferred = p.Transferred;
                UploadTotalBytes = p.Total;
            });

            FileUploadDto? thumbnailUpload = null;

            var sourceGeometryUpload = await Util.UploadFile(_binaryStoreApi, userId, zipFileName, zipFilePath, uploadProgress);
            // The counters are zeroed after the source upload because the thumbnail upload later
            // reports no progress.
            UploadTotalBytes = 0;
            UploadBytesTransferred = 0;
            // The binary store returns the id as a string; it must parse as a long to be passed to
            // the geometry check.
            if (!long.TryParse(sourceGeometryUpload.id, out var sourceGeometryId))
            {
                _dialogService.ShowError("Upload returned an invalid source geometry ID. Please try again.", "Upload failed");
                return null;
            }

            _log.LogInformation("{Method}: source geometry uploaded (id={UploadId}) after {Elapsed} ms", nameof(UploadModel), sourceGeometryId, totalStopwatch.ElapsedMilliseconds);

            var checkProgress = new Progress<GeometryCheckProgress>(p =>
            {
                _log.LogDebug("Geometry check progress: {Status} ({Percent}%)", p.Status, p.Percent);
            });
            // The check is given ten minutes; when the token is cancelled, RunAsync cancels the check
            // on the service and throws OperationCanceledException, which ends in the catch below.
            using var geometryCheckCts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            var geometryCheckResult = await _geometryCheckService.RunAsync(sourceGeometryId, checkProgress, geometryCheckCts.Token);
            if (geometryCheckResult == null)
            {
                _dialogService.ShowError("Geometry check timed out or was cancelled. Please try again.", "Upload failed");
                return null;
            }
            if (!string.IsNullOrEmpty(geometryCheckResult.ErrorMessage))
            {
                _dialogService.ShowError($"Geometry check failed: {geometryCheckResult.ErrorMessage}", "Upload failed");
                return null;
            }
            // A true result from TryHandleInvalidGeometry ends the upload here, before the mesh id
            // is read.
            if (TryHandleInvalidGeometry(geometryCheckResult.Feedback))
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(geometryCheckResult.MeshUploadId))
            {
                _dialogService.ShowError("Geometry check completed but did not produce a processed model. Please try again.", "Upload failed");
                return null;
            }
            // The processed mesh id must be both present and numeric, because model creation takes
            // it as a long.
            if (!long.TryParse(geometryCheckResult.MeshUploadId, out var meshUploadId))
            {
                _dialogService.ShowError($"Invalid mesh upload ID format: {geometryCheckResult.MeshUploadId}", "Upload failed");
                return null;
            }
            _log.LogInformation("{Method}: geometry check completed (meshUploadId={MeshUploadId}) after {Elapsed} ms", nameof(UploadModel), meshUploadId, totalStopwatch.ElapsedMilliseconds);

            // The thumbnail name follows the document name, so "Room.3dm" becomes "Room.png"; an
            // unnamed document gets a random GUID name.
            var thumbnailFileName = Path.ChangeExtension(_rhinoDocService.GetDocumentName() ?? $"{Guid.NewGuid()}.3dm", ".png");
            var thumbnailFullPath = Path.Combine(tempFolder, thumbnailFileName);
            // The thumbnail is optional: if saving it fails, no upload happens and the model is
            // still created without one.
            if (_rhinoDocService.TrySaveThumbnail(thumbnailFullPath))
                thumbnailUpload = await Util.UploadFile(_binaryStoreApi, userId, thumbnailFileName, thumbnailFullPath, progress: null);

            var pluginVersion = Util.GetPluginVersion();

            long? thumbnailId = null;
            // A null upload or null id leaves thumbnailId null, but an id that is present and not
            // numeric stops the whole upload.
            if (thumbnailUpload?.id is not null)
            {
                if (!long.TryParse(thumbnailUpload.id, out var parsedThumbnailId))
                {
                    _dialogService.ShowError("Thumbnail upload returned an invalid ID. Please try again.", "Upload failed");
                    return null;
                }
                thumbnailId = parsedThumbnailId;
            }

            // Arguments are positional, so their order must match CreateModelAsync's parameter
            // list; the two hashes are sent in different positions.
            var createdModel = await _trebleApi.CreateModelAsync(
                modelId,
                revisionName,
                referenceId,
                meshUploadId,
                clientSourceGeometryHash,
                "rhino",
                _rhinoDocService.GetRhinoVersion(),
                thumbnailId,
                pluginVersion,
                sourceGeometryId,
                clientGeometryHash
            );

            return createdModel;
        }
        catch (TrebleApiException ex)
        {
            // The text from GetMessage is shown with an empty title, falling back to a generic
            // text when it is blank.
            _log.LogWarning(ex, "Upload failed");
            var message = ex.GetMessage();
            if (string.IsNullOrWhiteSpace(message))
            {
                message = "Upload failed unexpectedly";
            }
            _dialogService.ShowError(message, "");
        }
        catch (NotifyUserException ex)
        {
            _log.LogWarning(ex, "Upload failed");
            var message = ex.Message;
            if (string.IsNullOrWhiteSpace(message))
            {
                message = "Upload failed unexpectedly";
            }
            _dialogService.ShowError(message, "");
        }
        catch (Exception ex)
        {
            // Every other exception, including cancellation of the geometry check, is logged as an
            // error and shown with the generic message.
            _log.LogError(ex, "Upload failed");
            _dialogService.ShowError("Upload failed unexpectedly", "Upload failed");
        }
        finally
        {
            // Runs on success, on every early return inside the try block and after any catch, so
            // the busy flag and progress bar never stay set.
            UploadTotalBytes = 0;
            UploadBytesTransferred = 0;
            IsBusy = false;
            totalStopwatch.Stop();
            _log.LogInformation("{Method}: completed after {Elapsed} ms", nameof(UploadModel), totalStopwatch.ElapsedMilliseconds);
            IOUtil.DeleteFolder(tempFolder);
        }

        // Reached only after one of the catch blocks has handled an exception.
        return null;
    }
}
