/*
 * Declares value records that carry room geometry and wall surfaces into image-source
 * calculations: EdgeSurface bundles one wall's reflectivity, material and thickness, and the other
 * records group these with polygon vertices or per-image distance, amplitude and directivity
 * terms.
 */
using System.Numerics;
using System.Text.Json;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

public partial class AcousticsEngine
{
    /// <summary>
    /// Both geometry slots are nullable, and RectFromPolygon defaults to null when omitted.
    /// </summary>
    internal readonly record struct RoomImageGeometryEither(
        List<RoomImageGeometry>? Rect,
        PolygonRoomGeometry? Poly,
        RectangleFromPolygonInfo? RectFromPolygon = null);

    internal readonly record struct RectangleFromPolygonInfo(
        double OriginXCm,
        double OriginYCm,
        EdgeSurface Left,
        EdgeSurface Right,
        EdgeSurface Front,
        EdgeSurface Back);

    internal readonly record struct EdgeSurface(double ReflectivityPercent, AbsorbentMaterial Material, double ThicknessCm)
    {
        /// <summary>
        /// Passes the stored percent, material and thickness, plus the caller's flag, to
        /// WallReflectivityAtFrequency, so one surface can be evaluated at any frequency.
        /// </summary>
        public double At(double f, bool useFrequencyDependentAbsorption) =>
            WallReflectivityAtFrequency(f, ReflectivityPercent, Material, ThicknessCm, useFrequencyDependentAbsorption);

        /// <summary>
        /// Converts percent to a fraction and clamps it to 0 to 1, so 45 gives 0.45 and 120 gives
        /// 1.0.
        /// </summary>
        public double FlatFraction => Math.Clamp(ReflectivityPercent / 100.0, 0.0, 1.0);
    }

    private readonly record struct PolygonEdgeModel(
        List<PolygonVertexCm> Vertices,
        double[] EdgeReflectivity01,
        int[] EdgeClass,
        EdgeSurface[] TreatedClasses);

    private readonly record struct PolygonRoomImage(
        double DistanceM,
        double WallAmplitude,
        int NZ0,
        int NZL,
        int SideOrder = 0,
        double DirectivitySinTheta = 0.0,
        double DirectivityBoxShape = 1.0,
        double DirectivityAngleSteps = 0.0,
        double DirectivityVerticalShare = 0.0,
        ulong TreatedHits = 0u);
}
