/*
 * Static helpers for the plug-in's Rhino documents: they build and look up colon-separated layer
 * paths, keep document IDs and user data on a root layer or in the document string table, and copy
 * the geometry layer tree into a separate meter-scaled headless document for export.
 * VerifyLayerPath underlies the layer helpers; GetLayer, GetLayerIndex, VerifyTrebleLayers and
 * CopyLayerRecursive all go through it, so missing parent layers are created as a side effect.
 * Export writes the open model to a temporary file, reopens it headless, rescales it, then copies
 * it layer by layer with object IDs kept. A SHA-256 fingerprint of the same layer tree, ordered by
 * object ID, lets callers detect geometry changes. Selection, thumbnail and message helpers wrap
 * common RhinoCommon calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino;
using Rhino.DocObjects;
using static FennoNex.Exceptions;
using Rhino.Geometry;
using Rhino.UI;
using System.IO;
using System.Drawing;
using Rhino.DocObjects.Custom;
using System.Linq;
using System.Security.Cryptography;
using FennoNex.Geometry;
using Semver;
using Serilog;



namespace FennoNex
{
    /// <summary>
    /// Shared key names for Rhino user strings; GetLayerMaterialId reads TrebleMaterialId from a
    /// layer's user strings.
    /// </summary>
    public static class RhinoUserStringIds
    {
        public static readonly string TrebleMaterialId = "NorviBex.MaterialId";
        public static readonly string TrebleGeometryGroupId = "tech.treble.geometry_group_id";
        public static readonly string TrebleMeshSourceObjectId = "tech.treble.mesh_source_object_id";
        public static readonly string TrebleSurfaceArea = "tech.treble.surface_area";
        public static readonly string TrebleGeometryGroupTypeByGroupId = "tech.treble.geometry_group_type_by_group_id";
        public static readonly string TrebleVolumeByGroupId = "tech.treble.volume_by_group_id";
        public static readonly string TrebleSeedpointByGroupId = "tech.treble.seedpoint_by_group_id";

        /// <summary>
        /// Keys for diagnostic values, kept in a nested class apart from the main keys.
        /// </summary>
        public static class Debug
        {
            public static readonly string TrebleBrepArea = "NorviBex.Debug.BrepArea";
            public static readonly string TrebleJoinedBrepVolume = "NorviBex.Debug.JoinedBrepVolume";
        }
    }

    /// <summary>
    /// This static class encapsulates common operations related to the Rhino SDK
    /// </summary>
    public static class RhinoUtil
    {
        /// <summary>
        /// Serilog logger tagged with RhinoUtil as source context, used by every method here that
        /// logs.
        /// </summary>
        private static readonly ILogger _log = Serilog.Log.ForContext(typeof(RhinoUtil));
        /// <summary>
        /// Default colours for layers that VerifyLayerPath creates, keyed by full layer path; read
        /// only when no colorOverride is given, and any path not listed falls back to black.
        /// </summary>
        static Dictionary<string, System.Drawing.Color> layerColorMap = new Dictionary<string, System.Drawing.Color>() {
            { TreblePaths.Errors,System.Drawing.Color.Red}
        };

        /// <summary>
        /// Stored in the document string table (doc.Strings), so it is kept at document level
        /// rather than on a layer.
        /// </summary>
        const string TREBLE_REFERENCE_KEY = "NorviBex.DocumentReferenceId";
        /// <summary>
        /// Unlike the reference key, this one is kept as a user string on the
        /// TreblePaths.TrebleRoot layer.
        /// </summary>
        const string TREBLE_MODEL_ID_KEY = "tech.treble.model.id";
        /// <summary>
        /// Verify that the layer path exists. If the layer or any of its parent layers do not
        /// exist then they will be created using <paramref name="colorOverride"/> or a black color.
        /// </summary>
        public static bool VerifyLayerPath(RhinoDoc doc, string path, out int layerIndex, out string errorMsg,
            bool createIfMissing = true, System.Drawing.Color? colorOverride = null)
        {
            // Outputs are set first so every early return and the catch path leave layerIndex at
            // -1, and errorMsg stays empty unless adding a layer fails.
            layerIndex = -1;
            errorMsg = "";
            try
            {
                // Normalising "::" to ":" before splitting lets both separators work:
                // "Root::Geometry::Walls" becomes ["Root","Geometry","Walls"], then is rebuilt
                // level by level as "Root", "Root::Geometry", "Root::Geometry::Walls". A single
                // colon inside a name is also treated as a separator.
                var parentLayerNames = path.Replace("::", ":").Split(':');
                string partialPath = "";
                Layer parentLayer = null;
                int layerIdx = -1;
                foreach (var parentLayerName in parentLayerNames)
                {
                    // The first level has no prefix; later ones are appended with "::" so
                    // partialPath matches Rhino's full-path format.
                    if (string.IsNullOrWhiteSpace(partialPath))
                    {
                        partialPath += parentLayerName;
                    }
                    else
                    {
                        partialPath += "::" + parentLayerName;
                    }
                    // Each ancestor is looked up before its child, so a missing parent exists
                    // before the child that references its Id.
                    layerIdx = doc.Layers.FindByFullPath(partialPath, -1);

                    if (layerIdx < 0)
                    {
                        // Without creation allowed, the first missing level ends the walk with
                        // layerIndex still -1 and errorMsg empty.
                        if (!createIfMissing) return false;
                        // Does not exist
                        System.Drawing.Color color = colorOverride == null ? Color.Black : (Color)colorOverride;
                        // TryGetValue resets color to its default when the key is absent, so black
                        // has to be reassigned; with an override the map is never consulted.
                        // Example: creating TreblePaths.Errors without an override gives red.
                        if (colorOverride == null && !layerColorMap.TryGetValue(partialPath, out color))
                        {
                            color = Color.Black;
                        }
                        var layer = new Layer()
                        {
                            Name = parentLayerName,
                            Color = color,
                            ParentLayerId = parentLayer == null ? Guid.Empty : parentLayer.Id
                        };
                        layerIdx = doc.Layers.Add(layer);

                        if (layerIdx < 0)
                        {
                            errorMsg = $"Could not add layer \"{partialPath}\"";
                            _log.Error("Unable to add {LayerPath} layer to document {RhinoDocPath}", partialPath, doc.Path);
                            return false;
                        }
                    }
                    // Carried into the next iteration as the parent of the next level.
                    parentLayer = doc.Layers[layerIdx];
                }
                layerIndex = layerIdx;
                // After a full walk this is the index of the deepest level, that is, the whole
                // path.
                return layerIndex >= 0;
            }
            catch (Exception exception)
            {
                // Exceptions are swallowed here; callers only see false, with errorMsg still
                // empty.
                _log.Error(exception, "Could not verify layer path '{LayerPath}' for document {RhinoDocPath}", path, doc.Path);
            }
            return false;
        }

        public static TrebleUserData GetTrebleUserData(RhinoDoc doc)
        {
            // GetLayer with createIfMissing false returns null for a missing root layer.
            return GetLayer(doc, TreblePaths.TrebleRoot, false)?.UserData.Find(typeof(TrebleUserData)) as TrebleUserData;
        }

        internal static void AddTrebleUserData(RhinoDoc doc, TrebleUserData userData)
        {
            if (userData == null) return;
            // Stores the result of Clone() rather than the caller's instance; GetLayer creates the
            // root layer path if missing and throws if it cannot.
            GetLayer(doc, TreblePaths.TrebleRoot).UserData.Add(userData.Clone());
        }

        public static Layer GetLayer(RhinoDoc doc, string layerPath, bool createIfMissing = true)
        {
            var index = GetLayerIndex(doc, layerPath, createIfMissing);
            return doc.Layers.FindIndex(index);
        }

        public static int GetLayerIndex(RhinoDoc doc, string layerPath, bool createIfMissing = true)
        {
            // Throws only when creation was allowed and still failed; with createIfMissing false a
            // missing path quietly returns -1.
            if (!VerifyLayerPath(doc, layerPath, out var layerIndex, out var msg, createIfMissing) && createIfMissing)
            {
                _log.Error("Layer '{LayerPath}' missing from document {RhinoDocPath}", layerPath, doc.Path);
                throw new Exception($"Layer '{layerPath}' missing");
            }
            return layerIndex;
        }

        internal static bool IsAnyGeometryLayer(params string[] layerFullPaths)
        {
            // Prefix match on full paths, so the geometry layer and every path beginning with the
            // same text count; null entries are skipped and no arguments gives false.
            return layerFullPaths.Where(x => x != null).Any(x => x.StartsWith(TreblePaths.Geometry));
        }

        /// <summary>
        /// Checks if the Treble geometry layer contains any geometry objects.
        /// </summary>
        public static bool HasTrebleGeometryObjects(RhinoDoc doc)
        {
            if (doc == null) return false;

            // An absent geometry layer means no geometry, not an error.
            var geometryLayerIndex = doc.Layers.FindByFullPath(TreblePaths.Geometry, -1);
            if (geometryLayerIndex < 0) return false;

            var geometryLayer = doc.Layers[geometryLayerIndex];
            var objects = doc.Objects.FindByLayer(geometryLayer);
            // Objects directly on the geometry layer short-circuit the child walk.
            if (objects != null && objects.Any()) return true;

            // Check child layers recursively
            var childLayers = geometryLayer.GetChildren();
            if (childLayers == null) return false;

            return HasObjectsOnLayerRecursive(doc, childLayers);
        }

        /// <summary>
        /// Depth-first walk that returns on the first layer holding any object, so its cost depends
        /// on how early a populated layer appears.
        /// </summary>
        private static bool HasObjectsOnLayerRecursive(RhinoDoc doc, Layer[] layers)
        {
            foreach (var layer in layers)
            {
                var objects = doc.Objects.FindByLayer(layer);
                if (objects != null && objects.Any()) return true;

                var childLayers = layer.GetChildren();
                if (childLayers != null && HasObjectsOnLayerRecursive(doc, childLayers))
                    return true;
            }
            return false;
        }

        internal static void DeleteObjects(RhinoDoc doc, IEnumerable<Guid> ids)
        {
            // Grouping the delete in one undo record lets a single undo restore all the objects;
            // the undo label is fixed whatever the ids are.
            var sn = doc.BeginUndoRecord("Delete selected receivers");
            doc.Objects.Delete(ids, true);
            doc.EndUndoRecord(sn);
            doc.Views.Redraw();
        }

        /// <summary>
        /// Add a Treble reference ID string to the Rhino document metadata. This Guid will be created if not previously set
        /// or just returned if it already exists.
        /// </summary>
        static string SetTrebleReferenceId(RhinoDoc doc)
        {
            // The type test only rejects null here; a null document returns null without touching
            // any strings.
            if (doc is RhinoDoc)
            {
                var refId = doc.Strings.GetValue(TREBLE_REFERENCE_KEY);
                // An existing ID is kept, so calling this repeatedly never changes a document's
                // reference ID.
                if (string.IsNullOrEmpty(refId))
                {
                    refId = Guid.NewGuid().ToString();
                    doc.Strings.SetString(TREBLE_REFERENCE_KEY, refId);
                }
                return refId;
            }

            return null;
        }

        internal static Guid GetTrebleReferenceId(this RhinoDoc doc)
        {
            if (doc is RhinoDoc)
            {
                // Reads the value SetTrebleReferenceId stores; a null document or an unset or
                // blank value gives Guid.Empty.
                var value = doc.Strings.GetValue(TREBLE_REFERENCE_KEY);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return new Guid(value);
                }
            }
            return Guid.Empty;
        }

        public static Guid? GetDocumentModelId(this RhinoDoc doc)
        {
            // Looks at the root layer without creating it; a missing layer, missing key or text
            // that is not a GUID all give null because Guid.TryParse fails on them.
            var modelIdStr = GetLayer(doc, TreblePaths.TrebleRoot, false)?.GetUserString(TREBLE_MODEL_ID_KEY);
            return Guid.TryParse(modelIdStr, out var id) ? id : null;
        }

        public static void SetDocumentModelId(this RhinoDoc doc, Guid modelId)
        {
            // SetTrebleUserString creates the root layer if needed before storing the value.
            SetTrebleUserString(doc, TREBLE_MODEL_ID_KEY, modelId.ToString());
        }

        private static void SetTrebleUserString(RhinoDoc doc, string key, string value)
        {
            // Null documents are ignored; otherwise GetLayer creates the root path if missing and
            // throws if that fails.
            if (doc is RhinoDoc)
            {
                GetLayer(doc, TreblePaths.TrebleRoot).SetUserString(key, value);
            }
        }

        /// <summary>
        /// Verify the document layers and show an error dialog if missing or unable to add
        /// layers to the document.
        /// </summary>
        public static void VerifyTrebleLayers(this RhinoDoc document)
        {
            // VerifyLayerPath creates the geometry path and any missing parents; the dialog shows
            // errorMsg, which is empty when the failure came from a caught exception.
            if (!VerifyLayerPath(document, TreblePaths.Geometry, out _, out var msg))
            {
                Rhino.UI.Dialogs.ShowMessage($"Error verifying Treble layers:\n{msg}", "", ShowMessageButton.OK, ShowMessageIcon.Error);
            }
        }

        internal static void CreateTrebleMetadata(this RhinoDoc doc, bool showVerificationDialog = true)
        {
            // This feature should not be accessible unless the domain user is logged in.
            if (Host.GetService<FennoNex.Services.UserContext.IUserContext>().CurrentUser == null) return;

            // Skipping the dialog is treated as an automatic Yes.
            var msgRes = showVerificationDialog ?
                Rhino.UI.Dialogs.ShowMessage(
                    $"In order to use the Treble plug-in some metadata and layers must be added to the file.\nDo you want to add Treble layers and metadata to {doc.Name}?",
                    $"Add Treble metadata to {doc.Name}?",
                    ShowMessageButton.YesNo, ShowMessageIcon.Question) :
                ShowMessageResult.Yes;

            if (msgRes == ShowMessageResult.Yes)
            {
                // Unsupported units stop here after the warning dialog, so neither the reference
                // ID nor the layers are written.
                if (IsUnitSystemSupported(doc, true))
                {
                    // Both steps only add what is missing, so running this again on a prepared
                    // document changes nothing.
                    SetTrebleReferenceId(doc);
                    VerifyTrebleLayers(doc);
                }
            }
        }

        internal static bool IsUnitSystemSupported(this RhinoDoc doc, bool showWarningDialog = false)
        {
            // Meters pass regardless of the Rhino version.
            if (doc.GetUnitSystemName(true, true, true, true) == "m")
            {
                return true;
            }

            // This is Rhinoceros version where "VisualAnalysisView.AbsoluteMaxDepth" properly supports units
            var requiredVersion = SemVersion.Parse("7.17.0", SemVersionStyles.Strict);
            // Built from the major version and service release: Rhino 7 SR16 gives 7.16.0, which
            // sorts below 7.17.0 and fails, while 7 SR17 or 8 SR0 passes.
            var currentVersion = new SemVersion(RhinoApp.ExeVersion, RhinoApp.ExeServiceRelease);

            if (currentVersion.CompareSortOrderTo(requiredVersion) >= 0)
            {
                return true;
            }

            if (showWarningDialog)
            {
                Rhino.UI.Dialogs.ShowMessage($"Model units must be in meters. Update Rhino to >= {requiredVersion} for arbitrary model unit support.",
                "Unsupported model units", ShowMessageButton.OK, ShowMessageIcon.Warning);
            }

            return false;
        }

        public static bool TryPurgeLayers(RhinoDoc doc, IEnumerable<string> layers, out List<string> failedLayers)
        {
            failedLayers = new List<string>();
            // Every layer is attempted even after a failure, so one bad path does not block the
            // rest; an empty sequence returns true.
            foreach (var layer in layers)
            {
                if (!TryPurgeLayer(doc, layer))
                {
                    failedLayers.Add(layer);
                }
            }
            return !failedLayers.Any();
        }

        public static bool TryPurgeLayer(RhinoDoc doc, string layerFullPath)
        {
            try
            {
                var layerIndex = doc.Layers.FindByFullPath(layerFullPath, -1);
                // A layer that does not exist counts as already purged and returns true.
                if (layerIndex >= 0)
                {
                    // The true argument is Rhino's quiet flag, so no prompts appear.
                    return doc.Layers.Purge(layerIndex, true);
                }
                return true;
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Error deleting layer {LayerFullPath} for document {RhinoDocPath}", layerFullPath, doc.Path);
            }
            return false;
        }

        internal static void DeleteAllLayerObjectsExcept(RhinoDoc doc, Layer layer, IEnumerable<Guid> ids)
        {
            // Only objects directly on this layer are considered, not those on its child layers.
            var objectsOnLayer = doc.Objects.FindByLayer(layer);
            if (objectsOnLayer != null && objectsOnLayer.Any())
            {
                // Deferred query: it is evaluated by Any and again by Delete, and each object
                // costs a linear Contains over ids.
                var objectIds = objectsOnLayer.Where(x => !ids.Contains(x.Id)).Select(x => x.Id);
                if (objectIds.Any())
                {
                    doc.Objects.Delete(objectIds, true);

                    // Redraws only when something was deleted; no undo record is opened here,
                    // unlike DeleteObjects.
                    doc.Views.Redraw();
                }
            }
        }

        internal static Guid GetLayerMaterialId(Layer layer)
        {
            Guid id = Guid.Empty;
            // TryParse leaves Guid.Empty on a missing or malformed value, so Empty means no
            // material is assigned.
            Guid.TryParse(layer.GetUserString(RhinoUserStringIds.TrebleMaterialId), out id);
            return id;
        }

        internal static void ShowError(string message, string title)
        {
            Rhino.UI.Dialogs.ShowMessage(message, title, ShowMessageButton.OK, ShowMessageIcon.Error);
        }

        public static void SelectObjects(RhinoDoc doc, List<Guid> objectIds, bool redraw = true)
        {
            try
            {
                // A null list is a no-op; ids not found in the document are skipped by the
                // null-conditional call.
                if (objectIds == null) return;
                foreach (var id in objectIds)
                {
                    var obj = doc.Objects.FindId(id);
                    obj?.Select(true);
                }
                // Callers making several changes can pass false and redraw once themselves, as
                // TrySaveThumbnail does when deselecting.
                if (redraw)
                {
                    doc.Views.Redraw();
                }
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Could not select objects");
            }
        }

        public static void DeselectObjects(RhinoDoc doc, List<Guid> objectIds, bool redraw = true)
        {
            try
            {
                // Mirrors SelectObjects, clearing selection instead.
                if (objectIds == null) return;
                foreach (var id in objectIds)
                {
                    var obj = doc.Objects.FindId(id);
                    obj?.Select(false);
                }
                if (redraw)
                {
                    doc.Views.Redraw();
                }
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Could not un-highlight objects");
            }
        }

        public static bool TryWrite3dmFile(RhinoDoc exportDoc, string output3dmFilePath)
        {
            // User data is written so plug-in data attached to the model survives the round trip,
            // and dialogs are suppressed so this runs without user interaction; the result is
            // whatever Write3dmFile reports.
            using (var writeOptions = new Rhino.FileIO.FileWriteOptions()
            {
                WriteUserData = true,
                SuppressDialogBoxes = true,
            })
            {
                return exportDoc.Write3dmFile(output3dmFilePath, writeOptions);
            }
        }

        /// <summary>
        /// Returns a new headless document in meters holding a copy of the geometry layer tree, or
        /// null when units are unsupported, the geometry layer is missing, or any object fails to
        /// copy; on success the caller owns the returned document and must dispose it.
        /// </summary>
        public static RhinoDoc ExtractTrebleSourceGeometry(RhinoDoc doc)
        {
            var sw = new Stopwatch();
            sw.Start();
            bool success = false;
            if (!IsUnitSystemSupported(doc, true))
            {
                return null;
            }

            // The temp folder is deleted in the finally block whatever the outcome.
            var tempFolder = IOUtil.GetTempFolder();

            // Created only after the unit check, so the early return above has nothing to dispose.
            var exportDoc = RhinoDoc.CreateHeadless(null);
            try
            {
                var tempDocPath = Path.Combine(tempFolder, $"{Guid.NewGuid()}.3dm");

                // The source document is written to a temporary file and reopened headless, so
                // rescaling never modifies the user's open model, which keeps its own path.
                TryWrite3dmFile(doc, tempDocPath);
                using (var headlessDoc = RhinoDoc.OpenHeadless(tempDocPath))
                {
                    // A millimetre model, for example, is rescaled so a 1000-unit edge becomes 1
                    // m, then saved back to the temporary file.
                    if (headlessDoc.GetUnitSystemName(true, true, true, true) != "m")
                    {
                        // Always scale geometry to meters when sending to Treble
                        headlessDoc.AdjustModelUnitSystem(UnitSystem.Meters, true);
                        headlessDoc.Save();
                    }

                    // Discard scale on duplicated 3dm file
                    exportDoc.AdjustModelUnitSystem(UnitSystem.Meters, false);

                    // Stash original geometry tolerance values for later on export
                    exportDoc.ModelAbsoluteTolerance = Geometry.UnitConverter.Convert(doc.ModelAbsoluteTolerance, doc.ModelUnitSystem, exportDoc.ModelUnitSystem);
                    // Angles need no unit conversion and are copied as they are.
                    exportDoc.ModelAngleToleranceRadians = doc.ModelAngleToleranceRadians;

                    // Creates the geometry layer path in the export document before objects are
                    // copied into it.
                    VerifyTrebleLayers(exportDoc);

                    // Looked up in the rescaled copy, not in doc, since objects are read from
                    // headlessDoc.
                    var layerIndex = headlessDoc.Layers.FindByFullPath(TreblePaths.Geometry, -1);
                    if (layerIndex < 0)
                    {
                        _log.Warning("Geometry layer missing for {RhinoDocPath}", doc.Path);
                        Rhino.UI.Dialogs.ShowMessage("Geometry layer is missing", "", ShowMessageButton.OK, ShowMessageIcon.Error);
                        return null;
                    }

                    var failedCopyIds = new List<Guid>();
                    // May throw NotifyUserException if a layer cannot be created in exportDoc; the
                    // finally block then disposes exportDoc and removes the temp folder before the
                    // exception propagates.
                    RhinoUtil.CopyLayerRecursive(headlessDoc, exportDoc, layerIndex, ref failedCopyIds);
                    _log.Information("{Method}: CopyLayerRecursive completed — failedCopyCount={FailedCopyCount}",
                        nameof(ExtractTrebleSourceGeometry), failedCopyIds.Count);
                    if (failedCopyIds.Any())
                    {
                        // Failed IDs are looked up in the original doc. This relies on
                        // CopyLayerRecursive keeping each object's ID and on Write3dmFile and
                        // OpenHeadless preserving those IDs.
                        RhinoUtil.SelectObjects(doc, failedCopyIds);
                        // Returning null discards the partial export; the finally block disposes
                        // exportDoc because success is still false.
                        Rhino.UI.Dialogs.ShowMessage("Some parts of the geometry could not be copied.\n These objects have been selected.", "", ShowMessageButton.OK, ShowMessageIcon.Error);
                        return null;
                    }
                }
                // Reached only when every object copied, which is what lets the finally block keep
                // exportDoc alive.
                success = true;
            }
            finally
            {
                sw.Stop();
                _log.Information($"{nameof(ExtractTrebleSourceGeometry)} {(success ? "finished" : "failed")} after {sw.ElapsedMilliseconds} ms");
                // Runs on every exit, including the early null returns inside the using block.
                IOUtil.DeleteFolder(tempFolder);
                if (!success)
                {
                    exportDoc.Dispose();
                }
            }
            return exportDoc;
        }

        /// <summary>
        /// Copies the given layer and its objects to the target document in a recursive fashion.
        /// </summary>
        public static void CopyLayerRecursive(RhinoDoc fromDoc, RhinoDoc toDoc, int layerIndex, ref List<Guid> invalidObjectIds)
        {
            // Deleted layers are skipped together with all their children, since recursion happens
            // further down.
            var layer = fromDoc.Layers[layerIndex];
            if (layer.IsDeleted) return;

            // Recreates the full path in the target, parents included, so the result mirrors the
            // source hierarchy; failure here aborts the whole copy by throwing.
            if (!VerifyLayerPath(toDoc, layer.FullPath, out var layerIdx, out var msg))
            {
                throw new NotifyUserException($"Error during 3dm export:\n{msg}");
            }

            var objects = fromDoc.Objects.FindByLayer(layer);
            if (objects != null)
            {
                // The source colour is applied only when FindByLayer returned a list, replacing
                // the default colour VerifyLayerPath gave a new layer.
                toDoc.Layers[layerIdx].Color = layer.Color;
                foreach (var fromObj in objects)
                {
                    // A duplicate is added so the source document's objects are not moved.
                    var geometry = fromObj.DuplicateGeometry();
                    var geoTypeName = geometry?.GetType().Name ?? "<null>";
                    if (geometry == null)
                    {
                        _log.Warning("Failed to duplicate object {ObjectId} on layer {LayerPath}",
                            fromObj.Id, layer.FullPath);
                        invalidObjectIds.Add(fromObj.Id);
                        continue;
                    }

                    // Only invalid Breps get a repair attempt, using the target tolerance that
                    // ExtractTrebleSourceGeometry set from the source model; other geometry types
                    // go straight to Objects.Add.
                    if (geometry is Brep brep && !brep.IsValid)
                    {
                        _log.Warning("Object {ObjectId} ({GeometryType}) on layer {LayerPath} is invalid — attempting repair",
                            fromObj.Id, geoTypeName, layer.FullPath);
                        // Mesh conversion is tried only after repair fails, because of the
                        // short-circuit &&; if conversion also returns null, the unrepaired Brep
                        // is still passed to Objects.Add below.
                        if (!BrepRepair.TryRepair(brep, toDoc.ModelAbsoluteTolerance, fromObj.Id, layer.FullPath)
                            && BrepRepair.TryConvertToMesh(brep, fromObj.Id, layer.FullPath) is Mesh fallbackMesh)
                        {
                            // Repair failed: copy the object as a mesh instead.
                            geometry = fallbackMesh;
                            geoTypeName = geometry.GetType().Name;
                        }
                    }

                    // Stays Empty when Add throws, so an exception and a rejected object end in
                    // the same failure branch.
                    var id = Guid.Empty;

                    try
                    {
                        // Keeping ObjectId equal to the source ID lets reported failures map back
                        // to objects in the source document.
                        id = toDoc.Objects.Add(
                            geometry,
                            new ObjectAttributes()
                            {
                                LayerIndex = layerIdx,
                                ObjectId = fromObj.Id
                            });
                    }
                    catch (Exception ex)
                    {
                        _log.Warning(ex, "Exception while copying object {ObjectId} ({GeometryType}) on layer {LayerPath}",
                            fromObj.Id, geoTypeName, layer.FullPath);
                    }

                    if (id == Guid.Empty)
                    {
                        _log.Warning("Failed to copy object {ObjectId} ({GeometryType}) on layer {LayerPath} to export document",
                            fromObj.Id, geoTypeName, layer.FullPath);
                        // Failures are collected rather than thrown, so the copy continues and
                        // every bad object can be reported at once.
                        invalidObjectIds.Add(fromObj.Id);
                    }
                }
            }

            var children = layer.GetChildren();
            if (children != null)
            {
                foreach (var childLayer in children)
                {
                    // Children are visited by their index in the source document, depth first,
                    // after the parent's own objects.
                    CopyLayerRecursive(fromDoc, toDoc, childLayer.Index, ref invalidObjectIds);
                }
            }
        }


        /// <summary>
        /// Gets a SHA-256 hash of the geometry on the Treble geometry layer and its child layers.
        /// </summary>
        public static string GetTrebleGeometryHash(this RhinoDoc doc)
        {
            // A null document, a missing geometry layer and an empty layer tree all return null
            // rather than a hash, so callers must treat null as no fingerprint.
            if (doc == null)
            {
                _log.Warning("{Method} called with null RhinoDoc", nameof(GetTrebleGeometryHash));
                return null;
            }

            var sw = new Stopwatch();
            sw.Start();

            var geometryLayerIndex = doc.Layers.FindByFullPath(TreblePaths.Geometry, -1);
            if (geometryLayerIndex < 0)
            {
                _log.Warning("Geometry layer missing for {RhinoDocPath}", doc.Path);
                return null;
            }

            var sources = new List<(GeometryBase geometry, Guid objectId, string layerPath)>();
            // Gathers the live geometry of the geometry layer and every non-deleted descendant,
            // without duplicating it.
            CollectLayerGeometryRecursive(doc, geometryLayerIndex, sources);

            if (sources.Count == 0)
            {
                _log.Warning("No geometry objects found on {Layer} for {RhinoDocPath}", TreblePaths.Geometry, doc.Path);
                return null;
            }

            var hash = CalculateGeometryHash(sources);
            // The stopwatch is read while still running, giving the time up to this point.
            _log.Information($"{nameof(GetTrebleGeometryHash)} completed for '{doc.Name}' in {sw.ElapsedMilliseconds} ms");
            return hash;
        }

        /// <summary>
        /// Same result as GetTrebleGeometryHash; both names share one implementation.
        /// </summary>
        public static string GetTrebleSourceGeometryHash(this RhinoDoc doc) => GetTrebleGeometryHash(doc);

        private static void CollectLayerGeometryRecursive(RhinoDoc doc, int layerIndex, List<(GeometryBase geometry, Guid objectId, string layerPath)> results)
        {
            var layer = doc.Layers[layerIndex];
            // A deleted layer's whole subtree is skipped.
            if (layer.IsDeleted) return;

            var objects = doc.Objects.FindByLayer(layer);
            if (objects != null)
            {
                foreach (var obj in objects)
                {
                    // Objects without geometry are left out and so do not affect the hash.
                    if (obj.Geometry != null)
                    {
                        results.Add((obj.Geometry, obj.Id, layer.FullPath));
                    }
                }
            }

            var children = layer.GetChildren();
            if (children != null)
            {
                foreach (var childLayer in children)
                {
                    CollectLayerGeometryRecursive(doc, childLayer.Index, results);
                }
            }
        }

        public static string CalculateGeometryHash(IEnumerable<(GeometryBase geometry, Guid objectId, string layerPath)> sources)
        {
            using (var hasher = SHA256.Create())
            {
                // Sorting by object ID makes the hash independent of layer and enumeration order;
                // only IDs, layer paths and geometry CRCs matter.
                foreach (var source in sources.OrderBy(x => x.objectId))
                {
                    // Each source adds 16 ID bytes, the UTF-8 layer path, then 4 CRC bytes, so
                    // moving an object to another layer or renaming a layer changes the hash even
                    // when geometry is unchanged.
                    var idBytes = source.objectId.ToByteArray();
                    // The output buffer is the input array itself, which TransformBlock leaves
                    // unchanged; only the running hash state matters.
                    hasher.TransformBlock(idBytes, 0, idBytes.Length, idBytes, 0);

                    var pathBytes = System.Text.Encoding.UTF8.GetBytes(source.layerPath);
                    hasher.TransformBlock(pathBytes, 0, pathBytes.Length, pathBytes, 0);

                    // DataCRC is seeded with 0, and BitConverter turns the resulting uint into 4
                    // bytes in the machine's byte order.
                    var geoCrc = BitConverter.GetBytes(source.geometry.DataCRC(0));
                    hasher.TransformBlock(geoCrc, 0, geoCrc.Length, geoCrc, 0);
                }

                // The empty final block completes the computation so hasher.Hash is available; the
                // 32-byte digest encodes to 44 Base64 characters, and with no sources the result
                // is the hash of empty input.
                hasher.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return Convert.ToBase64String(hasher.Hash);
            }
        }

        public static bool TrySaveThumbnail(this RhinoDoc doc, string thumbnailPath)
        {
            try
            {
                // Selection is cleared first so objects are not drawn highlighted in the capture,
                // then restored afterwards.
                var selectedIds = doc.Objects.GetSelectedObjects(false, false).Select(x => x.Id).ToList();

                // Redraw is deferred because the viewport is about to be resized and captured
                // anyway.
                DeselectObjects(doc, selectedIds, false);

                var view = doc.Views.ActiveView;
                var camDirection = view.MainViewport.CameraDirection;
                var camLocation = view.MainViewport.CameraLocation;
                // Camera location, direction and viewport size are saved so the user's view can be
                // put back after capture.
                var origSize = view.MainViewport.Size;
                var size = new System.Drawing.Size(640, 480);
                view.MainViewport.Size = size;
                // Zooming to extents on the 640×480 viewport frames the whole model in the image.
                view.MainViewport.ZoomExtents();
                // The using declaration disposes the bitmap when the try block ends.
                using var bmp = view.CaptureToBitmap(size, false, false, false);
                bmp.Save(thumbnailPath);
                // Camera and viewport size are put back only after the image is saved.
                view.MainViewport.SetCameraLocation(camLocation, false);
                view.MainViewport.SetCameraDirection(camDirection, false);
                view.MainViewport.Size = origSize;

                // Reselecting uses the default redraw, and the explicit Redraw after it refreshes
                // the views again.
                SelectObjects(doc, selectedIds);
                doc.Views.Redraw();
                return true;
            }
            catch (Exception exception)
            {
                // Failures are logged as warnings and reported as false.
                _log.Warning(exception, "Error exporting thumbnail");
            }
            return false;
        }
    }
}
