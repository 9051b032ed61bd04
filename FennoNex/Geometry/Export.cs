/*
 * Prepares a geometry export in four steps: stale error and surface-mesh layers are purged from
 * the live document, the source geometry is extracted into a separate document, non-mesh objects
 * in that copy are meshed or removed where possible, and the copy is written to a .3dm file. Apart
 * from the purge, the live document is not modified; the extracted copy is disposed when the
 * export method returns. Each failure is logged and shown to the user, and the export method
 * reports it as false rather than throwing.
 */
using Serilog;
using static FennoNex.Exceptions;
using FennoNex.Extensions;
using FennoNex.Services.TrebleApp;

namespace FennoNex.Geometry;

public static class Export
{
    private static readonly ILogger _log = Log.ForContext(typeof(Export));

    /// <summary>
    /// The purge must succeed before extraction starts. Each failure path shows a message and
    /// returns false, and exceptions are caught by type so that each kind gets its own message.
    /// </summary>
    public static bool TryExportTrebleGeometry(RhinoDoc doc, string output3dmFilePath, bool isDebug)
    {
        try
        {
            List<string> layers = [TreblePaths.Errors, TreblePaths.SurfaceMesh];
            // failedLayers holds the names of the layers that could not be removed; they are
            // joined into the error text.
            if (!RhinoUtil.TryPurgeLayers(doc, layers, out List<string> failedLayers))
            {
                RhinoUtil.ShowError($"Could not delete Treble layer(s): {string.Join(", ", failedLayers)}", "");
                return false;
            }

            using RhinoDoc? exportDoc = RhinoUtil.ExtractTrebleSourceGeometry(doc);
            if (exportDoc is null)
            {
                return false;
            }
            
            // Meshing runs on the extracted copy, so the user's document keeps its original BREPs
            // and SubDs.
            ConvertToMeshOnly(exportDoc);

            if (!RhinoUtil.TryWrite3dmFile(exportDoc, output3dmFilePath))
            {
                _log.Error("Error creating .3dm file for document {RhinoDocPath}", doc.Path);
                Rhino.UI.Dialogs.ShowMessage("Could not export .3dm file for document", "", Rhino.UI.ShowMessageButton.OK, Rhino.UI.ShowMessageIcon.Error);
                return false;
            }
            return true;
        }
        catch (TrebleApiException ex)
        {
            // An empty or whitespace-only message from the exception falls back to a generic text.
            _log.Warning(ex, "{Method} failed for {RhinoDocPath}", nameof(TryExportTrebleGeometry), doc.Path);
            string message = ex.GetMessage();
            if (string.IsNullOrWhiteSpace(message))
            {
                message = "3dm export failed unexpectedly";
            }
            RhinoUtil.ShowError(message, "");
        }
        catch (NotifyUserException ex)
        {
            _log.Warning(ex, "{Method} failed for {RhinoDocPath}", nameof(TryExportTrebleGeometry), doc.Path);
            Rhino.UI.Dialogs.ShowMessage($"3dm export failed unexpectedly with the error:\n{ex.Message}", "", Rhino.UI.ShowMessageButton.OK, Rhino.UI.ShowMessageIcon.Error);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "{Method} failed for {RhinoDocPath}", nameof(TryExportTrebleGeometry), doc.Path);
            Rhino.UI.Dialogs.ShowMessage("3dm export failed unexpectedly", "", Rhino.UI.ShowMessageButton.OK, Rhino.UI.ShowMessageIcon.Error);
        }
        // Reached only after one of the catch blocks has handled an exception.
        return false;
    }

    /// <summary>
    /// Replaces each meshable object in exportDoc with a mesh that carries a copy of the object's
    /// attributes, and deletes objects that yield no BREP. Existing meshes are left as they are.
    /// SubDs or BREPs that fail to mesh are logged and kept unchanged.
    /// </summary>
    internal static void ConvertToMeshOnly(RhinoDoc exportDoc)
    {
        // Density 0.4 with a minimum edge length of 0.05. GridAngle 2π/3 is 120 degrees in
        // radians, and SimplePlanes gives planar faces simple meshes.
        var meshingParams = new MeshingParameters(0.4)
        {
            MinimumEdgeLength = 0.05,
            GridAngle = 2 * Math.PI / 3,
            GridAspectRatio = 8,
            SimplePlanes = true,
        };

        // Changes are queued here and applied after the loop, so the object table is not modified
        // while it is being enumerated.
        var toReplace = new List<(Guid Id, Mesh Mesh, ObjectAttributes Attributes)>();
        var toDelete = new List<Guid>();

        foreach (RhinoObject obj in exportDoc.Objects)
        {
            GeometryBase geo = obj.Geometry;

            if (geo is Mesh)
            {
                continue;
            }

            if (geo is SubD subd)
            {
                // The SubD is meshed at density 3. A null or vertex-less result counts as a
                // failure.
                Mesh? subdMesh = Mesh.CreateFromSubD(subd, 3);
                if (subdMesh is not null && subdMesh.Vertices.Count > 0)
                {
                    toReplace.Add((obj.Id, subdMesh, obj.Attributes.Duplicate()));
                }
                else
                {
                    _log.Warning("Could not mesh SubD object {ObjectId}", obj.Id);
                }
                continue;
            }

            // Extrusions and surfaces are converted to a BREP first, so all three types share one
            // meshing path.
            Brep? brep = null;

            if (geo is Brep b)
            {
                brep = b;
            }
            else if (geo is Extrusion ext)
            {
                brep = ext.ToBrep();
                if (brep is null)
                {
                    _log.Warning("Could not convert Extrusion to BREP for object {ObjectId}", obj.Id);
                }
            }
            else if (geo is Surface surface)
            {
                brep = surface.ToBrep();
                if (brep is null)
                {
                    _log.Warning("Could not convert Surface to BREP for object {ObjectId}", obj.Id);
                }
            }

            if (brep is not null)
            {
                Mesh[]? meshes = Mesh.CreateFromBrep(brep, meshingParams);
                if (meshes is not null && meshes.Length > 0)
                {
                    // CreateFromBrep can return several meshes; they are appended into one so each
                    // source object maps to exactly one replacement.
                    var combined = new Mesh();
                    foreach (Mesh m in meshes)
                    {
                        combined.Append(m);
                    }
                    toReplace.Add((obj.Id, combined, obj.Attributes.Duplicate()));
                }
                else
                {
                    _log.Warning("Could not mesh object {ObjectId} ({GeometryType})", obj.Id, geo.GetType().Name);
                }
            }
            else if (!(geo is Mesh))
            {
                // Reached for curves, points and any other non-surface geometry. It is also
                // reached for an Extrusion or Surface whose BREP conversion returned null.
                toDelete.Add(obj.Id);
            }
        }

        foreach ((Guid id, Mesh mesh, ObjectAttributes attrs) in toReplace)
        {
            // The old object is deleted first, then the mesh is added with the duplicated
            // attributes, so it keeps the original layer and other attribute settings.
            exportDoc.Objects.Delete(id, true);
            exportDoc.Objects.AddMesh(mesh, attrs);
        }

        foreach (Guid id in toDelete)
        {
            exportDoc.Objects.Delete(id, true);
        }

        if (toReplace.Any())
        {
            _log.Information("Converted {Count} object(s) to meshes", toReplace.Count);
        }

        if (toDelete.Any())
        {
            _log.Information("Removed {Count} non-meshable object(s) from export (curves, points, etc.)", toDelete.Count);
        }
    }
}
