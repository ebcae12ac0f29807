/*
 * Computes room gain for a room whose floor plan is a polygon, using image sources.
 * NormalizePolygonForCalculation fixes the winding, merges redundant vertices and groups treated
 * edge materials into classes. BuildPolygonRoomGeometry then expands 2D wall images breadth-first
 * into one list with parent links, independent of the listener. EvaluatePolygonImagesAtListener
 * rebuilds each bounce chain from those links, keeps only chains the listener can reach, and
 * crosses them with the floor/ceiling images. PolygonRoomGainDb sums the survivors per frequency
 * into a complex pressure and a dB value, and treated-surface hit counts travel along each chain
 * packed into one ulong.
 */
namespace SpeakerBoxDesigner.Services;

using SpeakerBoxDesigner.Models;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

public partial class AcousticsEngine
{
    // drops a vertex where both adjacent edges are collinear and carry the same value;
    // the input is kept if fewer than 3 vertices would remain
    private static (List<PolygonVertexCm> Vertices, T[] EdgeValue) MergeCollinearSameValueEdges<T>(List<PolygonVertexCm> vertices, T[] edgeValue)
    {
        // With three or fewer vertices nothing is tried, since no vertex can be dropped without
        // falling below a triangle.
        int n = vertices.Count;
        if (n <= 3) return (vertices, edgeValue);

        // Threshold on the cross product of (v1-v0) and (v2-v0) in cm², which is twice the area of
        // the triangle the three vertices span.
        const double collinearZCm = 1e-6;
        // vertex i is dropped if (a) edges i-1 and i have equal values and
        // (b) vertices[i-1], [i], [i+1] are collinear (cross product ~ 0)
        var nv = new List<PolygonVertexCm>(n);
        var ne = new List<T>(n);
        for (int i = 0; i < n; i++)
        {
            var v0 = vertices[(i - 1 + n) % n];
            var v1 = vertices[i];
            var v2 = vertices[(i + 1) % n];
            T a = edgeValue[(i - 1 + n) % n];
            T b = edgeValue[i];
            bool merge = Math.Abs((v1.XCm - v0.XCm) * (v2.YCm - v0.YCm) - (v1.YCm - v0.YCm) * (v2.XCm - v0.XCm)) < collinearZCm
                         && System.Collections.Generic.EqualityComparer<T>.Default.Equals(a, b);
            // A merged vertex drops both itself and edge i's value; edge i-1, whose value is
            // equal, now runs straight from v0 to v2. Example: a square
            // (0,0),(100,0),(100,100),(0,100) with (50,0) inserted between the first two and equal
            // surfaces on both bottom halves: the cross product at (50,0) is 0, so that vertex and
            // its edge are dropped.
            if (merge) continue;
            nv.Add(v1);
            ne.Add(b);
        }

        // If merging would leave a degenerate shape, such as all points collinear, the original
        // lists come back untouched, so an input of more than three vertices never yields fewer
        // than three.
        if (nv.Count < 3) return (vertices, edgeValue);
        return (nv, ne.ToArray());
    }

    private static PolygonEdgeModel NormalizePolygonForCalculation(PolygonRoomFootprint polygon, bool useMaterials)
    {
        var src = polygon.Vertices;
        int n = src.Count;

        // Surfaces are resolved per original edge first; edge i runs from vertex i to vertex i+1.
        var rawSurfaces = new EdgeSurface[n];
        for (int i = 0; i < n; i++)
        {
            var (p, m, t) = polygon.EdgeSurface(i);
            rawSurfaces[i] = SurfaceForCalculation(p, m, t, useMaterials);
        }

        List<PolygonVertexCm> mergedVerts;
        EdgeSurface[] mergedSurfaces;
        // The shoelace sign gives the winding; a negative area is reversed so every later step
        // sees non-negative (counter-clockwise in y-up axes) order.
        var signedArea = SignedPolygonAreaM2(src);
        if (signedArea >= 0.0) 
        {
            (mergedVerts, mergedSurfaces) = MergeCollinearSameValueEdges(src, rawSurfaces);
        }
        else
        {
            var reversedVerts = new List<PolygonVertexCm>(src);
            reversedVerts.Reverse();
            var reversedSurfaces = new EdgeSurface[n];
            // After reversal, edge j runs from original vertex n-1-j to n-2-j, which is original
            // edge n-2-j, wrapping to n-1 for j = n-1. Example with n = 4: reversed edges 0..3
            // take original surfaces 2, 1, 0, 3.
            for (int i = 0; i < n; i++) reversedSurfaces[i] = rawSurfaces[((n - 2 - i) % n + n) % n];
            (mergedVerts, mergedSurfaces) = MergeCollinearSameValueEdges(reversedVerts, reversedSurfaces);
        }

        // Per merged edge, percent holds the flat fraction handed to the model and cls the
        // treated-class index, or -1 for an untreated edge.
        int m2 = mergedSurfaces.Length;
        var percent = new double[m2];
        var cls = new int[m2];
        var treated = new List<EdgeSurface>();
        for (int i = 0; i < m2; i++)
        {
            percent[i] = mergedSurfaces[i].FlatFraction;
            cls[i] = -1;
            if (mergedSurfaces[i].Material == AbsorbentMaterial.None) continue;
            // Classes are found by EdgeSurface equality, so edges with the same fraction, material
            // and thickness share one class.
            int existing = treated.IndexOf(mergedSurfaces[i]);
            // Once MaxTreatedSurfaceClasses classes exist, a further distinct treated surface gets
            // no class and keeps cls -1, so it contributes only its flat fraction like an
            // untreated edge.
            if (existing < 0 && treated.Count < MaxTreatedSurfaceClasses)
            {
                treated.Add(mergedSurfaces[i]);
                existing = treated.Count - 1;
            }
            cls[i] = existing;
        }
        return new PolygonEdgeModel(mergedVerts, percent, cls, treated.ToArray());
    }

    // without materials (or with no material set) the edge keeps only its flat fraction
    private static EdgeSurface SurfaceForCalculation(double percent, AbsorbentMaterial material, double thicknessCm, bool useMaterials)
    {
        if (useMaterials && material != AbsorbentMaterial.None) return new EdgeSurface(percent, material, thicknessCm);
        return new EdgeSurface(percent, AbsorbentMaterial.None, 0.0);
    }

    // treated surface classes of the calculation model: null if frequency-dependent absorption is off or nothing is treated
    private static EdgeSurface[]? PolygonTreatedClasses(PolygonRoomFootprint? polygon, RoomAdvancedPlacementConfig advanced)
    {
        if (polygon == null || polygon.Vertices.Count < 3 || !advanced.UseFrequencyDependentAbsorption) return null;
        // Materials are always on here; class order follows the first appearance of each surface
        // along the merged edges, the same order the candidates' class indices were assigned in
        // when the geometry was built with materials.
        var model = NormalizePolygonForCalculation(polygon, useMaterials: true);
        return model.TreatedClasses is { Length: > 0 } ? model.TreatedClasses : null;
    }

    // power tables per treated class for a frequency (reflectivity relative to the flat fraction, raised to the hit count)
    private static double[][]? TreatedSurfaceTables(EdgeSurface[]? classes, double f)
    {
        if (classes is not { Length: > 0 }) return null;
        // Sixty-four entries cover every 6-bit hit count from 0 to 63 that TreatedFactor can read.
        int size = 64;
        var tables = new double[classes.Length][];
        for (int index = 0; index < classes.Length; index++)
        {
            double flat = classes[index].FlatFraction;
            // The flat fraction is already part of the wall amplitude, so only the ratio is
            // applied per hit. Example: flat 0.9 and At(f) 0.45 give 0.5, so two hits on that
            // class scale the amplitude by 0.25. A zero flat fraction gives 1, and a ratio above 1
            // is capped at 1.
            double reflectivity = flat > 0.0 ? Math.Min(classes[index].At(f, useFrequencyDependentAbsorption: true) / flat, 1.0) : 1.0;
            tables[index] = BuildPowTable(reflectivity, size);
        }
        return tables;
    }

    private static double TreatedFactor(double[][]? tables, ulong hits)
    {
        // No tables or no treated hits means no extra attenuation.
        if (tables == null || hits == 0) return 1.0;
        double product = 1.0;
        for (int index = 0; index < tables.Length; index++)
        {
            // The class index selects a 6-bit field. Example: hits = 66 (binary 1000010) gives
            // count 2 for class 0 and count 1 for class 1, so the product is tables[0][2] *
            // tables[1][1].
            int count = (int)((hits >> (index * 6)) & 63UL);
            if (count > 0) product *= tables[index][count];
        }
        return product;
    }

    private static double SignedPolygonAreaM2(List<PolygonVertexCm> vertices)
    {
        int count = vertices.Count;
        double sum = 0.0;
        for (int i = 0; i < count; i++)
        {
            var current = vertices[i];
            var next = vertices[(i + 1) % count];
            sum += current.XCm * next.YCm - next.XCm * current.YCm;
        }

        // Half the shoelace sum is the area in cm²; dividing by 10000 converts it to m². The sign
        // is positive for counter-clockwise order in y-up axes.
        return sum / 2.0 / 10000.0;
    }

    private static (double x, double y) MirrorPointAcrossLine((double x, double y) p, (double x, double y) a, (double x, double y) b)
    {
        double dx = b.x - a.x;
        double dy = b.y - a.y;
        double len2 = dx * dx + dy * dy;
        // A zero-length wall defines no line, so the point is returned unmirrored.
        if (len2 < PolygonGeometryEpsilon) return p;
        // t projects p onto the line through a and b; the foot is the nearest point on that line
        // and the image sits the same distance past it. Example: p (1,2), a (0,0), b (1,0) give
        // foot (1,0) and image (1,-2).
        double t = ((p.x - a.x) * dx + (p.y - a.y) * dy) / len2;
        double footX = a.x + t * dx;
        double footY = a.y + t * dy;
        return (2.0 * footX - p.x, 2.0 * footY - p.y);
    }

    // breadth-first expansion of image sources over the polygon edges (beam tracing), limited by order and node budget
    private static List<Polygon2DImageGeometry> BuildPolygon2DCandidates(List<PolygonVertexCm> polygon, double sourceXM, double sourceYM, double[] edgeReflectivity, int maxOrder, int maxNodes, out int maxDepth, CancellationToken cancellationToken = default, int[]? edgeClass = null)
    {
        // seeds is the output list. Index 0 is the source itself (edge -1, parent -1, amplitude 1,
        // no hits), and every later entry stores its parent's index, so a chain is rebuilt by
        // walking ParentIndex back to 0.
        int count = polygon.Count;
        var seeds = new List<Polygon2DImageGeometry>
        {
            new Polygon2DImageGeometry(sourceXM, sourceYM, -1, -1, 1.0, 0UL)
        };
        var frontier = new List<PolygonBeamNode>
        {
            new PolygonBeamNode(
                ParentIndex: -1,
                Edge: -1,
                Depth: 0,
                PosXM: sourceXM,
                PosYM: sourceYM,
                WallAmplitude: 1.0,
                Dead: false,
                ApexXM: 0.0,
                ApexYM: 0.0,
                EntryXM: 0.0,
                EntryYM: 0.0,
                TreatedHits: 0UL)
        };
        maxDepth = 0;

        // each frontier node expands to candidates reflecting every edge except its parent edge (never undo the last bounce)
        PolygonBeamNode[] ExpandFrontier(PolygonBeamNode node)
        {
            var list = new List<PolygonBeamNode>();
            for (int e = 0; e < count; e++)
            {
                // Skipping the parent edge avoids mirroring straight back onto the grandparent
                // image, so each node has count-1 children, or count for the root, whose Edge is
                // -1.
                if (e == node.Edge) continue;
                var a = Polygon2DVertex(polygon, e);
                var b = Polygon2DVertex(polygon, (e + 1) % count);
                double mirX;
                double mirY;
                bool dead;
                double apexX;
                double apexY;
                double entryX;
                double entryY;
                // First-order images need no beam test; their wedge fields stay zero.
                if (node.Depth == 0)
                {
                    (mirX, mirY) = MirrorPointAcrossLine((node.PosXM, node.PosYM), a, b);
                    dead = false;
                    apexX = 0.0;
                    apexY = 0.0;
                    entryX = 0.0;
                    entryY = 0.0;
                }
                else
                {
                    double parX = node.PosXM;
                    double parY = node.PosYM;
                    double apx = node.ApexXM;
                    double apy = node.ApexYM;
                    double a0x = node.EntryXM;
                    double a0y = node.EntryYM;
                    double a1x = parX;
                    double a1y = parY;
                    // Deeper nodes clip the parent's entry-to-image segment against the wedge from
                    // the parent's apex through those same points; an empty result marks the child
                    // dead. Dead children keep position (0,0) and are stored and expanded like the
                    // others.
                    dead = !ClipSegmentToWedge(apx, apy, a0x, a0y, a1x, a1y, ref a0x, ref a0y, ref a1x, ref a1y);
                    if (!dead)
                    {
                        // mirror the parent image across the candidate wall
                        (mirX, mirY) = MirrorPointAcrossLine((parX, parY), a, b);
                    }
                    else
                    {
                        mirX = 0.0;
                        mirY = 0.0;
                    }

                    apexX = apx;
                    apexY = apy;
                    entryX = a0x;
                    entryY = a0y;
                }
                // The amplitude is the product of the reflectivities of every edge along the
                // chain.
                double wall = Polygon2DWallAmplitude(node.WallAmplitude, edgeReflectivity[e]);
                var treatedHits = node.TreatedHits;
                // Only edges with a treated class (cls >= 0) add to the packed hit counts.
                if (edgeClass != null && (edgeClass[e] is var cls) && cls >= 0) PackedHitAdd(ref treatedHits, cls);
                list.Add(new PolygonBeamNode(
                    ParentIndex: node.SelfIndex,
                    Edge: e,
                    Depth: node.Depth + 1,
                    PosXM: mirX,
                    PosYM: mirY,
                    WallAmplitude: wall,
                    Dead: dead,
                    ApexXM: apexX,
                    ApexYM: apexY,
                    EntryXM: entryX,
                    EntryYM: entryY,
                    TreatedHits: treatedHits));
            }
            return list.ToArray();
        }

        // Each pass expands one depth level. The loop stops after maxOrder levels, when no nodes
        // remain, or once the node budget is already spent.
        for (int depth = 0; depth < maxOrder && frontier.Count > 0 && seeds.Count < maxNodes; depth++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var nextFrontier = new List<PolygonBeamNode>();
            // Large levels are split into contiguous chunks. Each chunk fills its own slot, and
            // the slots are joined in chunk order, so the result and the later indices match the
            // sequential path. Example: 257 nodes with 16 processors give 64 chunks of size 5;
            // chunk 52 starts at 260, past the end, so it stays empty, which is why its capacity
            // goes through Math.Max.
            if (frontier.Count >= 256)
            {
                int threads = Math.Min(Environment.ProcessorCount * 4, frontier.Count);
                int chunkSize = (frontier.Count + threads - 1) / threads;
                var perChunk = new List<PolygonBeamNode>[threads];
                Parallel.For(0, threads, new ParallelOptions { CancellationToken = cancellationToken }, chunk =>
                {
                    int start = chunk * chunkSize;
                    int end = Math.Min(start + chunkSize, frontier.Count);
                    var local = new List<PolygonBeamNode>(Math.Max(0, (end - start) * count));
                    for (int i = start; i < end; i++) local.AddRange(ExpandFrontier(frontier[i]));
                    perChunk[chunk] = local;
                });
                foreach (var local in perChunk) nextFrontier.AddRange(local);
            }
            else
            {
                foreach (var node in frontier) nextFrontier.AddRange(ExpandFrontier(node));
            }

            // cap node budget
            if (seeds.Count + nextFrontier.Count > maxNodes)
            {
                // Truncation keeps the earliest expansions in level order. Example: maxNodes 1000,
                // 900 stored and 400 new give keep = 100 and drop the last 300.
                int keep = Math.Max(maxNodes - seeds.Count, 0);
                nextFrontier.RemoveRange(keep, nextFrontier.Count - keep);
            }

            // store all expanded nodes (dead ones included) and assign indices before next expansion
            int startBase = seeds.Count;
            // SelfIndex must equal the node's index in seeds, because its children copy it as
            // their ParentIndex.
            for (int i = 0; i < nextFrontier.Count; i++)
            {
                var n = nextFrontier[i];
                n = n with { SelfIndex = startBase + i };
                nextFrontier[i] = n;
                seeds.Add(new Polygon2DImageGeometry(n.PosXM, n.PosYM, n.ParentIndex, n.Edge, n.WallAmplitude, n.TreatedHits));
            }
            // maxDepth records the deepest stored level; the evaluators size their sequence
            // buffers from it.
            if (nextFrontier.Count > 0) maxDepth = depth + 1;
            frontier = nextFrontier;
        }

        return seeds;
    }

    private static int BuildSequenceFromParents(List<Polygon2DImageGeometry> candidates, int index, int[] buffer)
    {
        // writes the edge sequence (first bounce first) into buffer without allocating
        int length = 0;
        int cur = index;
        // The walk stops at the root, whose Edge is -1, so the root itself yields length 0. buffer
        // must hold at least the chain depth.
        while (cur >= 0 && candidates[cur].Edge >= 0)
        {
            buffer[length++] = candidates[cur].Edge;
            cur = candidates[cur].ParentIndex;
        }
        // Links are read last bounce first, so the buffer is reversed in place. Example: root,
        // then edge 2, then edge 0 collects [0, 2] and returns [2, 0].
        for (int i = 0, j = length - 1; i < j; i++, j--) (buffer[i], buffer[j]) = (buffer[j], buffer[i]);
        return length;
    }

    // polygon vertex in metres
    private static (double X, double Y) Polygon2DVertex(List<PolygonVertexCm> polygon, int index) =>
        (polygon[index].XCm / 100.0, polygon[index].YCm / 100.0);

    // amplitude after one more wall bounce
    private static double Polygon2DWallAmplitude(double parentAmplitude, double edgeReflectivity) =>
        parentAmplitude * edgeReflectivity;

    // adds one hit to the 6-bit count of a treated class in packed TreatedHits; the count stops at 63
    private static void PackedHitAdd(ref ulong packedHits, int edgeClass)
    {
        // Each class owns TreatedHitBits bits, starting at bit class * TreatedHitBits.
        int shift = edgeClass * TreatedHitBits;
        ulong full = (1UL << TreatedHitBits) - 1;
        // A hit is added only while the field is below its maximum, so a saturated count never
        // carries into the next class.
        if (((packedHits >> shift) & full) < full) packedHits += 1UL << shift;
    }

    // candidate seen from the listener: null if its bounce chain fails validation; with directivity
    // the aim is mirrored across every wall of the chain like the image itself
    private static Polygon2DImageValid? EvaluatePolygonBounceChain(
        List<Polygon2DImageGeometry> candidates,
        int index,
        int[] seq,
        (double X, double Y)[] positions,
        List<PolygonVertexCm> vertices,
        double sourceXM,
        double sourceYM,
        double lxM,
        double lyM,
        double aimXM,
        double aimYM,
        bool useDirectivity)
    {
        // Index 0 gives an empty sequence, so the direct path goes through the same routine; only
        // its listener-to-source segment is checked.
        int length = BuildSequenceFromParents(candidates, index, seq);
        var distance = EvaluatePolygonCandidateAtListener(vertices, sourceXM, sourceYM, lxM, lyM, seq, length, positions, out double posXM, out double posYM);
        if (distance == null) return null;
        double aimX = aimXM, aimY = aimYM;
        // Mirroring across a line through the origin parallel to the wall reflects the aim as a
        // direction rather than a point. Walls are applied first bounce first.
        for (int k = 0; useDirectivity && k < length; k++)
        {
            var a = Polygon2DVertex(vertices, seq[k]);
            var b = Polygon2DVertex(vertices, (seq[k] + 1) % vertices.Count);
            (aimX, aimY) = MirrorPointAcrossLine((aimX, aimY), (0.0, 0.0), (b.X - a.X, b.Y - a.Y));
        }
        var candidate = candidates[index];
        return new Polygon2DImageValid(posXM, posYM, candidate.WallAmplitude, length, aimX, aimY, candidate.TreatedHits);
    }

    // clips segment C0-C1 to the wedge spanned from the apex through A0 and A1; false if nothing remains
    private static bool ClipSegmentToWedge(
        double apexX,
        double apexY,
        double a0X,
        double a0Y,
        double a1X,
        double a1Y,
        ref double c0X,
        ref double c0Y,
        ref double c1X,
        ref double c1Y)
    {
        // The wedge sides as vectors from the apex toward A0 and A1.
        double aX = a0X - apexX;
        double aY = a0Y - apexY;
        double bX = a1X - apexX;
        double bY = a1Y - apexY;
        double cross = aX * bY - aY * bX;
        // A wedge with (near) parallel sides encloses nothing, so the segment is rejected.
        if (Math.Abs(cross) < 1e-14) return false;

        // The cross-product sign says which side of each ray is inside. For a counter-clockwise
        // turn from A to B, points left of ray A and right of ray B are kept; the opposite holds
        // for a clockwise turn.
        double keepSign = cross > 0.0 ? 1.0 : -1.0;

        // tolerance scales with the magnitude of the wedge coordinates
        double scale = Math.Max(
            Math.Max(Math.Abs(aX), Math.Abs(aY)),
            Math.Max(Math.Max(Math.Abs(bX), Math.Abs(bY)), 1.0));
        // The tolerance is absolute, in metres, scaled by the largest wedge vector component or by
        // 1, whichever is larger.
        double tol = BeamGrazingMargin * scale;

        if (!ClipSegmentToHalfPlane(
            apexX,
            apexY,
            aX,
            aY,
            keepSign,
            tol,
            ref c0X,
            ref c0Y,
            ref c1X,
            ref c1Y)) return false;

        if (!ClipSegmentToHalfPlane(
            apexX,
            apexY,
            bX,
            bY,
            -keepSign,
            tol,
            ref c0X,
            ref c0Y,
            ref c1X,
            ref c1Y)) return false;

        // pad the clipped segment slightly so grazing hits are not lost later
        double segDX = c1X - c0X;
        double segDY = c1Y - c0Y;
        double segLen = Math.Sqrt(segDX * segDX + segDY * segDY);
        // A segment clipped to (nearly) a point carries no beam; this check also guards the
        // division below.
        if (segLen < 1e-12) return false;

        // padD is a fraction of the segment chosen so that each end moves outward by
        // BeamGrazingMargin * scale in length.
        double padD = BeamGrazingMargin * scale / segLen;
        double padX = segDX * padD;
        double padY = segDY * padD;
        c0X -= padX;
        c0Y -= padY;
        c1X += padX;
        c1Y += padY;
        return true;
    }

    private static bool ClipSegmentToHalfPlane(
        double apexX,
        double apexY,
        double dX,
        double dY,
        double keepSign,
        double tolerance,
        ref double c0X,
        ref double c0Y,
        ref double c1X,
        ref double c1Y)
    {
        // f is the cross product of the ray direction with the offset from the apex: its sign
        // tells which side of the ray's line a point lies on, and it is zero on the line.
        double f0 = dX * (c0Y - apexY) - dY * (c0X - apexX);
        double f1 = dX * (c1Y - apexY) - dY * (c1X - apexX);
        bool ok0 = f0 * keepSign >= -tolerance;
        bool ok1 = f1 * keepSign >= -tolerance;

        // If both ends are inside, the segment is kept; if both are outside, it is removed.
        if (ok0 && ok1) return true;
        if (!ok0 && !ok1) return false;

        // Linear interpolation of f finds where the line is crossed; for example f0 = 2 and f1 =
        // -2 give t = 0.5. The clamp covers an end accepted only through the tolerance, whose f
        // can share the sign of the other end and push t outside 0..1.
        double t = f0 / (f0 - f1);
        t = Math.Clamp(t, 0.0, 1.0);
        double ix = c0X + t * (c1X - c0X);
        double iy = c0Y + t * (c1Y - c0Y);
        // The end that lies outside is replaced with the crossing point.
        if (ok0)
        {
            c1X = ix;
            c1Y = iy;
        }
        else
        {
            c0X = ix;
            c0Y = iy;
        }
        return true;
    }

    // line intersection: hit on segment p1-p2 and param t (0=p1, 1=p2)
    private static ((double X, double Y), double T)? IntersectSegmentWithLine(
        (double X, double Y) p1,
        (double X, double Y) p2,
        (double X, double Y) a,
        (double X, double Y) b)
    {
        double d1X = p2.X - p1.X;
        double d1Y = p2.Y - p1.Y;
        double d2X = b.X - a.X;
        double d2Y = b.Y - a.Y;
        double denom = d1X * d2Y - d1Y * d2X;
        // Parallel or degenerate lines have no single crossing.
        if (Math.Abs(denom) < PolygonGeometryEpsilon) return null;
        // t is measured along p1-p2 on its infinite line and is not limited to 0..1; callers check
        // the range.
        double t = ((a.X - p1.X) * d2Y - (a.Y - p1.Y) * d2X) / denom;
        var hit = (p1.X + t * d1X, p1.Y + t * d1Y);
        return (hit, t);
    }

    private static double? ParamOnSegment((double X, double Y) pt, (double X, double Y) a, (double X, double Y) b)
    {
        double sdX = b.X - a.X;
        double sdY = b.Y - a.Y;
        double len2 = sdX * sdX + sdY * sdY;
        if (len2 < PolygonGeometryEpsilon) return null;
        double t = ((pt.X - a.X) * sdX + (pt.Y - a.Y) * sdY) / len2;
        // lineDist is the perpendicular distance from pt to the wall's line. The point is accepted
        // only within a tolerance proportional to the wall length, and t is returned unclamped.
        double lineDist = Math.Abs((pt.X - a.X) * sdY - (pt.Y - a.Y) * sdX) / Math.Sqrt(len2);
        if (lineDist > 1e-6 * Math.Sqrt(len2) + PolygonGeometryEpsilon) return null;
        return t;
    }

    private static bool SegmentsProperlyCross((double X, double Y) p1, (double X, double Y) p2, (double X, double Y) q1, (double X, double Y) q2)
    {
        double d1 = Cross(q1, q2, p1);
        double d2 = Cross(q1, q2, p2);
        double d3 = Cross(p1, p2, q1);
        double d4 = Cross(p1, p2, q2);

        const double eps = 1e-9;
        // Each segment's ends must lie strictly on opposite sides of the other segment's line.
        // Touching at an end, crossing at a vertex or running collinear within eps does not count,
        // so paths through corners or along a wall are not blocked here.
        return (d1 > eps && d2 < -eps || d1 < -eps && d2 > eps)
               && (d3 > eps && d4 < -eps || d3 < -eps && d4 > eps);
    }

    // polygon candidate sound path length [m]; null = fails geometric validation:
    // each intersection on edge segment (side order) and path intersects no polygon edge
    private static double? EvaluatePolygonCandidateAtListener(
        List<PolygonVertexCm> polygon,
        double sourceXM,
        double sourceYM,
        double listenerXM,
        double listenerYM,
        int[] sequence,
        int sequenceLength,
        (double X, double Y)[] positions,
        out double finalPosXM,
        out double finalPosYM)
    {
        int n = polygon.Count;

        // positions[0] = source; positions[k] = source mirrored across edges sequence[0..k-1]
        positions[0] = (sourceXM, sourceYM);
        // The forward pass mirrors step by step to get every intermediate image; positions needs
        // sequenceLength + 1 slots.
        for (int k = 0; k < sequenceLength; k++)
        {
            int e = sequence[k];
            positions[k + 1] = MirrorPointAcrossLine(
                positions[k],
                Polygon2DVertex(polygon, e),
                Polygon2DVertex(polygon, (e + 1) % n));
        }

        // The last image is the one heard at the listener; its straight-line distance equals the
        // unfolded path length.
        finalPosXM = positions[sequenceLength].X;
        finalPosYM = positions[sequenceLength].Y;

        // backward hit chain listener - bounces - source
        var curParam = (listenerXM, listenerYM);
        // The backward pass aims from the listener at image k and finds where that ray meets wall
        // sequence[k-1]. It then continues from the hit point toward image k-1 and ends at the
        // source.
        for (int k = sequenceLength; k >= 1; k--)
        {
            int e = sequence[k - 1];
            var ea = Polygon2DVertex(polygon, e);
            var eb = Polygon2DVertex(polygon, (e + 1) % n);
            var hitPos = positions[k];

            // hit must lie between the current point and the image, and on the wall segment itself
            var wallHit = IntersectSegmentWithLine(curParam, hitPos, ea, eb);
            if (wallHit == null) return null;
            var (hitPt, hitT) = wallHit.Value;
            // hitT below the margin means the hit is at or behind the current point; above 1 means
            // beyond the image, so the wall was not between them. Example: listener (1,1) and
            // image (3,-1) of source (3,1) in wall y = 0 give t = 0.5, a hit at (2,0) and a path
            // length of 2.83 m.
            if (hitT is < BeamGrazingMargin or > 1.0 + 1e-6) return null;

            var edgeParam = ParamOnSegment(hitPt, ea, eb);
            // The hit must fall on the wall segment, with the grazing margin allowed past each
            // end.
            if (edgeParam is null or < -BeamGrazingMargin or > 1.0 + BeamGrazingMargin) return null;

            // blocking: path segment must not properly cross any other polygon edge
            for (int f = 0; f < n; f++)
            {
                // The reflecting wall itself is excluded, since the segment ends on it.
                if (f == e) continue;
                if (SegmentsProperlyCross(
                    curParam,
                    hitPt,
                    Polygon2DVertex(polygon, f),
                    Polygon2DVertex(polygon, (f + 1) % n))) return null;
            }
            curParam = hitPt;
        }

        // final segment to the source must not cross any edge either
        for (int f = 0; f < n; f++)
        {
            if (SegmentsProperlyCross(
                curParam,
                (sourceXM, sourceYM),
                Polygon2DVertex(polygon, f),
                Polygon2DVertex(polygon, (f + 1) % n))) return null;
        }

        double dX = listenerXM - finalPosXM;
        double dY = listenerYM - finalPosYM;
        return Math.Sqrt(dX * dX + dY * dY);
    }

    // listener-independent polygon image geometry: 2D image candidates plus Z-axis images
    private static PolygonRoomGeometry? BuildPolygonRoomGeometry(
        PolygonRoomFootprint polygon,
        double roomHeightCm,
        double sourceXCm,
        double sourceYCm,
        double sourceZCm,
        double baseReflFloor,
        double baseReflCeiling,
        int maxOrder,
        bool useMaterials,
        CancellationToken cancellationToken = default)
    {
        // Null signals that there is no usable polygon geometry.
        if (polygon == null ||
            polygon.Vertices.Count < 3 ||
            roomHeightCm <= 0.0) return null;

        // zero-area polygon: no enclosed volume
        if (Math.Abs(SignedPolygonAreaM2(polygon.Vertices)) < 1e-6) return null;

        // The merged vertex list and edge classes fixed here define the edge indices stored in
        // every candidate.
        var model = NormalizePolygonForCalculation(polygon, useMaterials);
        // Heights and positions convert from cm to m; the Z images use the same maxOrder as the 2D
        // expansion.
        var rows = AxisImages(roomHeightCm / 100.0, sourceZCm / 100.0, maxOrder);
        var candidates = BuildPolygon2DCandidates(
            model.Vertices,
            sourceXCm / 100.0,
            sourceYCm / 100.0,
            model.EdgeReflectivity01,
            maxOrder,
            PolygonMaxBeamNodes,
            out int maxDepth,
            cancellationToken,
            model.EdgeClass);

        return new PolygonRoomGeometry(candidates, rows, maxDepth);
    }

    // validates the 2D candidates at the listener and combines them with the Z-axis images; optional directivity angles per image
    private static List<PolygonRoomImage> EvaluatePolygonImagesAtListener(
        PolygonRoomGeometry geometry,
        PolygonRoomFootprint polygon,
        double listenerXCm,
        double listenerYCm,
        double listenerZCm,
        double advancedFloorPercent,
        double advancedCeilingPercent,
        bool useMaterials,
        double aimXM = 0.0,
        double aimYM = 0.0,
        double aimZM = 0.0,
        bool useDirectivity = false)
    {
        // Vertices are rebuilt rather than stored in the geometry. useMaterials must match the
        // value used to build it, because merging depends on edge surfaces and the candidates'
        // edge indices refer to this list.
        var vertices = NormalizePolygonForCalculation(polygon, useMaterials).Vertices;
        double lxM = listenerXCm / 100.0;
        double lyM = listenerYCm / 100.0;
        double lzM = listenerZCm / 100.0;
        // Candidate 0 is the source, so its position is the source position.
        double sourceXM = geometry.Candidates2D[0].PosXM;
        double sourceYM = geometry.Candidates2D[0].PosYM;

        var candidates = geometry.Candidates2D;
        int count = candidates.Count;
        // Buffers are sized by the deepest stored level; the minimum of 1 keeps them valid when
        // only the source exists.
        int maxSeq = Math.Max(geometry.MaxDepth, 1);

        // validation in parallel: candidates are independent, each worker keeps its own sequence and position buffers
        var valid = new List<Polygon2DImageValid>(count);
        // Above 256 candidates, each result goes into its own slot per candidate, so valid keeps
        // candidate order whatever the worker schedule.
        if (count >= 256)
        {
            var perCandidate = new Polygon2DImageValid?[count];
            Parallel.For<(int[] Seq, (double X, double Y)[] Positions)>(
                0,
                count,
                () => (new int[maxSeq], new (double X, double Y)[maxSeq + 1]),
                (index, _, local) =>
                {
                    perCandidate[index] = EvaluatePolygonBounceChain(
                        candidates,
                        index,
                        local.Seq,
                        local.Positions,
                        vertices,
                        sourceXM,
                        sourceYM,
                        lxM,
                        lyM,
                        aimXM,
                        aimYM,
                        useDirectivity);
                    return local;
                },
                _ => { });

            foreach (var result in perCandidate)
            {
                if (result == null) continue;
                valid.Add(result.Value);
            }
        }
        else
        {
            var seq = new int[maxSeq];
            var positions = new (double X, double Y)[maxSeq + 1];
            for (int index = 0; index < count; index++)
            {
                var result = EvaluatePolygonBounceChain(
                    candidates,
                    index,
                    seq,
                    positions,
                    vertices,
                    sourceXM,
                    sourceYM,
                    lxM,
                    lyM,
                    aimXM,
                    aimYM,
                    useDirectivity);
                if (result == null) continue;
                valid.Add(result.Value);
            }
        }

        // These clamped percentages only drive the culling below; the gain recomputes
        // frequency-dependent floor and ceiling values from the bounce counts.
        double floorRefl = Math.Clamp(advancedFloorPercent / 100.0, 0.0, 1.0);
        double ceilingRefl = Math.Clamp(advancedCeilingPercent / 100.0, 0.0, 1.0);

        var floorPow = BuildPowTable(floorRefl, RoomImagePowTableSize);
        var ceilingPow = BuildPowTable(ceilingRefl, RoomImagePowTableSize);

        var result2 = new List<PolygonRoomImage>();
        foreach (var v in valid)
        {
            double dX = v.PosXM - lxM;
            double dY = v.PosYM - lyM;
            // Each valid 2D image is paired with every Z row, so the output grows as the valid
            // count times the row count.
            foreach (var zRow in geometry.ZImages)
            {
                // skip images whose reflection product is below the cutoff (-100 dB)
                if (v.WallAmplitude * floorPow[zRow.Ord0] * ceilingPow[zRow.OrdL] < 1e-5) continue;
                double dZ = zRow.ZMirrorM - lzM;
                double distance = Math.Sqrt(dX * dX + dY * dY + dZ * dZ);
                (double sinTheta, double boxShape, double emissionX, double emissionY) directivity = (0.0, 1.0, 0.0, 0.0);
                if (useDirectivity && distance > PolygonGeometryEpsilon)
                {
                    // unit vector image -> listener; the aim's Z component flips with an odd number of floor/ceiling bounces
                    bool even = (zRow.Ord0 + zRow.OrdL) % 2 == 0;
                    double aimZ = even ? aimZM : -aimZM;
                    // u points from the image toward the listener, the direction in which sound
                    // leaves the mirrored source.
                    double ux = -dX / distance;
                    double uy = -dY / distance;
                    double uz = -dZ / distance;
                    double cosTheta = Math.Clamp(ux * v.AimXM + uy * v.AimYM + uz * aimZ, -1.0, 1.0);
                    // Rear-hemisphere directions (cos below 0) are flagged with sinTheta -1
                    // instead of a sine.
                    double sinTheta = cosTheta < 0.0 ? -1.0 : Math.Sqrt(Math.Max(1.0 - cosTheta * cosTheta, 0.0));
                    double boxShape = DirectivityProfile.BoxShape(cosTheta);
                    var (emissionX, emissionY) = EmissionOnMeasuredGrid(cosTheta, uz, aimZ, even ? 1.0 : -1.0);
                    directivity = (sinTheta, boxShape, emissionX, emissionY);
                }

                result2.Add(new PolygonRoomImage(distance, v.WallAmplitude, zRow.Ord0, zRow.OrdL, v.SideOrder, directivity.sinTheta, directivity.boxShape, directivity.emissionX, directivity.emissionY, v.TreatedHits));
            }
        }
        return result2;
    }

    private static double PolygonImageSourceRoomGainDb(
        double f,
        List<PolygonRoomImage> images,
        double directRm,
        double reflFloor,
        double reflCeiling,
        DirectivityProfile? directivity,
        bool applyAirAbsorption,
        double roughnessM = 0.0,
        Complex[]? complexOut = null,
        EdgeSurface[]? treatedClasses = null)
        {
        // No images, a non-positive frequency or a non-positive direct distance returns 0 dB.
        if (images.Count == 0 || f <= 0.0 || directRm <= 0.0) return 0.0;

        var floorPow = BuildPowTable(reflFloor, RoomImagePowTableSize);
        var ceilingPow = BuildPowTable(reflCeiling, RoomImagePowTableSize);
        var treatedTables = TreatedSurfaceTables(treatedClasses, f);
        double reRm = 0.0;
        double imRm = 0.0;
        // Wavenumber for the phase term exp(-j k d) of each image.
        double k = 2.0 * Math.PI * f / SpeedOfSound;
        // measured balloon pattern if available, otherwise analytic box directivity
        double kaExp = directivity?.EffectiveKaAt(f, SpeedOfSound) ?? 0.0;
        double boxOmni = directivity?.BoxOmniFractionAt(f, SpeedOfSound) ?? 1.0;
        var measuredPattern = directivity?.MeasuredAt(f);
        double alphaPerMetre = applyAirAbsorption ? AirAbsorptionDbPerMetre(f) : 0.0;
        // surface scattering: energy removed from the specular part is added incoherently
        var specularEnergy = BuildSpecularEnergyTable(roughnessM > 0.0 ? f : 0.0, roughnessM);
        double diffuseRe = 0.0;
        double diffuseIm = 0.0;
        foreach (var image in images)
        {
            // reflectivity from bounce counts via precomputed power tables
            double amp = image.WallAmplitude * floorPow[image.NZ0] * ceilingPow[image.NZL];
            // treated surface classes (per-material absorption)
            if (treatedTables != null) amp *= TreatedFactor(treatedTables, image.TreatedHits);
            // measured pressure directivity (balloon sample) or analytic baffle approximation
            if (measuredPattern != null)
            {
                amp *= measuredPattern.Gain(image.DirectivityAngleSteps, image.DirectivityVerticalShare);
            }
            else if (directivity != null)
            {
                amp *= RoomDirectivityLinear(kaExp, boxOmni, image.DirectivitySinTheta, image.DirectivityBoxShape);
            }

            // The dB-per-metre loss is converted to an amplitude factor over the image's path.
            // Example: 0.01 dB/m over 10 m is 0.1 dB, a factor of about 0.989.
            if (alphaPerMetre > 0.0) amp *= Math.Pow(10.0, -alphaPerMetre * image.DistanceM / 20.0);
            // Spherical spreading: pressure falls as 1/distance.
            double p = amp / image.DistanceM;
            // specular share by total number of bounces (walls, floor, ceiling)
            if (specularEnergy != null)
            {
                // The hit count is clamped to the last table entry, so long chains reuse the final
                // specular share.
                int hits = image.SideOrder + image.NZ0 + image.NZL;
                double stepEnergy = specularEnergy[Math.Min(hits, specularEnergy.Length - 1)];
                // The removed part adds to the squared magnitude only, without phase, so it never
                // cancels.
                diffuseRe += p * p * (1.0 - stepEnergy);
                p *= Math.Sqrt(stepEnergy);
            }
            double angle = k * image.DistanceM;
            // Real and imaginary parts of p * exp(-j k d).
            reRm += p * Math.Cos(angle);
            imRm -= p * Math.Sin(angle);
        }
        // Multiplying by directRm scales each 1/distance term relative to the direct path's
        // distance. Diffuse energy is added in quadrature, and complexOut receives only the
        // coherent part.
        double magnitude = Math.Sqrt(reRm * reRm + imRm * imRm + diffuseRe) * directRm;
        if (complexOut != null) complexOut[0] = new Complex(reRm * directRm, imRm * directRm);
        // The floor of 1e-6 limits the result to no less than -120 dB.
        return 20.0 * Math.Log10(Math.Max(magnitude, 1E-6));
        }

    private static double PolygonRoomGainDb(
        double f,
        List<PolygonRoomImage> images,
        double directRm,
        RoomAdvancedPlacementConfig advanced,
        DirectivityProfile? directivity,
        bool applyAirAbsorption,
        Complex[]? complexOut = null,
        EdgeSurface[]? treatedClasses = null)
        {
        // Floor and ceiling reflectivity are taken per frequency from percentage, material and
        // thickness; the images carry only bounce counts.
        double reflFloor = WallReflectivityAtFrequency(f, advanced.FloorReflectivityPercent, advanced.FloorMaterial, advanced.FloorThicknessCm, advanced.UseFrequencyDependentAbsorption);
        double reflCeiling = WallReflectivityAtFrequency(f, advanced.CeilingReflectivityPercent, advanced.CeilingMaterial, advanced.CeilingThicknessCm, advanced.UseFrequencyDependentAbsorption);
        double roughness = SurfaceRoughnessMetres(advanced.Scattering);
        return PolygonImageSourceRoomGainDb(f, images, directRm, reflFloor, reflCeiling, directivity, applyAirAbsorption, roughness, complexOut, treatedClasses);
        }

    public static double SimpleRoomLongestCm(RoomGainConfig room)
    {
        var (maxX, maxY) = RoomHorizontalExtentsM(room);
        // An explicit SimpleRoomLongestCm overrides the computed value. Otherwise the result is
        // the largest of the horizontal extents (metres, converted to cm) and the room height.
        return room.SimpleRoomLongestCm is { } o ? o : Math.Max(Math.Max(maxY, maxX) * 100.0, room.RoomHeightCm);
    }

    public static double? RoomTransitionHz(RoomGainConfig room)
    {
        double longestM = SimpleRoomLongestCm(room) / 100.0;
        // This is the lowest axial mode, c / (2L); the !(x > 0) test also returns null for NaN.
        // Example: with SpeedOfSound 343 and L = 5 m it is 34.3 Hz.
        return !(longestM > 0.0) ? null : SpeedOfSound / (2.0 * longestM);
    }

    public static double SimpleRoomGainDb(double f, RoomGainConfig room)
    {
        if (!room.SimpleRoomGain || f <= 0.0) return 0.0;
        if (room.SimpleRoomGainDbPerOctave <= 0.0 || room.SimpleRoomGainMaxDb <= 0.0) return 0.0;
        double? transitionF = RoomTransitionHz(room);
        if (transitionF == null || f >= transitionF.Value) return 0.0; // above room cutoff: free field
        // Example: a transition at 40 Hz and f = 10 Hz give 2 octaves; at 3 dB per octave that is
        // 6 dB, capped at SimpleRoomGainMaxDb.
        double octavesBelow = Math.Log2(transitionF.Value / f);
        return Math.Min(room.SimpleRoomGainDbPerOctave * octavesBelow, room.SimpleRoomGainMaxDb);
    }
}
