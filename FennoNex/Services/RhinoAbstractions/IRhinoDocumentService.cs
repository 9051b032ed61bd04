/*
 * Lists what the panel needs from the active Rhino document: the Treble reference and model ids
 * and metadata, packing the source geometry and a thumbnail for upload, checks of units, layers
 * and geometry, and saving and restoring viewport cameras, both the current one and ones kept
 * under a string key.
 */
namespace FennoNex.Services.RhinoAbstractions;

/// <summary>
/// The active Rhino document as the panel uses it; <see cref="RhinoDocumentService"/> works on Rhino.
/// </summary>
public interface IRhinoDocumentService
{
    bool HasActiveDocument { get; }
    Guid GetTrebleReferenceId();
    Guid? GetDocumentModelId();
    void SetDocumentModelId(Guid modelId);
    bool HasTrebleMetadata();
    bool HasTrebleGeometryObjects();
    void VerifyTrebleLayers();
    void CreateTrebleMetadata(bool showVerificationDialog = true);
    string? GetTrebleGeometryHash();
    string? GetTrebleSourceGeometryHash();
    bool TryCreateSourceGeometryZip(string tempFolder, out string zipFileName, out string zipFilePath);
    bool TrySaveThumbnail(string thumbnailPath);
    Task<bool> TryFetchModel(Guid modelId);
    void SetCurrentLayerToDefault();
    bool IsUnitSystemSupported(bool showWarningDialog = false);
    string? GetDocumentName();
    bool HasGeometryLayer();
    void RedrawViews();
    /// <summary>
    /// Takes the box as its minimum corner followed by its maximum corner.
    /// </summary>
    void ZoomToBoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ);
    void SaveViewportCamera();
    void RestoreViewportCamera();
    void SaveNamedViewport(string key);
    bool RestoreNamedViewport(string key);
    void ClearNamedViewports();
    string GetRhinoVersion();
}
