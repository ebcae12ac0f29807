/*
 * Static acoustics and box-building calculations for loudspeaker enclosures. They cover
 * baffle-step responses and corner frequencies for rectangular, circular and spherical baffles,
 * and sizing and evaluation of a parallel R–L step-compensation pad. They also cover sealed,
 * vented, transmission-line and passive-radiator box figures, port lengths, external box
 * dimensions for a target volume, and checks on where openings sit on a baffle. Each
 * corner-frequency finder sweeps its matching response function and interpolates the −3 dB
 * crossing. CheckBafflePlacement first lays out the port row with LayoutPortGroup, then tests
 * every opening against the panels and against each other through FaceplateGapCm. Every method
 * works only from its arguments and the class constants.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// Enclosure math, baffle-step modelling, port sizing and baffle layout checks.
/// </summary>
public partial class AcousticsEngine
{
    /// <summary>
    /// The rise between low and high frequencies that the edge models produce: edgeGain = 1 −
    /// 10^(−6/20) ≈ 0.499, so at low frequency the direct-minus-edge sum is about 0.501, which is
    /// −6 dB.
    /// </summary>
    public const double ClassicBaffleStepRiseDb = 6.0;

    private const double AirSpecificHeatRatio = 1.4; // gamma
    /// <summary>
    /// Used only by StuffingVolumeMultiplier: 1 + 0.625 × (1.4 − 1) gives at most 1.25 at full
    /// stuffing density.
    /// </summary>
    private const double PracticalFractionOfIsothermalHeadroom = 0.625;

    /// <summary>
    /// The collision checks compare against the literal 1.4999, just under this margin, so a gap of
    /// exactly 1.5 cm still counts as clear.
    /// </summary>
    public const double BoxBuildBaffleMarginCm = 1.5;   // gap between fastened face edge and the board's outer edge, and min gap between adjacent cutouts.
    public const double TweeterCutoutBeyondDomeCm = 4.5;
    public const double TypicalTweeterDepthCm = 3.5;
    public const double AssumedMidrangeSizeIn = 4.0;
    public const double ConeCutoutPerEffectiveDiameter = 1.14;
    public const double ConeCutoutPerNominalSize = 0.91;
    public const double ConeFlangeBeyondCutoutCm = 3.2;
    public const double TweeterFlangePerCutout = 1.36;

    public const string LineEndEdge = "edge";
    public const string LineEndSlot = "slot";
    public const string LineEndPanel = "panel";

    private const double AirDensity = 1.204; // kg/m3
    private const double SpeedOfSound = 343.0; // m/s
    /// <summary>
    /// Multiplied by the port radius (or equivalent radius for slots) and subtracted from the
    /// acoustic length; a 5 cm round port loses 1.7 × 0.025 = 0.0425 m.
    /// </summary>
    private const double PortEndCorrectionFactor = 1.7;
    private const double SimplifiedModeSd = 220.0;
    private const double SimplifiedModeRe = 4.0;

    private const double PistonFloorAlwaysWinsX = 6.4;

    public const string FaceplateRound = "round";

    public const string FaceplateSquare = "square";
    public const string FaceplateTruncated = "truncated";
    public const string FaceplateTruncatedSides = "truncated-sides";
    public const double FrameEdgeStrength = 1.0 / 3.0;
    private const int FrameEdgeDirections = 360; // one-degree polar sampling

    public const int MeasuredPointsPerOctave = 48;

    /// <summary>Width, in octaves, of the linear low-frequency crossfade used to splice bundled woofer data over
    /// the simplified single-slope model below its own corner.</summary>
    public const double WooferSpliceBlendOctaves = 1.0 / 3.0;

    private const double AirKinematicViscosity = 1.51e-5; // m2/s at 20 C

    public const int MaxDriversPerBox = 4;

    private const int RoomImageMaxOrderRectangular = 16;
    private const int RoomImagePowTableSize = 46;
    private const double AirAbsorptionMinSweepFMaxHz = 5000.0;
    private const double ScatteringMaxCoefficient = 0.98; // keeps image reflectivity strictly below 1.0

    private const double IrOversampleFactor = 32.0;
    private const int IrZeroPadFactor = 4;
    private const int IrMaxFftLength = 1048576;
    private const int IrAbsorptionBandCount = 96;

    /// <summary>
    /// [ThreadStatic] gives each thread its own copy, which starts at 0 on every thread.
    /// </summary>
    [ThreadStatic]
    internal static int LastIrPlanLength;

    [ThreadStatic]
    internal static int LastDirectFreqCount;

    private const double PolygonGeometryEpsilon = 1e-9;
    private const int PolygonImageMaxOrder = 40;
    private const int PolygonMaxBeamNodes = 750000;
    private const int MaxTreatedSurfaceClasses = 10;
    private const int TreatedHitBits = 6;
    private const double BeamGrazingMargin = 1e-7;
    private const double GaussianKernelSigmaSpan = 4.0;

    public const double PsychoacousticSmoothingSentinel = -1.0;
    public const double ErbSmoothingSentinel = -2.0;
    public const int DefaultSweepPoints = 300;
    public const int HighResolutionSweepPoints = 3000;
    public const double MinimumSmoothingNeighbourWeight = 0.25;
    public const int MaxChartPoints = 800;
    private const double ErbMaxWindowOctaves = 2.0;
    public const int LineTaperSegments = 32; // piecewise-cylinder resolution of the smooth-area-change channel

    /// <summary>The simplified baffle-step corner frequency (Hz) for a rectangular baffle:
    /// <c>c / (2π·sqrt(W·H / π))</c>, using the radius of the circle with the same area.</summary>
    public static double BaffleStepFrequencyHz(double baffleWidthCm, double baffleHeightCm)
    {
        // Negative sizes clamp to 0, which makes the area 0 and returns 0 below.
        double widthM = Math.Max(baffleWidthCm, 0) / 100.0;
        double heightM = Math.Max(baffleHeightCm, 0) / 100.0;
        double areaM2 = widthM * heightM;
        // Example: a 20 × 30 cm baffle has area 0.06 m², equivalent radius sqrt(0.06/π) ≈ 0.138 m,
        // and a corner of 343 / (2π × 0.138) ≈ 395 Hz.
        double radiusM = areaM2 > 0 ? Math.Sqrt(areaM2 / Math.PI) : 0;
        // Written as !(x > 0) so that a NaN radius from NaN input also returns 0.
        if (!(radiusM > 0))
            return 0;

        return SpeedOfSound / (2 * Math.PI * radiusM);
    }

    /// <summary>The advanced baffle-step corner frequency (Hz): the highest frequency, on a logarithmic sweep,
    /// up to which <see cref="AdvancedBaffleStepResponseDb"/> stays at or below −3 dB.</summary>
    public static double AdvancedBaffleStepFrequencyHz(
        double baffleWidthCm, double baffleHeightCm, double chamferCm,
        double driverSdCm2 = 0.0, bool chamferSideEdges = true, bool chamferTopBottomEdges = true)
    {
        // Checked before the sweep so that degenerate sizes skip the 300 response evaluations.
        if (baffleWidthCm <= 0 || baffleHeightCm <= 0)
            return 0;

        var frequencies = new List<double>(DefaultSweepPoints);
        var levels = new List<double>(DefaultSweepPoints);
        for (int i = 0; i < DefaultSweepPoints; i++)
        {
            // Logarithmic sweep from 1 Hz (i = 0) to 200 kHz (i = 299); each step multiplies the
            // frequency by about 1.0417.
            double frequencyHz = 1.0 * Math.Pow(200_000.0, i / (DefaultSweepPoints - 1.0));
            frequencies.Add(frequencyHz);
            levels.Add(AdvancedBaffleStepResponseDb(frequencyHz, baffleWidthCm, baffleHeightCm, chamferCm,
                driverSdCm2, chamferSideEdges, chamferTopBottomEdges));
        }

        double targetDb = -3.0;
        int idx = -1;
        for (int i = 0; i < levels.Count; i++)
        {
            // The scan stops at the first point above −3 dB, or at a NaN level. The result marks
            // the end of the initial run below −3 dB, and later dips below −3 dB are ignored.
            if (!(levels[i] <= targetDb))
                break;
            idx = i;
        }

        // The response is already above −3 dB at 1 Hz, so the sweep's lowest frequency is
        // returned.
        if (idx < 0)
            return frequencies[0];
        // Every swept point is at or below −3 dB, so the top of the sweep, 200 kHz, is returned.
        if (idx >= frequencies.Count - 1)
            return frequencies[frequencies.Count - 1];

        int low = idx;
        int high = idx + 1;
        // The dB level is interpolated linearly against log frequency. For example, −3.4 dB at 100
        // Hz and −2.6 dB at 104.17 Hz give frac = 0.5 and about 102 Hz, their geometric mean.
        double frac = (targetDb - levels[low]) / (levels[high] - levels[low]);
        double logHz = Math.Log10(frequencies[low]) + frac * (Math.Log10(frequencies[high]) - Math.Log10(frequencies[low]));
        return Math.Pow(10.0, logHz);
    }

    /// <summary>Resistor (ohms) and inductor (mH) of a parallel R–L baffle-step compensation network for the
    /// given corner frequency, nominal driver impedance and desired attenuation; (0, 0) for degenerate input.</summary>
    public static (double ResistorOhms, double InductorMh) BaffleStepCorrectionComponents(double frequencyHz, double nominalImpedanceOhms, double desiredAttenuationDb)
    {
        // Zero or negative attenuation would need a resistor of 0 Ω or less, so (0, 0) is
        // returned.
        if (frequencyHz <= 0 || nominalImpedanceOhms <= 0 || desiredAttenuationDb <= 0)
            return (0, 0);

        // B = Z * (10^(A/20) - 1)
        double resistorOhms = nominalImpedanceOhms * (Math.Pow(10.0, desiredAttenuationDb / 20.0) - 1.0);

        // Chooses L so that its reactance at the corner equals Z and R in parallel. With 8 Ω, 7.96
        // Ω and 400 Hz this is 63.7 / (2π × 400 × 15.96) ≈ 0.00159 H.
        double inductanceH = nominalImpedanceOhms * resistorOhms / (2 * Math.PI * frequencyHz * (nominalImpedanceOhms + resistorOhms));

        // Converts henries to millihenries, so the example returns about 1.59 mH.
        return (resistorOhms, inductanceH * 1000.0);
    }

    /// <summary>The response of the parallel R–L pad in a voltage divider against the driver's nominal
    /// impedance; 0 when any input is degenerate.</summary>
    public static double BaffleStepCorrectionDb(double frequencyHz, double resistorOhms, double inductorMh, double nominalImpedanceOhms)
    {
        if (frequencyHz <= 0 || resistorOhms <= 0 || inductorMh <= 0 || nominalImpedanceOhms <= 0)
            return 0;

        double w = 2 * Math.PI * frequencyHz;
        // The inductor value arrives in mH and is converted to henries for the reactance jωL.
        Complex zL = new Complex(0, w * (inductorMh / 1000.0));
        Complex zParallel = zL * resistorOhms / (zL + resistorOhms);
        // At DC the inductor shorts the resistor, so the ratio is 1 (0 dB). At high frequency it
        // tends to Z/(Z+R); 8/(8+7.96) ≈ 0.501 is about −6 dB, which matches the values from
        // BaffleStepCorrectionComponents.
        Complex vdiv = nominalImpedanceOhms / (nominalImpedanceOhms + zParallel);
        return 20.0 * Math.Log10(Complex.Abs(vdiv));
    }

    /// <summary>The shelf design frequency whose response crosses halfway at the desired frequency:
    /// <c>f / 10^(A/40)</c>; 0 for degenerate input.</summary>
    public static double ShelfDesignFrequencyForHalfwayCrossing(
        double desiredHalfwayCrossingHz,
        double attenuationDb)
    {
        if (desiredHalfwayCrossingHz <= 0 || attenuationDb <= 0)
            return 0;

        // For A = 6 dB the divisor is 10^0.15 ≈ 1.413, so a desired 400 Hz halfway crossing gives
        // a design frequency of about 283 Hz.
        return desiredHalfwayCrossingHz / Math.Pow(10.0, attenuationDb / 40.0);
    }

    /// <summary>The advanced rectangular baffle-step response (dB): the edge diffraction averaged over 720
    /// azimuth directions from the baffle centre to the rectangle's rim, with optional chamfer softening of the
    /// side and/or top/bottom edges and optional piston directivity of the driver.</summary>
    public static double AdvancedBaffleStepResponseDb(
        double frequencyHz, double baffleWidthCm, double baffleHeightCm, double chamferCm,
        double driverSdCm2 = 0.0, bool chamferSideEdges = true, bool chamferTopBottomEdges = true)
    {
        if (frequencyHz <= 0 || baffleWidthCm <= 0 || baffleHeightCm <= 0)
            return 0;

        // About 0.499: the share of the direct sound that the edge returns with inverted sign,
        // before any directivity or chamfer weighting.
        double edgeGain = 1.0 - Math.Pow(10.0, -ClassicBaffleStepRiseDb / 20.0);
        if (driverSdCm2 > 0)
            edgeGain *= Math.Pow(10.0, PistonDirectivityAttenuationDb(frequencyHz, 90.0, driverSdCm2) / 20.0);

        double halfWidthM = baffleWidthCm / 100.0 / 2.0;
        double halfHeightM = baffleHeightCm / 100.0 / 2.0;
        // With both edge sets chamfered, or neither, the chamfer is capped at half the smaller
        // baffle dimension; with only one set, at half of the dimension those edges bound.
        double maxChamferCm = chamferSideEdges == chamferTopBottomEdges
            ? Math.Min(baffleWidthCm, baffleHeightCm) / 2.0
            : (chamferSideEdges ? baffleWidthCm : baffleHeightCm) / 2.0;
        double chamferM = Math.Min(Math.Max(chamferCm, 0), maxChamferCm) / 100.0;
        // A 2 cm chamfer puts the corner at 343 / (2π × 0.02) ≈ 2730 Hz; a zero chamfer leaves it
        // 0, so the weight stays 1.
        double chamferCornerHz = chamferM > 0 ? SpeedOfSound / (2 * Math.PI * chamferM) : 0;
        double omega = 2 * Math.PI * frequencyHz;
        // A first-order rolloff of the edge contribution: 1 at DC, 0.5 at the chamfer corner,
        // falling further above it.
        double chamferWeight = chamferCornerHz > 0 ? 1.0 / (1.0 + frequencyHz / chamferCornerHz) : 1.0;

        // 720 rays, one every half degree, each traced from the centre to where it meets the
        // rectangle.
        const int azimuthNodes = 720;
        Complex edgeSum = Complex.Zero;
        for (int n = 0; n < azimuthNodes; n++)
        {
            double azimuth = 2 * Math.PI * n / azimuthNodes;
            double cosAbs = Math.Abs(Math.Cos(azimuth));
            double sinAbs = Math.Abs(Math.Sin(azimuth));
            // The distance along the ray to a vertical (side) edge. The 1e-12 guard avoids
            // dividing by zero at 90° and 270°, where the ray never reaches a side.
            double toSideEdgeM = cosAbs > 1e-12 ? halfWidthM / cosAbs : double.PositiveInfinity;
            double toTopBottomEdgeM = sinAbs > 1e-12 ? halfHeightM / sinAbs : double.PositiveInfinity;
            // The ray ends at whichever edge it meets first. On a 20 × 30 cm baffle this is 0.10 m
            // at 0° and 0.15 m at 90°.
            double pathM = Math.Min(toSideEdgeM, toTopBottomEdgeM);
            double phase = -omega * pathM / SpeedOfSound;
            // Only rays ending on a chamfered edge set are softened. A ray that hits a corner
            // exactly counts as meeting a side edge.
            double weight = (toSideEdgeM <= toTopBottomEdgeM ? chamferSideEdges : chamferTopBottomEdges) ? chamferWeight : 1.0;
            edgeSum += weight * new Complex(Math.Cos(phase), Math.Sin(phase));
        }

        Complex edgeAverage = edgeSum / azimuthNodes;
        // At low frequency every phase is near 0, so this approaches 1 − 0.499 (−6 dB). At higher
        // frequencies the spread of path lengths scatters the phases, the average shrinks, and the
        // level approaches 0 dB.
        Complex total = Complex.One - edgeGain * edgeAverage;
        return 20.0 * Math.Log10(Complex.Abs(total));
    }

    /// <summary>Baffle-step response (dB) of a circular baffle with the driver at its centre: a single
    /// edge path of one radius.</summary>
    public static double CircularBaffleStepResponseDb(double frequencyHz, double diameterCm, double chamferCm = 0.0, double driverSdCm2 = 0.0)
    {
        if (frequencyHz <= 0 || diameterCm <= 0)
            return 0;

        double radiusM = diameterCm / 100.0 / 2.0;
        double edgeGain = 1.0 - Math.Pow(10.0, -ClassicBaffleStepRiseDb / 20.0);
        if (driverSdCm2 > 0)
            edgeGain *= Math.Pow(10.0, PistonDirectivityAttenuationDb(frequencyHz, 90.0, driverSdCm2) / 20.0);

        // The chamfer is clamped to the baffle radius (half the diameter) and converted to metres.
        double chamferM = Math.Min(Math.Max(chamferCm, 0), diameterCm / 2.0) / 100.0;
        double chamferCornerHz = chamferM > 0 ? SpeedOfSound / (2 * Math.PI * chamferM) : 0;
        double chamferWeight = chamferCornerHz > 0 ? 1.0 / (1.0 + frequencyHz / chamferCornerHz) : 1.0;
        double phase = -2 * Math.PI * frequencyHz * radiusM / SpeedOfSound;
        Complex edge = new Complex(Math.Cos(phase), Math.Sin(phase));
        // With one path length the response ripples. On a 20 cm baffle, phase π at c/(2r) = 1715
        // Hz gives |1 + 0.499| ≈ +3.5 dB, and phase 2π at 3430 Hz returns to about −6 dB.
        Complex total = Complex.One - edgeGain * chamferWeight * edge;
        return 20.0 * Math.Log10(Complex.Abs(total));
    }

    /// <summary>The circular baffle-step corner frequency (Hz), found on the same sweep as the rectangular one.</summary>
    public static double CircularBaffleStepFrequencyHz(double diameterCm, double chamferCm = 0.0, double driverSdCm2 = 0.0)
    {
        if (diameterCm <= 0)
            return 0;

        var frequencies = new List<double>(DefaultSweepPoints);
        var levels = new List<double>(DefaultSweepPoints);
        for (int i = 0; i < DefaultSweepPoints; i++)
        {
            double frequencyHz = 1.0 * Math.Pow(200_000.0, i / (DefaultSweepPoints - 1.0));
            frequencies.Add(frequencyHz);
            // Uses the same 1 Hz to 200 kHz, 300-point sweep as the rectangular finder.
            levels.Add(CircularBaffleStepResponseDb(frequencyHz, diameterCm, chamferCm, driverSdCm2));
        }

        double targetDb = -3.0;
        int lastBelowIdx = -1;
        for (int i = 0; i < levels.Count; i++)
        {
            // Stopping at the first rise above −3 dB keeps the single-edge ripple's later dips
            // from moving the reported corner.
            if (!(levels[i] <= targetDb))
                break;
            lastBelowIdx = i;
        }

        if (lastBelowIdx < 0)
            return frequencies[0];
        if (lastBelowIdx >= frequencies.Count - 1)
            return frequencies[frequencies.Count - 1];

        int below = lastBelowIdx;
        int above = lastBelowIdx + 1;
        double t = (targetDb - levels[below]) / (levels[above] - levels[below]);
        double logHz = Math.Log10(frequencies[below]) + t * (Math.Log10(frequencies[above]) - Math.Log10(frequencies[below]));
        return Math.Pow(10.0, logHz);
    }

    /// <summary>Smooth baffle-step response (dB) of a spherical enclosure.</summary>
    public static double SphericalBaffleStepResponseDb(double frequencyHz, double diameterCm)
    {
        if (frequencyHz <= 0 || diameterCm <= 0)
            return 0;

        // x is the diameter divided by the wavelength.
        double x = diameterCm / 100.0 * frequencyHz / SpeedOfSound;
        // The curve is −6 dB at x = 0 and −3 dB at x² = 0.2, and it approaches 0 dB as x grows.
        return -ClassicBaffleStepRiseDb * 0.2 / (x * x + 0.2);
    }

    /// <summary>The spherical enclosure's baffle-step corner frequency (Hz).</summary>
    public static double SphericalBaffleStepFrequencyHz(double diameterCm)
    {
        if (diameterCm <= 0)
            return 0;

        double diameterM = diameterCm / 100.0;
        // This is the frequency where x² = 0.2. For a 30 cm sphere: 0.447 × 343 / 0.3 ≈ 511 Hz.
        return Math.Sqrt(0.2) * SpeedOfSound / diameterM;
    }

    /// <summary>Level gain (dB) from driving several identical speakers, unless the two-speaker advanced model
    /// already accounts for it.</summary>
    public static double SeparateSpeakerCountGainDb(int speakerCount, bool useTwoSpeakerAdvanced)
    {
        // Counts of 0 or below become 1 (0 dB), and counts above MaxDriversPerBox become 4. The
        // gain is 20·log10(n): about 6.02 dB for 2 drivers and 12.04 dB for 4.
        int count = Math.Clamp(speakerCount, 1, MaxDriversPerBox);
        if (count <= 1 || useTwoSpeakerAdvanced)
            return 0;

        return 20.0 * Math.Log10(count);
    }

    /// <summary>Sealed box volume (L) and system resonance (Hz) for the target Qtc; null when unreachable.</summary>
    public static (double, double)? IdealSealedBoxVolume(double qts, double vasLiters, double fs, double targetQtc)
    {
        // Qtc must be above Qts, because Vas/Vb = (Qtc/Qts)² − 1 must be positive for a finite box
        // volume.
        if (qts <= 0 || vasLiters <= 0 || fs <= 0 || targetQtc <= 0 || targetQtc <= qts)
            return null;

        double ratio = targetQtc / qts;
        double alpha = ratio * ratio - 1.0;
        // Example: Qts 0.35, Vas 40 L and Qtc 0.707 give ratio 2.02, alpha ≈ 3.08, a volume of
        // about 13.0 L and fc ≈ 60.6 Hz.
        double volumeLiters = vasLiters / alpha;
        double fc = fs * ratio;
        return (volumeLiters, fc);
    }

    /// <summary>Vented box suggestion after Keele: volume (L), tuning (Hz) and −3 dB point (Hz).</summary>
    public static (double, double, double)? VentedSuggestionKeele(double qts, double vasLiters, double fs)
    {
        if (qts <= 0 || vasLiters <= 0 || fs <= 0)
            return null;

        // Example: Qts 0.4, Vas 50 L and fs 30 Hz give about 54 L, fb ≈ 28.7 Hz and f3 ≈ 28.1 Hz.
        double volumeLiters = 15.0 * vasLiters * Math.Pow(qts, 2.87);
        double fb = 0.42 * fs * Math.Pow(qts, -0.9);
        double f3 = 0.26 * fs * Math.Pow(qts, -1.4);
        // A tiny Qts drives the negative powers to infinity; such results are returned as null.
        if (!double.IsFinite(volumeLiters) || !double.IsFinite(fb) || !double.IsFinite(f3))
            return null;

        return (volumeLiters, fb, f3);
    }

    /// <summary>Vented box suggestion after Small/Margolis: volume (L), tuning (Hz) and −3 dB point (Hz).</summary>
    public static (double, double, double)? VentedSuggestionSmallMargolis(double qts, double vasLiters, double fs)
    {
        if (qts <= 0 || vasLiters <= 0 || fs <= 0)
            return null;

        // The same shape as the Keele fit, with different coefficients and exponents.
        double volumeLiters = 20.0 * vasLiters * Math.Pow(qts, 3.3);
        double fb = 0.42 * fs * Math.Pow(qts, -0.96);
        double f3 = 0.28 * fs * Math.Pow(qts, -1.4);
        if (!double.IsFinite(volumeLiters) || !double.IsFinite(fb) || !double.IsFinite(f3))
            return null;

        return (volumeLiters, fb, f3);
    }

    /// <summary>Vented box suggestion after Ohman: volume (L) and tuning (Hz).</summary>
    public static (double, double)? VentedSuggestionOhman(double qts, double vasLiters, double fs)
    {
        if (qts <= 0 || vasLiters <= 0 || fs <= 0)
            return null;

        // At Qts 0.4 the volume is Vas/1.1 and the tuning is 1.05·fs. The volume grows with the
        // cube of Qts, and the tuning falls as 1/Qts.
        double volumeLiters = vasLiters / 1.1 * Math.Pow(qts / 0.4, 3.0);
        double fb = fs * (0.42 / qts);
        if (!double.IsFinite(volumeLiters) || !double.IsFinite(fb))
            return null;

        return (volumeLiters, fb);
    }

    /// <summary>Transmission line geometry: length (m), start area (m²), volume (L), effective sound speed (m/s)
    /// and end area (m²).</summary>
    public static (double, double, double, double, double)? TransmissionLineGeometry(
        double targetFrequencyHz, double driverSdCm2, double areaToSdRatio, double velocityFactor, double taper = 1.0)
    {
        if (targetFrequencyHz <= 0 || driverSdCm2 <= 0 || areaToSdRatio <= 0 || velocityFactor <= 0)
            return null;

        double effectiveSpeed = SpeedOfSound * velocityFactor;
        // A non-finite taper falls back to 1 (a straight line); otherwise it is clamped to [0.1,
        // 4] as the end-to-start area ratio.
        taper = double.IsFinite(taper) ? Math.Clamp(taper, 0.1, 4.0) : 1.0;
        // A straight line is a quarter wavelength at the slowed speed. For example, 40 Hz with
        // velocity factor 0.7 gives 240.1 / 160 ≈ 1.50 m. Other tapers use TaperedLineLengthM.
        double lengthM = taper == 1.0
            ? effectiveSpeed / (4.0 * targetFrequencyHz)
            : TaperedLineLengthM(targetFrequencyHz, effectiveSpeed, taper);
        // Sd in cm² is converted to m² and multiplied by the area ratio.
        double startAreaM2 = driverSdCm2 / 10000.0 * areaToSdRatio;
        if (!double.IsFinite(lengthM) || !double.IsFinite(startAreaM2) || lengthM <= 0 || startAreaM2 <= 0)
            return null;

        // The volume is the mean of the start area and the end area (start × taper), times the
        // length, in litres. For example, 0.02 m² over 1.5 m with taper 1 gives 30 L.
        double volumeLiters = startAreaM2 * (1.0 + taper) / 2.0 * lengthM * 1000.0;
        if (!double.IsFinite(volumeLiters) || volumeLiters <= 0)
            return null;

        return (lengthM, startAreaM2, volumeLiters, effectiveSpeed, startAreaM2 * taper);
    }

    /// <summary>Slot port length (cm), total port area (cm²) and equivalent round diameter (cm).</summary>
    public static (double LengthCm, double AreaCm2, double EquivalentDiameterCm)? SlotPortLength(double netVolumeLiters, double fbHz, double widthCm, double heightCm, int numberOfPorts = 1)
    {
        if (netVolumeLiters <= 0 || fbHz <= 0 || widthCm <= 0 || heightCm <= 0 || numberOfPorts < 1)
            return null;

        double volumeM3 = netVolumeLiters / 1000.0;
        // All ports share the tuning, so their areas add together; the returned length applies to
        // each port.
        double areaCm2 = widthCm * heightCm * numberOfPorts;
        double areaM2 = areaCm2 / 10000.0;
        double omega = 2 * Math.PI * fbHz;
        // Helmholtz tuning solved for length: L = c²·A / (V·ω²). For 50 L, 40 Hz and one 10 × 5 cm
        // slot this is 117649 × 0.005 / (0.05 × 63165) ≈ 0.186 m.
        double acousticLengthM = SpeedOfSound * SpeedOfSound * areaM2 / (volumeM3 * omega * omega);
        double equivalentRadiusM = Math.Sqrt(areaM2 / Math.PI);
        // The end correction uses the radius of a circle with the slot's area; in the example 1.7
        // × 0.0399 ≈ 0.068 m leaves about 11.9 cm of physical length.
        double endCorrectionM = PortEndCorrectionFactor * equivalentRadiusM;
        // Unlike RoundPortLength there is no minimum here, so a short acoustic length can return a
        // zero or negative physical length.
        double physicalLengthM = acousticLengthM - endCorrectionM;
        if (!double.IsFinite(physicalLengthM) || !double.IsFinite(areaCm2))
            return null;

        double equivalentDiameterCm = 2.0 * equivalentRadiusM * 100.0;
        return (physicalLengthM * 100.0, areaCm2, equivalentDiameterCm);
    }

    /// <summary>Apparent volume gain from stuffing: the isothermal-headroom share of (gamma − 1), scaled by
    /// fill density in [0, 1].</summary>
    public static double StuffingVolumeMultiplier(double density)
    {
        density = Math.Clamp(density, 0.0, 1.0);
        // Example: density 0.5 gives 1 + 0.625 × 0.4 × 0.5 = 1.125.
        return 1.0 + PracticalFractionOfIsothermalHeadroom * (AirSpecificHeatRatio - 1.0) * density;
    }

    public static double EffectiveBoxVolumeLiters(EnclosureConfig box)
    {
        // The volume is floored at 0.1 L. The passive-radiator tuning divides by this value, so
        // the floor also keeps that division finite.
        double volumeLiters = Math.Max(box.BoxVolumeLiters, 0.1);
        // Transmission lines get no stuffing gain; other types are scaled up, so 20 L at full
        // density counts as 25 L.
        if (box.Type != EnclosureType.TransmissionLine)
            return volumeLiters * StuffingVolumeMultiplier(box.StuffingDensity);

        return volumeLiters;
    }

    /// <summary>Round port length (cm), never shorter than 0.5 cm.</summary>
    public static double? RoundPortLength(double netVolumeLiters, double fbHz, double portDiameterCm, int numberOfPorts = 1)
    {
        if (netVolumeLiters <= 0 || fbHz <= 0 || portDiameterCm <= 0 || numberOfPorts < 1)
            return null;

        double volumeM3 = netVolumeLiters / 1000.0;
        double radiusM = portDiameterCm / 100.0 / 2.0;
        // The areas of all ports add up; each port gets the returned length.
        double areaM2 = Math.PI * radiusM * radiusM * numberOfPorts;
        double omega = 2 * Math.PI * fbHz;
        // Example: 50 L, 40 Hz and one 5 cm port give an acoustic length of about 0.073 m;
        // subtracting the 0.0425 m end correction leaves about 3.06 cm.
        double acousticLengthM = SpeedOfSound * SpeedOfSound * areaM2 / (volumeM3 * omega * omega);
        double endCorrectionM = PortEndCorrectionFactor * radiusM;
        double physicalLengthM = acousticLengthM - endCorrectionM;
        if (!double.IsFinite(physicalLengthM))
            return null;

        // The 0.005 m floor means a very short or negative result comes back as 0.5 cm.
        return Math.Max(physicalLengthM, 0.005) * 100.0;
    }

    public static double PassiveRadiatorMovingMassGrams(EnclosureConfig box)
    {
        // Sd, Vas and fs are floored at small positive values so the compliance and the final
        // division stay finite.
        double sdM2 = Math.Max(box.PassiveRadiatorSd, 1.0) / 10000.0;
        double vasM3 = Math.Max(box.PassiveRadiatorVas, 0.01) / 1000.0;
        double omega = 2 * Math.PI * Math.Max(box.PassiveRadiatorFs, 0.1);
        // Mechanical compliance from Vas: Cms = Vas / (ρ·c²·Sd²). The moving mass follows from fs
        // = 1 / (2π·sqrt(M·Cms)) and is converted from kg to grams.
        double compliance = vasM3 / (AirDensity * SpeedOfSound * SpeedOfSound * sdM2 * sdM2);
        return 1000.0 / (omega * omega * compliance);
    }

    public static double PassiveRadiatorLoadedFsHz(EnclosureConfig box)
    {
        double movingMassGrams = PassiveRadiatorMovingMassGrams(box);
        double addedMassGrams = Math.Max(box.PassiveRadiatorAddedMassGrams, 0);
        // Added mass lowers the free resonance by sqrt(M / (M + added)); adding mass equal to the
        // moving mass gives fs / √2.
        return Math.Max(box.PassiveRadiatorFs, 0.1) * Math.Sqrt(movingMassGrams / (movingMassGrams + addedMassGrams));
    }

    public static double PassiveRadiatorTuningHz(EnclosureConfig box)
    {
        double boxLiters = EffectiveBoxVolumeLiters(box);
        // The radiator count is floored at 1, and its Vas is multiplied by that count.
        double totalVasLiters = Math.Max(box.PassiveRadiatorVas, 0.01) * Math.Max(1, box.PassiveRadiatorCount);
        // The box air stiffens the radiators and raises the resonance. For example, a loaded fs of
        // 20 Hz, 60 L of total Vas and a 20 L effective box give 20 × sqrt(4) = 40 Hz.
        return PassiveRadiatorLoadedFsHz(box) * Math.Sqrt(1.0 + totalVasLiters / boxLiters);
    }

    /// <summary>Solves one external dimension (cm) for a target internal volume with the same wall thickness
    /// on every side.</summary>
    public static double? SolveExternalBoxDimension(string solveFor, double thicknessCm, double widthExtCm, double heightExtCm, double depthExtCm, double targetVolumeLiters)
    {
        // Each axis loses two wall thicknesses, one per side, before the overload that takes
        // per-axis totals.
        return SolveExternalBoxDimension(solveFor, 2.0 * thicknessCm, 2.0 * thicknessCm, 2.0 * thicknessCm,
            widthExtCm, heightExtCm, depthExtCm, targetVolumeLiters);
    }

    /// <summary>Scales the external box evenly to reach the target internal volume; when the result leaves too
    /// little internal depth, the depth is fixed at the minimum and width/height are scaled instead, as long as
    /// the depth then doesn't exceed the height.</summary>
    public static (double, double, double)? ScaleExternalBoxToVolume(
        double widthWallsCm, double heightWallsCm, double depthWallsCm,
        double widthExtCm, double heightExtCm, double depthExtCm,
        double targetVolumeLiters, double minInternalDepthCm = 0.0)
    {
        var evenly = ScaleExternalBoxToVolumeEvenly(widthWallsCm, heightWallsCm, depthWallsCm,
            widthExtCm, heightExtCm, depthExtCm, targetVolumeLiters);
        if (evenly is not { } scaled)
            return null;

        // A minimum of zero, a negative minimum or NaN, or an even scaling that already leaves
        // enough inside depth, returns the evenly scaled box.
        if (!(minInternalDepthCm > 0) || scaled.Item3 - depthWallsCm >= minInternalDepthCm)
            return scaled;

        // The external depth is rounded up to the next 0.01 cm, so the inside depth is at least
        // the minimum.
        double depthExtNeededCm = Math.Ceiling((minInternalDepthCm + depthWallsCm) * 100.0) / 100.0;
        double insideDepthCm = depthExtNeededCm - depthWallsCm;

        // The inside volume in litres when only width and height scale and the inside depth stays
        // fixed.
        double Face(double scale)
        {
            return Math.Max(scale * widthExtCm - widthWallsCm, 0) * Math.Max(scale * heightExtCm - heightWallsCm, 0) * insideDepthCm / 1000.0;
        }

        // At this scale the width or height interior reaches zero, so Face(low) is 0 and the root
        // lies above it.
        double low = Math.Max(widthWallsCm / widthExtCm, heightWallsCm / heightExtCm);
        double high = Math.Max(low * 2.0, 1.0);
        // Face grows with the square of the scale, so doubling reaches the target in a few steps.
        while (Face(high) < targetVolumeLiters)
            high *= 2.0;

        // 100 halvings narrow the bracket far below the 0.01 cm rounding applied to the result.
        for (int i = 0; i < 100; i++)
        {
            double mid = (low + high) / 2.0;
            if (Face(mid) < targetVolumeLiters)
                low = mid;
            else
                high = mid;
        }

        double faceScale = (low + high) / 2.0;
        var deepened = (Math.Round(faceScale * widthExtCm, 2), Math.Round(faceScale * heightExtCm, 2), depthExtNeededCm);
        // The deepened shape is kept only when its depth doesn't exceed its height. Otherwise the
        // evenly scaled box is returned, even though its inside depth is below the minimum.
        return deepened.Item3 <= deepened.Item2 ? deepened : scaled;
    }

    private static (double, double, double)? ScaleExternalBoxToVolumeEvenly(
        double widthWallsCm, double heightWallsCm, double depthWallsCm,
        double widthExtCm, double heightExtCm, double depthExtCm, double targetVolumeLiters)
    {
        double Inside(double scale)
        {
            return Math.Max(scale * widthExtCm - widthWallsCm, 0)
                * Math.Max(scale * heightExtCm - heightWallsCm, 0)
                * Math.Max(scale * depthExtCm - depthWallsCm, 0) / 1000.0;
        }

        if (widthWallsCm <= 0 || heightWallsCm <= 0 || depthWallsCm <= 0 || targetVolumeLiters <= 0
            || widthExtCm <= 0 || heightExtCm <= 0 || depthExtCm <= 0)
            return null;

        // Below this scale some interior dimension is zero, so Inside(low) is 0 and bisection can
        // start there.
        double low = Math.Max(widthWallsCm / widthExtCm, Math.Max(heightWallsCm / heightExtCm, depthWallsCm / depthExtCm));
        double high = Math.Max(low * 2.0, 1.0);
        while (Inside(high) < targetVolumeLiters)
            high *= 2.0;

        for (int i = 0; i < 100; i++)
        {
            double mid = (low + high) / 2.0;
            if (Inside(mid) < targetVolumeLiters)
                low = mid;
            else
                high = mid;
        }

        // Rounding to 0.01 cm means the resulting inside volume can differ slightly from the
        // target.
        double scaleFactor = (low + high) / 2.0;
        return (Math.Round(scaleFactor * widthExtCm, 2), Math.Round(scaleFactor * heightExtCm, 2), Math.Round(scaleFactor * depthExtCm, 2));
    }

    /// <summary>Solves the external width, height or depth (cm) that gives the target internal volume, given
    /// the other two external dimensions and the total wall thickness along each axis.</summary>
    public static double? SolveExternalBoxDimension(
        string solveFor, double widthWallsCm, double heightWallsCm, double depthWallsCm,
        double widthExtCm, double heightExtCm, double depthExtCm, double targetVolumeLiters)
    {
        if (widthWallsCm <= 0 || heightWallsCm <= 0 || depthWallsCm <= 0 || targetVolumeLiters <= 0)
            return null;

        double insideA, insideB, wallsAlongSolved;
        // Matching ignores case; a null solveFor also falls through to the default and returns
        // null.
        switch (solveFor?.ToLowerInvariant())
        {
            case "width":
                insideA = heightExtCm - heightWallsCm;
                insideB = depthExtCm - depthWallsCm;
                wallsAlongSolved = widthWallsCm;
                break;
            case "height":
                insideA = widthExtCm - widthWallsCm;
                insideB = depthExtCm - depthWallsCm;
                wallsAlongSolved = heightWallsCm;
                break;
            case "depth":
                insideA = widthExtCm - widthWallsCm;
                insideB = heightExtCm - heightWallsCm;
                wallsAlongSolved = depthWallsCm;
                break;
            default:
                return null;
        }

        // The two fixed external dimensions must leave a positive interior, or no positive
        // solution exists.
        if (insideA <= 0 || insideB <= 0)
            return null;

        // Litres times 1000 gives cm³, divided by the fixed inside cross-section. For example, 30
        // L with a 21.4 × 36.4 cm interior gives 38.51 cm, plus 3.6 cm of walls is 42.11 cm.
        double insideSolvedCm = targetVolumeLiters * 1000.0 / (insideA * insideB);
        if (!double.IsFinite(insideSolvedCm) || insideSolvedCm <= 0)
            return null;

        return insideSolvedCm + wallsAlongSolved;
    }

    /// <summary>Clearance (cm) kept behind a port's inner end: half its diameter, at least 1 cm.</summary>
    public static double PortClearanceCm(double portDiameterCm)
    {
        // A 5 cm port keeps 2.5 cm; ports under 2 cm keep the 1 cm minimum.
        return Math.Max(0.5 * portDiameterCm, 1.0);
    }

    public static (bool Fits, double Shortage) PortDepthFit(double internalDepthCm, double portDiameterCm, double portLengthCm)
    {
        double clearanceCm = PortClearanceCm(portDiameterCm);
        double neededCm = portLengthCm + clearanceCm;
        // Shortage is the depth left over: positive or zero when the port fits, negative by the
        // amount missing. For example, 30 cm of depth with a 25 cm, 7.5 cm port leaves 1.25 cm.
        return (neededCm <= internalDepthCm, internalDepthCm - neededCm);
    }

    public static (bool, double) DriverDepthFit(double internalDepthCm, double driverDepthCm)
    {
        // The second value follows the same sign rule as PortDepthFit, with no clearance added.
        return (driverDepthCm <= internalDepthCm, internalDepthCm - driverDepthCm);
    }

    /// <summary>Centres of a row or column of ports, spaced by <see cref="BoxBuildBaffleMarginCm"/> and
    /// centred on the group offset.</summary>
    public static List<(double, double)> LayoutPortGroup(int numberOfPorts, double portDiameterCm, double groupOffsetXCm, double groupOffsetYCm, bool horizontal)
    {
        var centers = new List<(double, double)>();
        if (numberOfPorts <= 0)
            return centers;

        // The cursor starts at the row's leading edge. For 3 ports of 5 cm the span is 15 + 2 ×
        // 1.5 = 18 cm, so it starts at −9 and the centres fall at −6.5, 0 and 6.5.
        double cursor = -(numberOfPorts * portDiameterCm + (numberOfPorts - 1) * BoxBuildBaffleMarginCm) / 2.0;
        for (int i = 0; i < numberOfPorts; i++)
        {
            double center = cursor + portDiameterCm / 2.0;
            cursor += portDiameterCm + BoxBuildBaffleMarginCm;
            // A horizontal row varies X around the offset; a vertical column varies Y.
            centers.Add(horizontal ? (groupOffsetXCm + center, groupOffsetYCm) : (groupOffsetXCm, groupOffsetYCm + center));
        }

        return centers;
    }

    /// <summary>Whether two openings on one face, given by cutout diameter, centre and flange
    /// diameter, come closer than the baffle margin; the first one has the given faceplate shape.</summary>
    public static bool OpeningsCollide(double diameterCm, double xCm, double yCm, double otherXCm, double otherYCm,
        double otherDiameterCm, double flangeDiameterCm, double otherFlangeDiameterCm, string faceplate) =>
        FaceplateGapCm(new BaffleOpening("", diameterCm, flangeDiameterCm, xCm, yCm, faceplate),
            new BaffleOpening("", otherDiameterCm, otherFlangeDiameterCm, otherXCm, otherYCm)) < 1.4999;

    /// <summary>Checks every driver and port opening: whether its cutout fits inside the internal panel and its
    /// faceplate on the external face, and whether it comes closer than the margin to another opening.</summary>
    public static List<BafflePlacementResult> CheckBafflePlacement(
        double internalWidthCm, double internalHeightCm, double externalWidthCm, double externalHeightCm,
        List<BaffleOpening> drivers, double portDiameterCm, double portFlangeDiameterCm, int numberOfPorts,
        double portGroupOffsetXCm, double portGroupOffsetYCm, bool portsHorizontal,
        double faceShiftXCm = 0.0, double faceShiftYCm = 0.0, string portFaceplate = FaceplateRound, double portFlatsCm = 0.0)
    {
        // A new list, so adding ports here leaves the caller's driver list unchanged.
        var openings = new List<BaffleOpening>(drivers);
        double portOuterDiameterCm = Math.Max(portFlangeDiameterCm, portDiameterCm);
        // Ports are spaced by their faceplate extent along the row, using the larger of flange and
        // cutout, rather than by the cutout alone.
        var (portHalfWidthCm, portHalfHeightCm) = FaceplateHalfExtents(portFaceplate, portOuterDiameterCm, portFlatsCm);
        foreach (var (x, y) in LayoutPortGroup(numberOfPorts, 2.0 * (portsHorizontal ? portHalfWidthCm : portHalfHeightCm),
                     portGroupOffsetXCm, portGroupOffsetYCm, portsHorizontal))
        {
            // Every port opening gets the kind "port", so several ports colliding with a driver
            // appear as repeated "port" entries.
            openings.Add(new BaffleOpening("port", portDiameterCm, portFlangeDiameterCm, x, y, portFaceplate, portFlatsCm));
        }

        var results = new List<BafflePlacementResult>();
        for (int i = 0; i < openings.Count; i++)
        {
            var opening = openings[i];
            double radiusCm = opening.DiameterCm / 2.0;
            var (frontHalfWidthCm, frontHalfHeightCm) = opening.FrontHalfExtents;
            // The cutout, plus the margin, must fit in the internal panel, measured from the panel
            // centre on each axis.
            bool fitsInside = Math.Abs(opening.OffsetXCm) + radiusCm + BoxBuildBaffleMarginCm <= internalWidthCm / 2.0
                && Math.Abs(opening.OffsetYCm) + radiusCm + BoxBuildBaffleMarginCm <= internalHeightCm / 2.0;
            // The faceplate, plus the margin, must fit on the external face; the face shift moves
            // the opening's position relative to that face's centre.
            bool fitsFront = Math.Abs(opening.OffsetXCm + faceShiftXCm) + frontHalfWidthCm + BoxBuildBaffleMarginCm <= externalWidthCm / 2.0
                && Math.Abs(opening.OffsetYCm + faceShiftYCm) + frontHalfHeightCm + BoxBuildBaffleMarginCm <= externalHeightCm / 2.0;
            var collidingWith = new List<string>();
            // Every ordered pair is tested, so both openings in a colliding pair report each
            // other.
            for (int j = 0; j < openings.Count; j++)
            {
                if (i != j && FaceplateGapCm(opening, openings[j]) < 1.4999)
                {
                    collidingWith.Add(openings[j].Kind);
                }
            }
            bool overlaps = collidingWith.Count > 0;

            // Fits requires both the internal and the external check; overlap is reported
            // separately.
            results.Add(new BafflePlacementResult(opening.Kind, opening.OffsetXCm, opening.OffsetYCm, opening.DiameterCm,
                opening.FlangeDiameterCm, fitsInside && fitsFront, overlaps, opening.Faceplate, opening.FlatsCm)
            {
                CollidingWith = collidingWith
            });
        }

        return results;
    }
}
