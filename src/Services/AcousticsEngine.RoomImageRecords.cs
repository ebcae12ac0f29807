/*
 * Declares immutable record structs that the engine uses only as data carriers, and
 * PolygonRoomGeometry bundles the 2D geometry records with the z tuples and MaxDepth.
 */
using System.Numerics;

namespace SpeakerBoxDesigner.Services;

public partial class AcousticsEngine
{
    /// <summary>
    /// Record equality compares these arrays by reference, so two plans with equal contents are
    /// still unequal.
    /// </summary>
    private readonly record struct ImpulseResponsePlan(double SampleRateHz, int FftLength, int[] BinIndex, double[] BinFraction, double DelayOffsetS);

    /// <summary>
    /// Omitted directivity arguments default to zero, except DirectivityBoxShape, which defaults to
    /// 1.
    /// </summary>
    private readonly record struct RoomImage(double DistanceM, int NX0, int NXL, int NY0, int NYL, int NZ0, int NZL, double DirectivitySinTheta = 0, double DirectivityBoxShape = 1, double DirectivityAngleSteps = 0, double DirectivityVerticalShare = 0);

    internal readonly record struct Polygon2DImageGeometry(double PosXM, double PosYM, int ParentIndex, int Edge, double WallAmplitude, ulong TreatedHits = 0UL);

    private readonly record struct Polygon2DImageValid(double PosXM, double PosYM, double WallAmplitude, int SideOrder, double AimXM = 0, double AimYM = 0, ulong TreatedHits = 0UL);

    /// <summary>
    /// Copying this struct copies only the list references, so copies share and mutate the same
    /// lists.
    /// </summary>
    internal readonly record struct PolygonRoomGeometry(
        List<Polygon2DImageGeometry> Candidates2D,
        List<(double ZMirrorM, int Ord0, int OrdL)> ZImages,
        int MaxDepth);
}
