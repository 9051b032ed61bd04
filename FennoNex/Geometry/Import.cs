/*
 * Fetches a stored model from the Treble service into the open document as one undoable step.
 * Model metadata decides which upload to download. The file lands in a temp folder and is unzipped
 * if it is an archive. Its single .3dm is opened headless and unit-corrected, then its Geometry
 * layer tree is copied into the document once the old Treble root layer has been purged. A
 * temporary layer stays current throughout and the previous current layer is restored afterwards.
 * Nested finally blocks restore the layer, close the undo record, delete temp files and redraw on
 * every exit, and any failure returns false.
 */
using Serilog;
using static FennoNex.Exceptions;
using FennoNex.Services.TrebleApp;

namespace FennoNex.Geometry;

public static class Import
{
    private static readonly ILogger _log = Log.ForContext(typeof(Import));

    /// <summary>
    /// Cutoff for the legacy unit step below: earlier non-Rhino models stored in millimeters are
    /// relabeled as meters without scaling.
    /// </summary>
    private static readonly DateTimeOffset MesherUnitBugCutoffDate = new(2025, 6, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The undo record and temp folder are opened before the try, so the outer finally can always
    /// close and delete them. The method returns true only after the geometry is copied with no
    /// invalid objects and the model id is stored on the document.
    /// </summary>
    public static async Task<bool> TryFetchModel(RhinoDoc doc, Guid modelId)
    {
        _log.Information("{Method}: starting fetch for ModelId={ModelId}", nameof(TryFetchModel), modelId);

        uint undoId = doc.BeginUndoRecord("Fetch model");
        string tempFolder = IOUtil.GetTempFolder();
        try
        {
            // The full path is recorded rather than the index, so the layer can be found again
            // after layers are added and purged.
            string currentLayerBeforeFetch = doc.Layers.CurrentLayer.FullPath;
            Guid? documentModelIdBeforeFetch = RhinoUtil.GetDocumentModelId(doc);
            // Making a fresh layer current means the layer that was current, which may sit under
            // the Treble root, is no longer current when that root is purged below.
            int tempCurrentLayerIdx = SetTempCurrentLayer(doc, out string tempCurrentLayerName);
            try
            {
                ITrebleAppApi trebleApi = Host.GetService<ITrebleAppApi>();

                ModelDto model = await trebleApi.GetModelAsync(modelId);
                _log.Information("{Method}: fetched model metadata — Application={Application}, SourceModelFileUploadId={SourceModelFileUploadId}, ModelUploadId={ModelUploadId}, ModelBaseId={ModelBaseId}",
                    nameof(TryFetchModel), model.Application ?? "(null)", model.SourceModelFileUploadId?.ToString() ?? "(null)", model.ModelUploadId, model.ModelBaseId);

                // Example: Application "Rhino" with SourceModelFileUploadId 42 downloads upload
                // 42. Any other application, or a missing source id, uses ModelUploadId instead.
                bool isRhinoApp = string.Equals(model.Application, "rhino", StringComparison.OrdinalIgnoreCase);
                long fileUploadId = isRhinoApp && model.SourceModelFileUploadId.HasValue
                    ? model.SourceModelFileUploadId.Value
                    : model.ModelUploadId;
                _log.Information("{Method}: resolved fileUploadId={FileUploadId} (isRhinoApp={IsRhinoApp}, usedSource={UsedSource})",
                    nameof(TryFetchModel), fileUploadId, isRhinoApp, isRhinoApp && model.SourceModelFileUploadId.HasValue ? "SourceModelFileUploadId" : "ModelUploadId");

                string? downloadUrl = await trebleApi.GetDownloadUrlAsync(fileUploadId);
                _log.Information("{Method}: got download URL (length={UrlLength})", nameof(TryFetchModel), downloadUrl?.Length ?? 0);

                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    _log.Error("{Method}: empty download URL for FileUploadId={FileUploadId}", nameof(TryFetchModel), fileUploadId);
                    return false;
                }

                // A GUID file name avoids collisions in the temp folder. The file gets no
                // extension because it may be either a zip or a raw .3dm.
                string downloadTempPath = Path.Combine(tempFolder, Guid.NewGuid().ToString());
                using (var wc = new WebClient())
                {
                    await wc.DownloadFileTaskAsync(new Uri(downloadUrl), downloadTempPath);
                }
                var downloadedFileInfo = new FileInfo(downloadTempPath);
                _log.Information("{Method}: downloaded file ({FileSize} bytes) to {FilePath}",
                    nameof(TryFetchModel), downloadedFileInfo.Length, downloadTempPath);

                string sourceModelFilePath;
                string extractionFolder = Path.Combine(tempFolder, "zip_extract");
                try
                {
                    // An InvalidDataException from UnzipFile is taken to mean the download is not
                    // a zip; the catch below handles that case.
                    IOUtil.UnzipFile(downloadTempPath, extractionFolder);

                    var extractedFiles = Directory.EnumerateFiles(extractionFolder, "*", SearchOption.AllDirectories).ToList();
                    var extractedFileNames = extractedFiles.Select(f => Path.GetFileName(f)).ToList();
                    _log.Information("{Method}: extracted {FileCount} file(s) from zip: [{FileList}]",
                        nameof(TryFetchModel), extractedFiles.Count, string.Join(", ", extractedFileNames.Take(50)));

                    // Only the top level of the extraction folder is searched for .3dm files,
                    // while the log above lists files from all subfolders. Finding zero or more
                    // than one match fails the fetch.
                    var geometryFiles = Directory.EnumerateFiles(extractionFolder, "*.3dm", SearchOption.TopDirectoryOnly).ToList();
                    if (geometryFiles.Count == 0)
                    {
                        _log.Error("{Method}: no .3dm file found in extracted zip. Files present: [{FileList}]",
                            nameof(TryFetchModel), string.Join(", ", extractedFileNames));
                        return false;
                    }
                    if (geometryFiles.Count > 1)
                    {
                        _log.Error("{Method}: expected exactly one .3dm file, found {Count}: [{Files}]",
                            nameof(TryFetchModel), geometryFiles.Count, string.Join(", ", geometryFiles.Select(Path.GetFileName)));
                        return false;
                    }

                    sourceModelFilePath = geometryFiles[0];
                }
                catch (InvalidDataException)
                {
                    _log.Information("{Method}: downloaded file is not a zip archive, treating as raw .3dm",
                        nameof(TryFetchModel));
                    // The raw file is moved to a .3dm name before it is opened.
                    sourceModelFilePath = Path.Combine(tempFolder, Guid.NewGuid() + ".3dm");
                    File.Move(downloadTempPath, sourceModelFilePath);
                }

                var sourceFileInfo = new FileInfo(sourceModelFilePath);
                _log.Information("{Method}: using .3dm file: {FileName} ({FileSize} bytes)",
                    nameof(TryFetchModel), Path.GetFileName(sourceModelFilePath), sourceFileInfo.Length);

                // The purge happens only once a usable .3dm is at hand, so download and archive
                // failures leave the existing Treble layers in place. Any failure after this point
                // leaves the document without them.
                if (!RhinoUtil.TryPurgeLayer(doc, TreblePaths.TrebleRoot))
                {
                    _log.Error("{Method}: TryPurgeLayer failed for {LayerPath}", nameof(TryFetchModel), TreblePaths.TrebleRoot);
                    RhinoUtil.ShowError($"Could not delete {TreblePaths.TrebleRoot} layer before fetching model", $"{TreblePaths.TrebleRoot} could not be deleted");
                    return false;
                }

                using RhinoDoc? sourceModelDoc = RhinoDoc.OpenHeadless(sourceModelFilePath);
                // The headless document is disposed when the method leaves this scope. Null means
                // the file could not be opened.
                if (sourceModelDoc is null)
                {
                    _log.Error("{Method}: failed to open .3dm headless from {SourceModelFilePath}",
                        nameof(TryFetchModel), sourceModelFilePath);
                    return false;
                }

                _log.Information("{Method}: opened .3dm headless — UnitSystem={UnitSystem}, LayerCount={LayerCount}, ObjectCount={ObjectCount}",
                    nameof(TryFetchModel), sourceModelDoc.ModelUnitSystem, sourceModelDoc.Layers.Count, sourceModelDoc.Objects.Count);

                var sourceLayerPaths = sourceModelDoc.Layers.Where(l => !l.IsDeleted).Select(l => l.FullPath).ToList();
                _log.Information("{Method}: source document layers ({LayerCount} total): [{Layers}]",
                    nameof(TryFetchModel), sourceLayerPaths.Count, string.Join(", ", sourceLayerPaths.Take(100)));

                // Per-layer object counts need a FindByLayer call for every layer, so they are
                // gathered only when Debug logging is enabled.
                if (_log.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                {
                    var layerDetails = new List<string>();
                    foreach (Layer layer in sourceModelDoc.Layers)
                    {
                        if (!layer.IsDeleted)
                        {
                            int objCount = sourceModelDoc.Objects.FindByLayer(layer).Length;
                            layerDetails.Add($"{layer.FullPath} (objects: {objCount})");
                        }
                    }
                    _log.Debug("{Method}: source document layer details: [{Layers}]",
                        nameof(TryFetchModel), string.Join(", ", layerDetails.Take(100)));
                }

                // This relabel must run before the scaling step below. Passing false keeps the
                // stored numbers and only changes their unit, so a 2.5 stays 2.5 but is now read
                // as meters.
                if (!isRhinoApp && sourceModelDoc.ModelUnitSystem == UnitSystem.Millimeters
                    && model.CreationTime.HasValue && model.CreationTime.Value < MesherUnitBugCutoffDate)
                {
                    _log.Information("{Method}: legacy mesher model (created {CreationTime}) has incorrect Millimeters metadata — correcting to Meters without scaling geometry",
                        nameof(TryFetchModel), model.CreationTime.Value);
                    sourceModelDoc.AdjustModelUnitSystem(UnitSystem.Meters, false);
                    sourceModelDoc.Save();
                }

                if (sourceModelDoc.ModelUnitSystem != doc.ModelUnitSystem)
                {
                    _log.Information("{Method}: adjusting unit system from {Source} to {Target}",
                        nameof(TryFetchModel), sourceModelDoc.ModelUnitSystem, doc.ModelUnitSystem);
                    // Passing true scales the geometry: source Meters into a Millimeters document
                    // turns a length of 2.5 into 2500.
                    sourceModelDoc.AdjustModelUnitSystem(doc.ModelUnitSystem, true);
                    sourceModelDoc.Save();
                }

                // FindByFullPath returns -1 when the Geometry layer path is absent, and that
                // aborts the fetch.
                int sourceGeometryLayerIdx = sourceModelDoc.Layers.FindByFullPath(TreblePaths.Geometry, -1);
                if (sourceGeometryLayerIdx < 0)
                {
                    _log.Warning("{Method}: Geometry layer '{GeometryPath}' not found in source .3dm. Available layers: [{Layers}]",
                        nameof(TryFetchModel), TreblePaths.Geometry, string.Join(", ", sourceLayerPaths));
                    Rhino.UI.Dialogs.ShowMessage("Geometry layer is missing", "", Rhino.UI.ShowMessageButton.OK, Rhino.UI.ShowMessageIcon.Error);
                    return false;
                }

                var sourceGeometryLayer = sourceModelDoc.Layers[sourceGeometryLayerIdx];
                Layer[]? geometryChildLayers = sourceGeometryLayer.GetChildren();
                _log.Information("{Method}: found Geometry layer at index {Index}, child layers: {ChildCount}",
                    nameof(TryFetchModel), sourceGeometryLayerIdx, geometryChildLayers?.Length ?? 0);

                var invalidObjects = new List<Guid>();
                // Copies the Geometry layer, its descendants and their objects into doc. Ids of
                // objects that could not be copied are collected in invalidObjects, and any such
                // id fails the fetch.
                RhinoUtil.CopyLayerRecursive(sourceModelDoc, doc, sourceGeometryLayerIdx, ref invalidObjects);
                _log.Information("{Method}: CopyLayerRecursive completed — invalidObjects={InvalidCount}",
                    nameof(TryFetchModel), invalidObjects.Count);
                if (invalidObjects.Any())
                {
                    RhinoUtil.ShowError($"{invalidObjects.Count} objects from the source geometry could not be copied.", "Error fetching model");
                    return false;
                }

                RhinoUtil.SetDocumentModelId(doc, model.Id);

                _log.Information("{Method}: fetch completed successfully for ModelId={ModelId}", nameof(TryFetchModel), modelId);
                return true;
            }
            finally
            {
                // Runs on every exit from the inner try, including early returns and exceptions;
                // exceptions then continue to the outer catch.
                if (!TryResetCurrentLayer(doc, currentLayerBeforeFetch, tempCurrentLayerIdx, tempCurrentLayerName))
                {
                    _log.Error($"Could not reset current layer. ModelIdBefore: {documentModelIdBeforeFetch}, CurrentLayerBeforeFetch: {currentLayerBeforeFetch}");
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "{Method}: failed unexpectedly for ModelId={ModelId}", nameof(TryFetchModel), modelId);
            return false;
        }
        finally
        {
            // Ends the undo record, deletes the temp folder holding the download and extraction,
            // and redraws, whether the fetch succeeded, returned false or threw.
            doc.EndUndoRecord(undoId);
            IOUtil.DeleteFolder(tempFolder);
            doc.Views.Redraw();
        }
    }

    /// <summary>
    /// Names the layer with a new GUID so it cannot clash with an existing name. The returned index
    /// is what the reset step later uses to find and purge it.
    /// </summary>
    private static int SetTempCurrentLayer(RhinoDoc doc, out string layerName)
    {
        layerName = Guid.NewGuid().ToString();
        int idx = doc.Layers.Add(new Layer { Name = layerName });
        doc.Layers.SetCurrentLayerIndex(idx, true);
        return idx;
    }

    /// <summary>
    /// Tries, in order, the layer that was current before the fetch, the first child of the
    /// Geometry layer in doc, and then the first non-deleted layer. Returns false if none can be
    /// made current. The temporary layer is checked for purging on every exit.
    /// </summary>
    private static bool TryResetCurrentLayer(RhinoDoc doc, string currentLayerBeforeFetch, int tempCurrentLayerIdx, string tempCurrentLayerName)
    {
        try
        {
            int layerIdx = doc.Layers.FindByFullPath(currentLayerBeforeFetch, -1);
            if (layerIdx >= 0 && doc.Layers.SetCurrentLayerIndex(layerIdx, true))
            {
                return true;
            }

            int geoIdx = doc.Layers.FindByFullPath(TreblePaths.Geometry, -1);
            if (geoIdx >= 0)
            {
                // The null-conditional chain yields null when the layer or its children are
                // missing, which falls through to the last fallback.
                int? firstChildIdx = doc.Layers[geoIdx]?.GetChildren()?.FirstOrDefault()?.Index;
                if (firstChildIdx.HasValue && doc.Layers.SetCurrentLayerIndex(firstChildIdx.Value, true))
                {
                    return true;
                }
            }

            Layer? fallback = doc.Layers.FirstOrDefault(x => !x.IsDeleted);
            if (fallback is not null)
            {
                return doc.Layers.SetCurrentLayerIndex(fallback.Index, true);
            }
            return false;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "{Method} failed unexpectedly", nameof(TryResetCurrentLayer));
            return false;
        }
        finally
        {
            // The name is compared so that a different layer now holding this index is never
            // purged.
            if (doc.Layers.FindIndex(tempCurrentLayerIdx)?.Name == tempCurrentLayerName)
            {
                if (!doc.Layers.Purge(tempCurrentLayerIdx, true))
                {
                    _log.Error("Could not purge temporary current layer");
                }
            }
        }
    }
}
