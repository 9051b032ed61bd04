/*
 * Gives the rest of the plug-in one object for what it needs from the active Rhino document:
 * Treble metadata and hashes, layer checks, export of the geometry to a zip, thumbnails, model
 * fetch and camera control. Most members pass straight through to extension methods or RhinoUtil
 * on RhinoDoc.ActiveDoc, which is read again on each call, so they act on whichever document is
 * active at that moment. The instance also holds camera state: one unnamed saved viewport that a
 * single restore consumes, and a dictionary of viewports kept by key until it is cleared.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Rhino.DocObjects;
using Rhino.Geometry;
using FennoNex.Services.RhinoAbstractions;
using FennoNex.Services.TrebleApp;

namespace FennoNex.Services;

public sealed class RhinoDocumentService : IRhinoDocumentService
{
    /// <summary>
    /// Resolved once from Host when the type is first used, and shared by every instance.
    /// </summary>
    private static readonly ILogger _log = Host.GetService<ILogger<RhinoDocumentService>>();
    /// <summary>
    /// Keyed by a caller-chosen string; saving under an existing key replaces the earlier camera.
    /// </summary>
    private readonly Dictionary<string, ViewportInfo> _namedViewports = new();

    public bool HasActiveDocument => Rhino.RhinoDoc.ActiveDoc != null;

    public Guid GetTrebleReferenceId()
    {
        return Rhino.RhinoDoc.ActiveDoc.GetTrebleReferenceId();
    }

    public Guid? GetDocumentModelId()
    {
        return Rhino.RhinoDoc.ActiveDoc.GetDocumentModelId();
    }

    public void SetDocumentModelId(Guid modelId)
    {
        Rhino.RhinoDoc.ActiveDoc.SetDocumentModelId(modelId);
    }

    public bool HasTrebleMetadata()
    {
        // Both conditions must hold: a non-empty reference id alone is not enough if the geometry
        // layer is absent.
        return GetTrebleReferenceId() != Guid.Empty && HasGeometryLayer();
    }

    public bool HasTrebleGeometryObjects()
    {
        return RhinoUtil.HasTrebleGeometryObjects(Rhino.RhinoDoc.ActiveDoc);
    }

    public void VerifyTrebleLayers()
    {
        Rhino.RhinoDoc.ActiveDoc.VerifyTrebleLayers();
    }

    public void CreateTrebleMetadata(bool showVerificationDialog = true)
    {
        Rhino.RhinoDoc.ActiveDoc.CreateTrebleMetadata(showVerificationDialog);
    }

    public string? GetTrebleGeometryHash()
    {
        return Rhino.RhinoDoc.ActiveDoc.GetTrebleGeometryHash();
    }

    public string? GetTrebleSourceGeometryHash()
    {
        return Rhino.RhinoDoc.ActiveDoc.GetTrebleSourceGeometryHash();
    }

    public bool TryCreateSourceGeometryZip(string tempFolder, out string zipFileName, out string zipFilePath)
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        // The out values are set before the export runs, so they hold fixed paths inside
        // tempFolder even when false is returned.
        zipFileName = "source_geometry.zip";
        var threeDmPath = Path.Combine(tempFolder, "source_geometry.3dm");
        zipFilePath = Path.Combine(tempFolder, zipFileName);

        // The document is first written as a .3dm file in tempFolder, and only that single file is
        // then zipped; a failed export returns false and no zip is made.
        if (!FennoNex.Geometry.Export.TryExportTrebleGeometry(doc, threeDmPath, isDebug: false))
            return false;

        IOUtil.CreateZipFile(new FileInfo(threeDmPath), zipFilePath);
        return true;
    }

    public bool TrySaveThumbnail(string thumbnailPath)
    {
        return Rhino.RhinoDoc.ActiveDoc.TrySaveThumbnail(thumbnailPath);
    }

    public async Task<bool> TryFetchModel(Guid modelId)
    {
        return await FennoNex.Geometry.Import.TryFetchModel(Rhino.RhinoDoc.ActiveDoc, modelId);
    }

    public void SetCurrentLayerToDefault()
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        // '::' is Rhino's layer path separator, so this names a child layer called Default under
        // the geometry layer.
        var defaultPath = TreblePaths.Geometry + "::Default";
        RhinoUtil.VerifyLayerPath(doc, defaultPath, out var idx, out var _, true);
        // The index found or made by VerifyLayerPath becomes the current layer, so newly drawn
        // objects go onto it.
        doc.Layers.SetCurrentLayerIndex(idx, true);
    }

    public bool IsUnitSystemSupported(bool showWarningDialog = false)
    {
        return Rhino.RhinoDoc.ActiveDoc.IsUnitSystemSupported(showWarningDialog);
    }

    public string? GetDocumentName()
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        // A missing document and an empty or whitespace name both give null, never an empty
        // string.
        return string.IsNullOrWhiteSpace(doc?.Name) ? null : doc.Name;
    }

    public bool HasGeometryLayer()
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        // The -1 argument is the value FindByFullPath returns when no layer matches, so any index
        // of 0 or more means the layer exists.
        return doc != null && doc.Layers.FindByFullPath(TreblePaths.Geometry, -1) >= 0;
    }

    public void RedrawViews()
    {
        Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    public void ZoomToBoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
        if (double.IsNaN(minX) || double.IsNaN(minY) || double.IsNaN(minZ) ||
            double.IsNaN(maxX) || double.IsNaN(maxY) || double.IsNaN(maxZ) ||
            double.IsInfinity(minX) || double.IsInfinity(minY) || double.IsInfinity(minZ) ||
            double.IsInfinity(maxX) || double.IsInfinity(maxY) || double.IsInfinity(maxZ))
        {
            _log.LogWarning("ZoomToBoundingBox: aborting — coordinates contain NaN/Infinity");
            return;
        }

        var view = Rhino.RhinoDoc.ActiveDoc?.Views.ActiveView;
        if (view == null) return;

        var bbox = new BoundingBox(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ));
        // A box whose minimum exceeds its maximum on an axis is not valid, so reversed corners end
        // the call silently rather than being swapped.
        if (!bbox.IsValid) return;

        var diag = bbox.Diagonal.Length;
        if (double.IsNaN(diag) || double.IsInfinity(diag)) return;

        // The margin is 5% of the diagonal with a floor of 0.1 units. For corners (0,0,0) and
        // (3,4,0), the diagonal is 5 and the margin 0.25; for a diagonal of 1, 0.05 is raised to
        // 0.1.
        var margin = Math.Max(diag * 0.05, 0.1);
        bbox.Inflate(margin);

        view.ActiveViewport.ZoomBoundingBox(bbox);
        view.Redraw();
    }

    /// <summary>
    /// One slot only: each save overwrites it, and a restore empties it.
    /// </summary>
    private ViewportInfo? _savedOriginalViewport;

    public void SaveViewportCamera()
    {
        var view = Rhino.RhinoDoc.ActiveDoc?.Views.ActiveView;
        if (view == null) return;
        _savedOriginalViewport = new ViewportInfo(view.ActiveViewport);
    }

    public void RestoreViewportCamera()
    {
        if (_savedOriginalViewport == null) return;
        var viewportInfo = _savedOriginalViewport;
        // The slot is cleared before the view is checked, so a restore with no active view still
        // discards the saved camera.
        _savedOriginalViewport = null;

        var view = Rhino.RhinoDoc.ActiveDoc?.Views.ActiveView;
        if (view == null) return;
        view.ActiveViewport.SetViewProjection(viewportInfo, true);
        view.Redraw();
    }

    public void SaveNamedViewport(string key)
    {
        var view = Rhino.RhinoDoc.ActiveDoc?.Views.ActiveView;
        if (view == null) return;
        _namedViewports[key] = new ViewportInfo(view.ActiveViewport);
    }

    /// <summary>
    /// Returns false for an unknown key or when there is no active view. The entry is kept, so a
    /// named camera can be restored many times, unlike the unnamed slot.
    /// </summary>
    public bool RestoreNamedViewport(string key)
    {
        if (!_namedViewports.TryGetValue(key, out var viewportInfo)) return false;
        var view = Rhino.RhinoDoc.ActiveDoc?.Views.ActiveView;
        if (view == null) return false;
        view.ActiveViewport.SetViewProjection(viewportInfo, true);
        view.Redraw();
        return true;
    }

    public void ClearNamedViewports()
    {
        _namedViewports.Clear();
    }

    public string GetRhinoVersion()
    {
        return Rhino.RhinoApp.Version.ToString();
    }
}
