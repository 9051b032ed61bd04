/*
 * Extension helpers on RhinoCommon types: one walks a layer tree to check the types of the objects
 * on it, the other turns a mesh check report into a single pass or fail.
 */
namespace FennoNex.Extensions;

public static class RhinoExtensions
{
    /// <summary>
    /// Returns false as soon as any object on a layer, or on any of its descendants, shares no type
    /// bit with objectTypes; an empty layers array yields true. A layer for which FindByLayer
    /// returns null is skipped together with its children.
    /// </summary>
    public static bool LayersOnlyContainRecursive(this RhinoDoc doc, Layer[] layers, ObjectType objectTypes)
    {
        foreach (Layer layer in layers)
        {
            RhinoObject[]? objsOnLayer = doc.Objects.FindByLayer(layer);

            if (objsOnLayer is not null)
            {
                // Bitwise test: with objectTypes = Mesh | Brep, a curve object gives 0 and fails
                // the check.
                if (objsOnLayer.Any(x => (x.ObjectType & objectTypes) == 0))
                {
                    return false;
                }

                Layer[]? childLayers = layer.GetChildren();
                if (childLayers is not null && !LayersOnlyContainRecursive(doc, childLayers, objectTypes))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// True only when all thirteen defect counts are zero, so a single naked edge makes the mesh
    /// invalid.
    /// </summary>
    public static bool IsValidMesh(this MeshCheckParameters meshCheckParams)
    {
        return meshCheckParams.NonManifoldEdgeCount == 0 &&
            meshCheckParams.DegenerateFaceCount == 0 &&
            meshCheckParams.DisjointMeshCount == 0 &&
            meshCheckParams.DuplicateFaceCount == 0 &&
            meshCheckParams.ExtremelyShortEdgeCount == 0 &&
            meshCheckParams.InvalidNgonCount == 0 &&
            meshCheckParams.NakedEdgeCount == 0 &&
            meshCheckParams.NonUnitVectorNormalCount == 0 &&
            meshCheckParams.RandomFaceNormalCount == 0 &&
            meshCheckParams.SelfIntersectingPairsCount == 0 &&
            meshCheckParams.UnusedVertexCount == 0 &&
            meshCheckParams.VertexFaceNormalsDifferCount == 0 &&
            meshCheckParams.ZeroLengthNormalCount == 0;
    }
}
