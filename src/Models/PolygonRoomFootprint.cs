namespace SpeakerBoxDesigner.Models;

/// <summary>
/// Boundary corner in cm on the listening plane.
/// </summary>
public readonly record struct PolygonVertexCm(double XCm, double YCm);

/// <summary>
/// Room footprint as a simple 2D polygon on the listening plane, with per-edge wall surface settings.
/// </summary>
public class PolygonRoomFootprint
{
    /// <summary>L-shaped default footprint (500 × 450 cm).</summary>
    public static IReadOnlyList<PolygonVertexCm> DefaultLShapeVertices { get; } = new List<PolygonVertexCm>
    {
        new PolygonVertexCm(0, 0),
        new PolygonVertexCm(500, 0),
        new PolygonVertexCm(500, 300),
        new PolygonVertexCm(300, 300),
        new PolygonVertexCm(300, 450),
        new PolygonVertexCm(0, 450),
    };

    /// <summary>
    /// Copies the shared default, so editing one footprint's corners never changes
    /// DefaultLShapeVertices or another footprint.
    /// </summary>
    public List<PolygonVertexCm> Vertices { get; set; } = new(DefaultLShapeVertices);

    /// <summary>
    /// Per-edge (wall) reflectivity in percent; index i is edge from
    /// <see cref="Vertices"/>[i] to <see cref="Vertices"/>[i+1]. Defaults are 88% per edge.
    /// </summary>
    public List<double> WallReflectivityPercent { get; set; } = new() { 88, 88, 88, 88, 88, 88 };

    /// <summary>Per-edge material stub; defaults to None.</summary>
    public List<AbsorbentMaterial> WallMaterial { get; set; } = new()
    {
        AbsorbentMaterial.None, AbsorbentMaterial.None, AbsorbentMaterial.None,
        AbsorbentMaterial.None, AbsorbentMaterial.None, AbsorbentMaterial.None,
    };

    /// <summary>Per-edge wall thickness in cm, reference only; default 5 cm.</summary>
    public List<double> WallThicknessCm { get; set; } = new() { 5, 5, 5, 5, 5, 5 };

    /// <summary>
    /// Resolves a (reflectivity, material, thickness) triple for one wall edge index. An index
    /// outside a list falls back to that list's default (88%, None, 5 cm).
    /// </summary>
    public (double ReflectivityPercent, AbsorbentMaterial Material, double ThicknessCm) EdgeSurface(int index)
    {
        // The lists can lag behind Vertices until SyncEdgeCount runs, so an out-of-range or
        // negative index gets the default instead of throwing.
        var reflectivity = index >= 0 && index < WallReflectivityPercent.Count ? WallReflectivityPercent[index] : 88.0;
        var material = (AbsorbentMaterial)(index >= 0 && index < WallMaterial.Count ? (int)WallMaterial[index] : (int)AbsorbentMaterial.None);
        var thickness = index >= 0 && index < WallThicknessCm.Count ? WallThicknessCm[index] : 5.0;
        return (reflectivity, material, thickness);
    }

    /// <summary>
    /// Sync helper: make the three per-edge lists (reflectivity / material / thickness) match the
    /// current <see cref="Vertices"/> count, padding with defaults or truncating.
    /// </summary>
    public void SyncEdgeCount()
    {
        // A closed outline has as many edges as corners; edge n-1 runs from the last corner back
        // to corner 0.
        var edges = Vertices.Count;
        while (WallReflectivityPercent.Count < edges) WallReflectivityPercent.Add(88);
        if (WallReflectivityPercent.Count > edges) WallReflectivityPercent.RemoveRange(edges, WallReflectivityPercent.Count - edges);
        while (WallMaterial.Count < edges) WallMaterial.Add(AbsorbentMaterial.None);
        if (WallMaterial.Count > edges) WallMaterial.RemoveRange(edges, WallMaterial.Count - edges);
        while (WallThicknessCm.Count < edges) WallThicknessCm.Add(5);
        if (WallThicknessCm.Count > edges) WallThicknessCm.RemoveRange(edges, WallThicknessCm.Count - edges);
    }

    /// <summary>Axis-aligned bounding box on the listening plane.</summary>
    public (double MinX, double MaxX, double MinY, double MaxY) BoundingBoxCm()
    {
        // An empty outline yields an all-zero box. Seeding from the first corner gives a single
        // corner a zero-size box. The default L gives (0, 500, 0, 450).
        if (Vertices.Count == 0)
        {
            return (0, 0, 0, 0);
        }

        var minX = Vertices[0].XCm;
        var maxX = Vertices[0].XCm;
        var minY = Vertices[0].YCm;
        var maxY = Vertices[0].YCm;
        foreach (var v in Vertices)
        {
            minX = Math.Min(minX, v.XCm);
            maxX = Math.Max(maxX, v.XCm);
            minY = Math.Min(minY, v.YCm);
            maxY = Math.Max(maxY, v.YCm);
        }

        return (minX, maxX, minY, maxY);
    }

    /// <summary>Inside test on the listening plane.</summary>
    public bool ContainsPointCm(double xCm, double yCm)
    {
        var n = Vertices.Count;
        // Fewer than three corners enclose no area, so nothing is inside.
        if (n < 3)
        {
            return false;
        }

        var inside = false;
        // Even-odd ray cast toward +x: each edge crossed right of the point flips the result. In
        // the default L, (100, 100) crosses only the wall at x=500 and is inside; (400, 400) in
        // the notch crosses none and is outside.
        for (var i = 0; i < n; i++)
        {
            var xi = Vertices[i].XCm;
            var yi = Vertices[i].YCm;
            var xj = Vertices[(i + n - 1) % n].XCm;
            var yj = Vertices[(i + n - 1) % n].YCm;
            // The half-open comparison counts a corner on the ray for only one of its two edges.
            // It also skips horizontal edges, so yj - yi below is never zero. Points exactly on a
            // wall may test either way.
            var intersects = (yi > yCm) != (yj > yCm);
            if (!intersects)
            {
                continue;
            }

            var x = xi + (yCm - yi) / (yj - yi) * (xj - xi);
            if (xCm < x)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// If the point lies outside the polygon boundary, snap it to the nearest edge with a
    /// small inward inset so it stays inside and off the wall.
    /// </summary>
    public (double XCm, double YCm) ClampPointInsideCm(double xCm, double yCm, double insetCm = 1.0)
    {
        var n = Vertices.Count;
        // Points already inside come back unchanged, as does any point when there is no area.
        if (n < 3 || ContainsPointCm(xCm, yCm))
        {
            return (xCm, yCm);
        }

        var bx = xCm;
        var by = yCm;
        var best = double.MaxValue;
        var inX = 0.0;
        var inY = 0.0;
        for (var i = 0; i < n; i++)
        {
            var a = Vertices[i];
            var b = Vertices[(i + 1) % n];
            var ex = b.XCm - a.XCm;
            var ey = b.YCm - a.YCm;
            var len2 = ex * ex + ey * ey;
            // Projection onto the edge, clamped to its endpoints; a zero-length edge uses its
            // start corner.
            double t = len2 < 1e-12 ? 0 : Math.Clamp(((xCm - a.XCm) * ex + (yCm - a.YCm) * ey) / len2, 0, 1);
            var px = a.XCm + t * ex;
            var py = a.YCm + t * ey;
            var d = (px - xCm) * (px - xCm) + (py - yCm) * (py - yCm);
            // Strict less-than keeps the first of equally near edges. For (400, 400) in the
            // default L, edges 2 and 3 are both 100 cm away, so (400, 300) on edge 2 wins.
            if (d < best)
            {
                best = d;
                bx = px;
                by = py;
                var len = Math.Sqrt(len2);
                // Unit normal (-ey, ex). Whether it faces inward depends on the corner winding,
                // hence both signs are tried below.
                inX = len < 1e-9 ? 0 : -ey / len;
                inY = len < 1e-9 ? 0 : ex / len;
            }
        }

        // inX/inY is one perpendicular to the edge; pick whichever of +/- points into the polygon.
        var cx = bx + inX * insetCm;
        // Example continued: edge 2 runs toward -x, so the normal is (0, -1) and (400, 299) tests
        // inside.
        var cy = by + inY * insetCm;
        if (ContainsPointCm(cx, cy))
        {
            return (cx, cy);
        }

        cx = bx - inX * insetCm;
        cy = by - inY * insetCm;
        if (ContainsPointCm(cx, cy))
        {
            return (cx, cy);
        }

        // If neither inset point tests inside, the point on the wall itself is returned, and the
        // inside test may still report it as outside.
        return (bx, by);
    }

    /// <summary>
    /// Move one corner if the coordinates are finite, within [0, max] and no edges cross afterwards.
    /// </summary>
    public bool TryMoveCorner(int index, double xCm, double yCm, double maxCoordinateCm)
    {
        // Both coordinates must be finite and within [0, maxCoordinateCm]; any rejection leaves
        // Vertices untouched.
        if (index < 0 || index >= Vertices.Count || !double.IsFinite(xCm) || !double.IsFinite(yCm) ||
            xCm < 0 || yCm < 0 || xCm > maxCoordinateCm || yCm > maxCoordinateCm)
        {
            return false;
        }

        // Trial copy, committed only if the result is simple. The corner count is unchanged, so
        // the wall lists need no update.
        var next = new List<PolygonVertexCm>(Vertices)
        {
            [index] = new(xCm, yCm),
        };
        if (!IsSimple(next))
        {
            return false;
        }

        Vertices = next;
        return true;
    }

    /// <summary>
    /// Splits edge index at its midpoint, rounded to whole cm with the default to-even rule, so 2.5
    /// becomes 2. Index n-1 splits the closing edge and appends the corner.
    /// </summary>
    public bool TryInsertCornerAfter(int index)
    {
        var n = Vertices.Count;
        if (index < 0 || index >= n)
        {
            return false;
        }

        // Sync the per-edge wall arrays so the newly inserted corner inherits its surface from
        // the parent edge before the geometry changed (reflectivity / material / thickness).
        SyncEdgeCount();
        var a = Vertices[index];
        var b = Vertices[(index + 1) % n];
        Vertices.Insert(index + 1, new PolygonVertexCm(Math.Round((a.XCm + b.XCm) / 2), Math.Round((a.YCm + b.YCm) / 2)));
        // The new edge from the inserted corner to b copies edge index, which now ends at the new
        // corner.
        WallReflectivityPercent.Insert(index + 1, WallReflectivityPercent[index]);
        WallMaterial.Insert(index + 1, WallMaterial[index]);
        WallThicknessCm.Insert(index + 1, WallThicknessCm[index]);
        return true;
    }

    public bool TryRemoveCorner(int index)
    {
        // At least three corners must remain, so removal needs four or more.
        if (index < 0 || index >= Vertices.Count || Vertices.Count <= 3)
        {
            return false;
        }

        var candidate = new List<PolygonVertexCm>(Vertices);
        candidate.RemoveAt(index);
        if (!IsSimple(candidate))
        {
            return false;
        }

        // Sync the per-edge wall arrays, then drop the edge that started at the removed corner.
        SyncEdgeCount();
        // Edge index-1 now runs on to the next corner and keeps its surface. Removing (300, 300)
        // from the default L makes edge 2 run from (500, 300) to (300, 450).
        Vertices = candidate;
        WallReflectivityPercent.RemoveAt(index);
        WallMaterial.RemoveAt(index);
        WallThicknessCm.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// The caller's list itself becomes Vertices, not a copy. Surfaces follow a single inserted or
    /// removed corner; any other change keeps surfaces by index, padded or truncated.
    /// </summary>
    public void ReplaceVertices(List<PolygonVertexCm> vertices)
    {
        // First sync the per-edge wall arrays to the current edge count so they line up with
        // the current edges.
        SyncEdgeCount();

        // Preserve wall surfaces when exactly one corner was inserted or removed: an inserted corner
        // copies the surface of the edge it split, a removed corner drops the edge starting at it.
        var old = Vertices;
        var oldCount = old.Count;
        var newCount = vertices.Count;
        if (newCount == oldCount + 1)
        {
            // A corner was inserted: the new corner sits where the two lists first differ.
            if (TryIndexOfOnlyDifference(vertices, old, out var dup))
            {
                // The new corner splits the edge ending at it; dup 0 means the closing edge,
                // oldCount-1. Example: old [A,B,C], new [A,X,B,C] gives dup 1 and copies edge 0.
                var origIndex = (dup - 1 + oldCount) % oldCount;
                WallReflectivityPercent.Insert(dup, WallReflectivityPercent[origIndex]);
                WallMaterial.Insert(dup, WallMaterial[origIndex]);
                WallThicknessCm.Insert(dup, WallThicknessCm[origIndex]);
            }
        }
        else if (newCount == oldCount - 1)
        {
            // Removing corner 0 drops edge 0; the closing edge then ends at the new first corner
            // and keeps its surface.
            if (TryIndexOfOnlyDifference(old, vertices, out var drop))
            {
                // The edge that started at the removed corner is gone.
                WallReflectivityPercent.RemoveAt(drop);
                WallMaterial.RemoveAt(drop);
                WallThicknessCm.RemoveAt(drop);
            }
        }

        Vertices = vertices;
        // Sync once more so the per-edge lists match the new edge count.
        SyncEdgeCount();
    }

    /// <summary>
    /// Finds the single position at which <paramref name="longer"/> holds one extra element compared
    /// to <paramref name="shorter"/>. Used to identify which corner was inserted (longer) or removed
    /// (shorter) when replacing the polygon.
    /// </summary>
    private static bool TryIndexOfOnlyDifference(
        List<PolygonVertexCm> longer,
        List<PolygonVertexCm> shorter,
        out int index)
    {
        // Requires longer.Count == shorter.Count + 1. The common prefix ends at the candidate; the
        // rest of longer must equal shorter shifted by one. An element appended at the end yields
        // shorter.Count.
        var i = 0;
        for (; i < shorter.Count && longer[i] == shorter[i]; i++)
        {
        }

        for (var j = i; j < shorter.Count; j++)
        {
            if (longer[j + 1] != shorter[j])
            {
                index = 0;
                return false;
            }
        }

        index = i;
        return true;
    }

    /// <summary>
    /// Simple means at least three corners, no zero-length edge, no shared point between
    /// non-adjacent edges, and no adjacent edges folding back over each other.
    /// </summary>
    public static bool IsSimple(IReadOnlyList<PolygonVertexCm> v)
    {
        var n = v.Count;
        if (n < 3)
        {
            return false;
        }

        for (var i = 0; i < n; i++)
        {
            var a1 = v[i];
            var a2 = v[(i + 1) % n];
            if (a1.XCm == a2.XCm && a1.YCm == a2.YCm)
            {
                return false;
            }

            for (var j = i + 1; j < n; j++)
            {
                // i == 0 with j == n-1 pairs the first edge with the closing edge, which share
                // corner 0.
                var adjacent = j == i + 1 || (i == 0 && j == n - 1);
                var b1 = v[j];
                var b2 = v[(j + 1) % n];
                if (adjacent)
                {
                    var sharedA = j == i + 1 ? a2 : a1;
                    var otherA = j == i + 1 ? a1 : a2;
                    var otherB = j == i + 1 ? b2 : b1;
                    // Collinear, with both far ends on the same side of the shared corner, means
                    // overlap. A straight continuation has a negative dot product and passes, so a
                    // mid-wall corner stays valid. Equality is exact, with no tolerance.
                    if (Cross(sharedA, otherA, otherB) == 0 && Dot(sharedA, otherA, otherB) > 0)
                    {
                        return false;
                    }
                }
                else if (SegmentsTouch(a1, a2, b1, b2))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Positive when q lies left of the direction from o to p, zero when collinear.
    /// </summary>
    private static double Cross(PolygonVertexCm o, PolygonVertexCm p, PolygonVertexCm q) =>
        (p.XCm - o.XCm) * (q.YCm - o.YCm) - (p.YCm - o.YCm) * (q.XCm - o.XCm);

    private static double Dot(PolygonVertexCm o, PolygonVertexCm p, PolygonVertexCm q) =>
        (p.XCm - o.XCm) * (q.XCm - o.XCm) + (p.YCm - o.YCm) * (q.YCm - o.YCm);

    /// <summary>
    /// A bounding-box test only, which suffices because callers first require collinearity.
    /// </summary>
    private static bool OnSegment(PolygonVertexCm a, PolygonVertexCm b, PolygonVertexCm p) =>
        Math.Min(a.XCm, b.XCm) <= p.XCm && p.XCm <= Math.Max(a.XCm, b.XCm) &&
        Math.Min(a.YCm, b.YCm) <= p.YCm && p.YCm <= Math.Max(a.YCm, b.YCm);

    private static bool SegmentsTouch(PolygonVertexCm a, PolygonVertexCm b, PolygonVertexCm c, PolygonVertexCm d)
    {
        var d1 = Cross(c, d, a);
        var d2 = Cross(c, d, b);
        var d3 = Cross(a, b, c);
        var d4 = Cross(a, b, d);
        // Proper crossing: each segment's ends lie strictly on opposite sides of the other.
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
        {
            return true;
        }

        // Otherwise an endpoint lying on the other segment, including collinear overlap, also
        // counts as touching.
        return (d1 == 0 && OnSegment(c, d, a)) ||
               (d2 == 0 && OnSegment(c, d, b)) ||
               (d3 == 0 && OnSegment(a, b, c)) ||
               (d4 == 0 && OnSegment(a, b, d));
    }

    /// <summary>
    /// Every list is copied, so the clone shares no list with this footprint.
    /// </summary>
    public PolygonRoomFootprint Clone() => new()
                                          {
                                              Vertices = new List<PolygonVertexCm>(Vertices),
                                              WallReflectivityPercent = new List<double>(WallReflectivityPercent),
                                              WallMaterial = new List<AbsorbentMaterial>(WallMaterial),
                                              WallThicknessCm = new List<double>(WallThicknessCm),
                                          };
}
