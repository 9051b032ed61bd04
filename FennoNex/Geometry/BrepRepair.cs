using Rhino.Geometry;
using Serilog;

namespace FennoNex.Geometry;

/// <summary>
/// Per-object Brep repair with exponential-backoff retry and a mesh fallback.
///
/// This helper:
///  1. Tries <c>brep.Repair(tolerance)</c> then <c>RebuildEdges(tolerance)</c> per face.
///  2. On failure, retries with exponentially larger tolerance (×2 each attempt).
///  3. If retries exhaust, callers can convert the Brep to a <see cref="Mesh"/> so the geometric
///     check doesn't lose the object entirely.
/// </summary>
public static class BrepRepair
{
    private static readonly ILogger _log = Log.ForContext(typeof(BrepRepair));

    private const int MaxRepairAttempts = 5;

    /// <summary>
    /// Attempts to repair <paramref name="brep"/> in place using <paramref name="tolerance"/> as the initial
    /// tolerance. Each of the up-to-<see cref="MaxRepairAttempts"/> attempts uses twice the tolerance of the
    /// previous one. Returns <c>true</c> if the final <see cref="GeometryBase.IsValid"/> check passes.
    ///
    /// On failure the Brep is still mutated (possibly partially repaired but still invalid) — callers that
    /// need a safe fallback should call <see cref="TryConvertToMesh"/> instead.
    /// </summary>
    public static bool TryRepair(Brep brep, double tolerance, Guid objectId, string layerPath)
    {
        if (brep == null)
        {
            _log.Warning("Cannot repair null Brep for object {ObjectId} on layer {LayerPath}", objectId, layerPath);
            return false;
        }
        // Zero or negative tolerance would never grow under doubling, and NaN or infinity would
        // never make sense as a tolerance.
        if (double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance <= 0)
        {
            _log.Warning("Invalid repair tolerance {Tolerance} for object {ObjectId} on layer {LayerPath}", tolerance, objectId, layerPath);
            return false;
        }

        // With 5 attempts the tolerance runs t, 2t, 4t, 8t and 16t, for example 0.01 up to 0.16.
        double attemptTolerance = tolerance;
        for (int attempt = 1; attempt <= MaxRepairAttempts; attempt++)
        {
            try
            {
                // Changes build up across attempts because every retry works on the Brep as the
                // previous attempt left it.
                brep.Repair(attemptTolerance);
                foreach (var face in brep.Faces)
                {
                    face.RebuildEdges(attemptTolerance, true, true);
                }
                brep.Compact();
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Repair attempt {Attempt}/{MaxAttempts} threw for object {ObjectId} on layer {LayerPath} (tolerance={Tolerance})",
                    attempt, MaxRepairAttempts, objectId, layerPath, attemptTolerance);
            }

            // Validity is checked even after an exception, since a partial repair may still have
            // produced a valid Brep.
            if (brep.IsValid)
            {
                _log.Information("Successfully repaired object {ObjectId} on layer {LayerPath} on attempt {Attempt}/{MaxAttempts} (tolerance={Tolerance})",
                    objectId, layerPath, attempt, MaxRepairAttempts, attemptTolerance);
                return true;
            }

            if (attempt < MaxRepairAttempts)
            {
                attemptTolerance *= 2;
                _log.Information("Repair attempt {Attempt}/{MaxAttempts} did not fix object {ObjectId} — retrying with tolerance={Tolerance}",
                    attempt, MaxRepairAttempts, objectId, attemptTolerance);
            }
            else
            {
                _log.Warning("Object {ObjectId} on layer {LayerPath} is still invalid after {MaxAttempts} repair attempts (final tolerance={Tolerance})",
                    objectId, layerPath, MaxRepairAttempts, attemptTolerance);
            }
        }

        return false;
    }

    /// <summary>
    /// Converts a Brep to a combined Mesh so downstream geometric checks can still operate on the
    /// object's bbox and faces when the source Brep cannot be repaired. Returns null on any failure.
    ///
    /// Meshing parameters favor speed over visual fidelity.
    /// </summary>
    public static Mesh? TryConvertToMesh(Brep brep, Guid objectId, string layerPath)
    {
        if (brep == null)
        {
            _log.Warning("Cannot convert null Brep to mesh for object {ObjectId} on layer {LayerPath}", objectId, layerPath);
            return null;
        }

        try
        {
            // The fast render settings give a coarse mesh, which is enough for checks based on
            // bounding boxes and faces.
            var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
            if (meshes == null || meshes.Length == 0)
            {
                _log.Warning("Mesh fallback produced no meshes for object {ObjectId} on layer {LayerPath}", objectId, layerPath);
                return null;
            }

            var combined = new Mesh();
            // All per-face meshes are merged into one so the caller gets a single object back.
            foreach (var m in meshes) combined.Append(m);

            if (combined.Vertices.Count == 0)
            {
                _log.Warning("Mesh fallback produced empty mesh for object {ObjectId} on layer {LayerPath}", objectId, layerPath);
                return null;
            }

            _log.Information("Converted unrepairable Brep {ObjectId} on layer {LayerPath} to mesh ({Vertices} vertices, {Faces} faces)",
                objectId, layerPath, combined.Vertices.Count, combined.Faces.Count);
            return combined;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Mesh fallback threw for object {ObjectId} on layer {LayerPath}", objectId, layerPath);
            return null;
        }
    }
}
