using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Text.Json;

namespace FennoNex.Services.GeometryCheck;

/// <summary>
/// Draws temporary 3-D line segments in Rhino's viewport for the selected
/// feedback item's geometry offenses. Each offense keeps its own list of
/// segments so that a single offense can be drawn in a highlight colour.
///
/// Geometry is exported in meters. When the feedback data is set we ask Rhino
/// for the meters→doc scale via <see cref="GetMetersToDocScale"/> and multiply
/// every reconstructed point by it.
///
/// When the user hovers a specific offense in the issue dialog, call
/// <see cref="SetSelectedOffense"/> to highlight that offense in a brighter
/// colour instead of the item's default colour.
/// </summary>
public class FeedbackConduit : DisplayConduit
{
    /// <summary>
    /// One inner list per GeometryData entry, kept even when empty, so an index here matches the
    /// offense index used by SetSelectedOffense and GetOffenseBoundingBox.
    /// </summary>
    private readonly List<List<Line>> _offenseLines = new();
    private Color _color = Color.FromArgb(0x96, 0xFF, 0x8C, 0x00); // semi-transparent orange
    /// <summary>Colour used for the currently highlighted offense (bright to be obvious at a glance in the viewport).</summary>
    private Color _selectedColor = Color.FromArgb(0xFF, 0x00, 0xC8, 0xFF);  // bright cyan
    /// <summary>
    /// The default of -1 matches no offense, because DrawOverlay compares it against indices that
    /// start at 0.
    /// </summary>
    private int _selectedOffenseIndex = -1;  // -1 = none selected

    /// <summary>
    /// Sets which offense should be drawn in the highlight colour.
    /// Pass -1 to clear selection (no offense is highlighted).
    /// </summary>
    public void SetSelectedOffense(int index)
    {
        // No bounds check is made; an out-of-range index highlights nothing, since no loop index
        // in DrawOverlay ever equals it.
        _selectedOffenseIndex = index;
    }

    /// <summary>
    /// Updates the geometry displayed by this conduit.
    /// Each entry of FeedbackItem.GeometryData is expected to be a JSON array of vertices,
    /// each vertex an array of three coordinates.
    /// </summary>
    /// <param name="item">The feedback item whose geometry to draw</param>
    public void SetFeedbackData(FeedbackItem item)
    {
        _offenseLines.Clear();
        // Selection is reset because the old index would point at a different offense of the new
        // item.
        _selectedOffenseIndex = -1;

        // With no geometry the colour is left as it was; nothing is drawn because the offense list
        // is empty.
        if (item?.GeometryData == null || item.GeometryData.Count == 0) return;

        // Non-selected offense colours: error offenses are red; warnings and everything else are orange.
        _color = item.Level switch
        {
            "error" => Color.FromArgb(0x96, 0xFF, 0, 0),
            "warning" => Color.FromArgb(0x96, 0xFF, 0x8C, 0),
            _ => Color.FromArgb(0x96, 0xFF, 0x8C, 0)
        };

        // Geometry arrives in meters; scale to whatever unit the host document is using
        // *right now* so the overlay lands at the geometry's actual location in the viewport.
        double metersToDoc = GetMetersToDocScale();

        // Each offense appends exactly one entry, whether it parsed or not, so positions stay
        // aligned with GeometryData.
        foreach (var offense in item.GeometryData)
        {
            var offenseLines = new List<Line>();
            try
            {
                var points = ParsePoints(offense, item.Shape, metersToDoc);
                // A single point cannot form a segment, so an empty entry is stored to keep index
                // alignment.
                if (points == null || points.Count < 2)
                {
                    // The continue skips the Add at the bottom, so this is the only append on this
                    // path and no index is doubled.
                    _offenseLines.Add(offenseLines);
                    continue;
                }

                if (item.Shape == FeedbackShape.Line)
                {
                    // Only the first two points are used; any extra points are ignored for lines.
                    offenseLines.Add(new Line(points[0], points[1]));
                }
                else if (item.Shape == FeedbackShape.Plane)
                {
                    // All six segments between the four corner points.
                    if (points.Count >= 4)
                    {
                        offenseLines.Add(new Line(points[0], points[1]));
                        offenseLines.Add(new Line(points[0], points[2]));
                        offenseLines.Add(new Line(points[0], points[3]));
                        offenseLines.Add(new Line(points[1], points[2]));
                        offenseLines.Add(new Line(points[1], points[3]));
                        offenseLines.Add(new Line(points[2], points[3]));
                    }
                    else
                    {
                        // Two or three points fall back to an open chain, for example 3 points
                        // give 2 segments.
                        for (int i = 0; i < points.Count - 1; i++)
                            offenseLines.Add(new Line(points[i], points[i + 1]));
                    }
                }
                else if (item.Shape == FeedbackShape.Poly)
                {
                    // This closes the loop: the modulo wraps the last point back to point 0, so 4
                    // points give 4 edges.
                    for (int i = 0; i < points.Count; i++)
                    {
                        int j = (i + 1) % points.Count;
                        offenseLines.Add(new Line(points[i], points[j]));
                    }
                }
            }
            catch
            {
                // Skip unparseable geometry silently — do not crash iteration for other offenses
            }

            // This also runs after an exception, so a failed offense still takes its slot as an
            // empty list.
            _offenseLines.Add(offenseLines);
        }
    }

    /// <summary>
    /// Returns the factor that converts a geometry value in meters into
    /// coordinates in the currently-active Rhino document's unit system. Defaults to 1
    /// when there is no active document or the document is already in meters.
    ///
    /// Exposed for callers that need to convert geometry coordinates given in meters
    /// into the Rhino viewport's display units before comparing or rendering.
    /// </summary>
    internal static double GetMetersToDocScale()
    {
        // A missing document is treated like a meters document.
        var unit = Rhino.RhinoDoc.ActiveDoc?.ModelUnitSystem
                   ?? Rhino.UnitSystem.Meters;
        // Documents with no unit or an unset unit are drawn unscaled, as if they were in meters.
        if (unit == Rhino.UnitSystem.Meters
            || unit == Rhino.UnitSystem.None
            || unit == Rhino.UnitSystem.Unset)
            return 1.0;
        // For a millimetre document the factor is 1000, so 0.5 m becomes 500 units.
        return Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Meters, unit);
    }

    /// <summary>
    /// Parses an offense into a list of Points scaled by <paramref name="scaleFactor"/>
    /// (e.g. <c>1000.0</c> for a millimeter document). Defaults to 1.0 (no scaling).
    /// Returns null when no point could be parsed.
    /// </summary>
    private static List<Point3d>? ParsePoints(object offense, FeedbackShape shape, double scaleFactor = 1.0)
    {
        var points = new List<Point3d>();
        // Anything other than a JsonElement array yields no points; the shape argument is not
        // used.
        if (offense is JsonElement offenseElement)
        {
            if (offenseElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var vertexElem in offenseElement.EnumerateArray())
                {
                    if (vertexElem.ValueKind == JsonValueKind.Array)
                    {
                        var coords = new List<double>();
                        foreach (var coordNumElem in vertexElem.EnumerateArray())
                        {
                            // Non-numeric coordinates are skipped rather than rejected, so the
                            // remaining numbers shift into X, Y and Z.
                            if (coordNumElem.ValueKind == JsonValueKind.Number && coordNumElem.TryGetDouble(out double num))
                                coords.Add(num);
                        }
                        // Vertices with fewer than three numbers are dropped; any numbers past the
                        // third are ignored.
                        if (coords.Count >= 3)
                            points.Add(new Point3d(coords[0] * scaleFactor,
                                                   coords[1] * scaleFactor,
                                                   coords[2] * scaleFactor));
                    }
                }
            }
        }
        // This returns null rather than an empty list, which callers test for.
        return points.Count > 0 ? points : null;
    }

    /// <summary>
    /// Returns the combined bounding box of all tracked geometry.
    /// </summary>
    public static BoundingBox GetBoundingBox(FeedbackItem item, double scaleFactor = 1.0)
    {
        if (item?.GeometryData == null || item.GeometryData.Count == 0)
            return BoundingBox.Unset;

        // Union on an Unset box adopts the first point, so the result stays Unset only if no
        // offense parsed.
        var bbox = BoundingBox.Unset;
        foreach (var offense in item.GeometryData)
        {
            var points = ParsePoints(offense, item.Shape, scaleFactor);
            if (points != null)
            {
                foreach (var pt in points)
                    bbox.Union(pt);
            }
        }
        return bbox;
    }

    /// <summary>
    /// Returns the bounding box of a specific offense index.
    /// Returns <see cref="BoundingBox.Unset"/> when the offense has no parseable geometry.
    /// </summary>
    public static BoundingBox GetOffenseBoundingBox(FeedbackItem item, int offenseIndex, double scaleFactor = 1.0)
    {
        // Out-of-range or negative indices return Unset instead of throwing.
        if (item?.GeometryData == null || offenseIndex < 0 || offenseIndex >= item.GeometryData.Count)
            return BoundingBox.Unset;

        var points = ParsePoints(item.GeometryData[offenseIndex], item.Shape, scaleFactor);
        if (points == null || points.Count == 0)
            return BoundingBox.Unset;

        var bbox = BoundingBox.Unset;
        foreach (var pt in points)
            bbox.Union(pt);
        return bbox;
    }

    /// <summary>
    /// Sorts offenses by computing each offense's centroid, then greedily
    /// reordering so nearest neighbors are contiguous. This puts geographically
    /// adjacent geometry at consecutive indices.
    /// </summary>
    public static void SortOffensesByProximity(FeedbackItem item, double scaleFactor = 1.0)
    {
        // With two or fewer offenses any order is already nearest-neighbour, so the list is left
        // untouched.
        if (item?.GeometryData == null || item.GeometryData.Count <= 2)
            return;

        int n = item.GeometryData.Count;

        // Compute centroid per offense.
        var centroids = new Point3d[n];
        for (int k = 0; k < n; k++)
        {
            var pts = ParsePoints(item.GeometryData[k], item.Shape, scaleFactor);
            if (pts != null && pts.Count > 0)
            {
                double sx = 0, sy = 0, sz = 0;
                foreach (var p in pts) { sx += p.X; sy += p.Y; sz += p.Z; }
                centroids[k] = new Point3d(sx / pts.Count, sy / pts.Count, sz / pts.Count);
            }
            else
            {
                // Unset centroids fail IsValid, which keeps them out of both the seed pick and the
                // distance search.
                centroids[k] = Point3d.Unset;
            }
        }

        // Nearest-neighbor greedy ordering: start from the offense with the
        // smallest x+y+z sum (furthest toward min corner), then repeatedly
        // pick the unvisited centroid closest to the last chosen one.
        int seedIdx = -1;
        double bestSum = double.MaxValue;
        for (int k = 0; k < n; k++)
        {
            if (!centroids[k].IsValid) continue;
            var pt = centroids[k];
            // The seed is the offense with the smallest coordinate sum; for example (0,0,5) with
            // sum 5 beats (3,3,0) with sum 6.
            double sum = pt.X + pt.Y + pt.Z;
            if (sum < bestSum)
            {
                bestSum = sum;
                seedIdx = k;
            }
        }

        if (seedIdx < 0) return; // no valid geometry at all

        var sorted = new List<object>(n) { item.GeometryData[seedIdx] };
        var chosen = new bool[n];
        chosen[seedIdx] = true;
        var lastPt = centroids[seedIdx];

        for (int i = 1; i < n; i++)
        {
            int nearestIdx = -1;
            double nearestDist = double.MaxValue;
            for (int k = 0; k < n; k++)
            {
                if (chosen[k] || !centroids[k].IsValid) continue;
                // Squared distance gives the same order as true distance without a square root.
                var d = lastPt.DistanceToSquared(centroids[k]);
                if (d < nearestDist)
                {
                    nearestDist = d;
                    nearestIdx = k;
                }
            }
            // Once valid centroids run out, only invalid ones remain, so they are appended in
            // their original order.
            if (nearestIdx < 0)
            {
                // All remaining are invalid — append them in original order
                for (int k = 0; k < n; k++)
                {
                    if (!chosen[k])
                    {
                        sorted.Add(item.GeometryData[k]);
                        chosen[k] = true;
                    }
                }
                break;
            }
            sorted.Add(item.GeometryData[nearestIdx]);
            chosen[nearestIdx] = true;
            lastPt = centroids[nearestIdx];
        }

        // The list is replaced in place, so any offense index held from before the sort now points
        // at a different offense.
        item.GeometryData.Clear();
        item.GeometryData.AddRange(sorted);
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        // Without these boxes Rhino could clip overlay lines that lie outside the document's own
        // extents.
        base.CalculateBoundingBox(e);
        foreach (var offense in _offenseLines)
            foreach (var line in offense)
                e.IncludeBoundingBox(line.BoundingBox);
    }

    protected override void DrawOverlay(DrawEventArgs e)
    {
        if (_offenseLines.Count == 0) return;

        for (int offenseIdx = 0; offenseIdx < _offenseLines.Count; offenseIdx++)
        {
            bool isSelected = offenseIdx == _selectedOffenseIndex;
            Color lineColor = isSelected ? _selectedColor : _color;
            // The thicker line helps the highlighted offense stand out even where it overlaps
            // others.
            int thickness = isSelected ? 5 : 4;  // thicker for better visibility
            foreach (var line in _offenseLines[offenseIdx])
                e.Display.DrawLine(line, lineColor, thickness);
        }
    }
}
