/*
 * Builds per-frequency complex transfer functions for the crossover branches of two-way and
 * three-way designs, and combines several ways into one response. Each branch-filter builder
 * chooses between an evaluated passive network, a passive component filter and ideal crossover
 * sections, and returns a closure over its inputs. The phase helpers multiply those filters by
 * each driver's natural roll-off across a frequency list. The combining helpers add each way as a
 * complex pressure delayed by its offset, and the polarity test compares dips against the power
 * sum. Two small record structs describe baffle openings and placement results.
 */
using System.Numerics;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

public partial class AcousticsEngine
{
    /// <summary>
    /// Static, so one dictionary keyed by MinimumPhaseKey is shared by every caller in the process.
    /// </summary>
    private static readonly Dictionary<MinimumPhaseKey, double[]> MinimumPhaseMemory = new();

    /// <summary>
    /// Evaluates to the square root of 2π, about 2.5066.
    /// </summary>
    private static readonly double GaussianSigmaPerOctaveWidth = Math.Sqrt(2 * Math.PI);

    /// <summary>Transfer function of the midrange branch of a three-way crossover.</summary>
    public static Func<double, Complex> ThreeWayMidFilterComplex(
        ThreeWayCrossoverConfig threeWay,
        double midImpedanceOhms,
        double tweeterImpedanceOhms,
        Func<double, Complex>? midZAt = null)
    {
        // Network mode evaluates the configured mid network against the driver's load at each
        // frequency.
        if (threeWay.Mode == CrossoverMode.Network)
            return NetworkFilterComplex(threeWay.MidNetwork, midZAt, midImpedanceOhms);

        // Passive mode only applies when component values can be resolved; if that yields null,
        // control falls through to the ideal sections below.
        if (threeWay.Mode == CrossoverMode.PassiveLc
            && EffectivePassiveThreeWayComponents(threeWay, midImpedanceOhms, tweeterImpedanceOhms) is { } parts)
        {
            // The resolved parts are captured once, so the closure does not resolve them again on
            // each call; items 3 to 6 make up the bandpass.
            return f => PassiveBandpassComplex(f, parts.Item3, parts.Item4, parts.Item5, parts.Item6, midImpedanceOhms);
        }

        // The two sections are multiplied, so magnitudes multiply and phases add. The flag is true
        // on the low-mid corner and false on the mid-high corner.
        return f =>
            CrossoverFilterComplex(f, threeWay.LowMidFrequencyHz, threeWay.Order, true, threeWay.Alignment, threeWay.CustomQ)
            * CrossoverFilterComplex(f, threeWay.MidHighFrequencyHz, threeWay.Order, false, threeWay.Alignment, threeWay.CustomQ);
    }

    /// <summary>Transfer function of the tweeter branch of a three-way crossover.</summary>
    public static Func<double, Complex> ThreeWayTweeterFilterComplex(
        ThreeWayCrossoverConfig threeWay,
        double midImpedanceOhms,
        double tweeterImpedanceOhms,
        Func<double, Complex>? tweeterZAt = null)
    {
        // Same network path as the mid branch, using the tweeter network and tweeter load.
        if (threeWay.Mode == CrossoverMode.Network)
            return NetworkFilterComplex(threeWay.TweeterNetwork, tweeterZAt, tweeterImpedanceOhms);

        // Unlike the mid branch, this test goes through UsesCustomParts rather than comparing Mode
        // to PassiveLc alone.
        if (UsesCustomParts(threeWay.Mode, threeWay.UseCustomComponents)
            && EffectivePassiveThreeWayComponents(threeWay, midImpedanceOhms, tweeterImpedanceOhms) is { } parts)
        {
            // Items 7 and 8 of the resolved parts feed the passive high-pass, with the tweeter's
            // nominal impedance as load.
            return f => PassiveHighpassComplex(f, parts.Item7, parts.Item8, tweeterImpedanceOhms);
        }

        // The tweeter needs only the mid-high corner, built with the same order, alignment and Q
        // as the mid sections.
        return f => CrossoverFilterComplex(f, threeWay.MidHighFrequencyHz, threeWay.Order, true, threeWay.Alignment, threeWay.CustomQ);
    }

    private static Func<double, Complex> NetworkFilterComplex(
        PassiveNetwork network,
        Func<double, Complex>? driverZAt,
        double nominalOhms)
    {
        // When no impedance callback is given, the load is the nominal resistance clamped to at
        // least 0.1 ohm, so a zero or negative nominal never makes a zero load. Only the first
        // element of the evaluation result is used.
        return f => EvaluateNetwork(
            network,
            f,
            driverZAt?.Invoke(f) ?? new Complex(Math.Max(nominalOhms, 0.1), 0)).Item1;
    }

    /// <summary>Phase-only acoustic roll-off of the tweeter (measured phase when available).</summary>
    public static Complex TweeterNaturalRolloffComplex(TweeterConfig tweeter, double f)
    {
        // Measured data gives unit magnitude with the measured phase, so this roll-off changes
        // phase only.
        if (tweeter.MeasuredResponse is { } measured)
            return Complex.FromPolarCoordinates(1, MeasuredPhaseRad(measured, f));

        // The negated comparisons also catch NaN, so missing or invalid Fs gives unity (no shift).
        if (!(tweeter.Fs > 0) || !(f > 0))
            return Complex.One;

        // Models the roll-off as a second-order Butterworth section normalised to Fs.
        return ButterworthFilterComplex(f / tweeter.Fs, 2, true);
    }

    /// <summary>Acoustic roll-off of the midrange (measured phase, sealed sub-box, or free-air Fs).</summary>
    public static Complex MidrangeNaturalRolloffComplex(MidrangeConfig midrange, double sharedEnclosureBoxVolumeLiters, double f)
    {
        // Non-positive frequency returns zero here, whereas the tweeter roll-off returns unity;
        // Zero's phase reads as 0.
        if (f <= 0)
            return Complex.Zero;

        if (midrange.MeasuredResponse is { } measured)
            return Complex.FromPolarCoordinates(1, MeasuredPhaseRad(measured, f));

        // A sealed sub-box takes precedence over free-air Fs and uses its own Qtc instead of a
        // Butterworth Q.
        if (MidrangeBoxFcQtc(midrange, sharedEnclosureBoxVolumeLiters) is { } box)
        {
            var (fc, qtc) = box;
            // A non-positive or NaN box resonance gives unity rather than dividing by it.
            if (!(fc > 0))
                return Complex.One;
            return SecondOrderFilterComplex(f / fc, qtc, true);
        }

        if (!(midrange.Fs > 0))
            return Complex.One;

        return ButterworthFilterComplex(f / midrange.Fs, 2, true);
    }

    /// <summary>
    /// True when flipping the polarity of the upper way raises the worst-case dip of the
    /// combined response relative to the power sum of all ways.
    /// </summary>
    public static bool UpperWayAddsUpBetterReversed(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<(double OffsetCm, IReadOnlyList<double> SplDb, IReadOnlyList<double>? PhaseRad)> fixedWays,
        (double OffsetCm, IReadOnlyList<double> SplDb, IReadOnlyList<double>? PhaseRad) upper)
    {
        // Missing phase entries count as 0 before the half turn is added; for example, a way with
        // no phase list gets π at every frequency.
        IReadOnlyList<double> flippedPhase = Enumerable.Range(0, frequencyHz.Count)
            .Select(i => (upper.PhaseRad != null && i < upper.PhaseRad.Count ? upper.PhaseRad[i] : 0) + Math.PI)
            .ToList();
        var allWays = fixedWays.Append(upper).ToList();
        var normalSpl = CombineWaysSpl(frequencyHz, allWays);
        // Only the phase changes; the offset and SPL of the upper way are reused as they are.
        var reversedSpl = CombineWaysSpl(frequencyHz, fixedWays.Append((upper.OffsetCm, upper.SplDb, flippedPhase)).ToList());

        // Each worst value is the lowest coherent-minus-power-sum difference over all frequencies.
        // Two equal in-phase 90 dB ways give about +3.01 dB; opposite phase hits the -120 dB
        // floor.
        var worstNormal = double.MaxValue;
        var worstReversed = double.MaxValue;
        for (var i = 0; i < frequencyHz.Count; i++)
        {
            // The power sum ignores phase, so one value serves both polarities; every SplDb must
            // hold at least frequencyHz.Count entries.
            var powerSumDb = 10 * Math.Log10(allWays.Sum(w => Math.Pow(10, w.SplDb[i] / 10)));
            worstNormal = Math.Min(worstNormal, normalSpl[i] - powerSumDb);
            worstReversed = Math.Min(worstReversed, reversedSpl[i] - powerSumDb);
        }

        // The small tolerance makes ties keep normal polarity.
        return worstReversed > worstNormal + 1e-9;
    }

    /// <summary>Adds half a turn to every phase when the way is wired in reverse polarity.</summary>
    public static IReadOnlyList<double> Reversed(IReadOnlyList<double> phaseRad, bool reverse)
    {
        if (!reverse)
            return phaseRad;

        // Returns a new list and leaves the input unchanged; with reverse false the same instance
        // comes back.
        return phaseRad.Select(p => p + Math.PI).ToList();
    }

    /// <summary>Complex sum of all ways in dB, including the path delay from each way's offset.</summary>
    public static List<double> CombineWaysSpl(
        IReadOnlyList<double> frequencyHz,
        params IReadOnlyList<(double OffsetCm, IReadOnlyList<double> SplDb, IReadOnlyList<double>? PhaseRad)> ways)
    {
        var result = new List<double>(frequencyHz.Count);
        for (var i = 0; i < frequencyHz.Count; i++)
        {
            // Wave number 2πf/c; multiplied by the offset in metres it gives the phase lag of that
            // path. A positive offset delays the way, and at the frequency where the offset equals
            // half a wavelength the lag is π.
            var waveNumber = 2 * Math.PI * frequencyHz[i] / SpeedOfSound;
            var sum = Complex.Zero;
            foreach (var (offsetCm, splDb, phaseRad) in ways)
            {
                // Ways with no phase list, or a short one, count as zero phase.
                var phase = (phaseRad != null && i < phaseRad.Count ? phaseRad[i] : 0) - waveNumber * offsetCm / 100.0;
                sum += Complex.FromPolarCoordinates(Math.Pow(10, splDb[i] / 20), phase);
            }
            // A magnitude floor of 1e-6 sets -120 dB for full cancellation, so Log10 never sees
            // zero.
            result.Add(20 * Math.Log10(Math.Max(sum.Magnitude, 1e-6)));
        }
        return result;
    }

    /// <summary>Phase of the complex sum of all ways, including the path delay from each way's offset.</summary>
    public static List<double> CombineWaysPhaseRad(
        IReadOnlyList<double> frequencyHz,
        params IReadOnlyList<(double OffsetCm, IReadOnlyList<double> SplDb, IReadOnlyList<double>? PhaseRad)> ways)
    {
        var result = new List<double>(frequencyHz.Count);
        for (var i = 0; i < frequencyHz.Count; i++)
        {
            var waveNumber = 2 * Math.PI * frequencyHz[i] / SpeedOfSound;
            var sum = Complex.Zero;
            foreach (var (offsetCm, splDb, phaseRad) in ways)
            {
                var phase = (phaseRad != null && i < phaseRad.Count ? phaseRad[i] : 0) - waveNumber * offsetCm / 100.0;
                sum += Complex.FromPolarCoordinates(Math.Pow(10, splDb[i] / 20), phase);
            }
            // The summation matches CombineWaysSpl exactly; Complex.Phase wraps the result into
            // (-π, π].
            result.Add(sum.Phase);
        }
        return result;
    }

    /// <summary>Per-frequency phase of the woofer and tweeter ways of a two-way design.</summary>
    public static (List<double> WooferRad, List<double> TweeterRad) TwoWayPhasesRad(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> wooferAcousticPhaseDeg,
        TwoWayCrossoverConfig twoWay,
        TweeterConfig tweeter,
        Func<double, Complex>? wooferZAt = null,
        Func<double, Complex>? tweeterZAt = null)
    {
        // Both filters are built once before the loop; the woofer builder also receives the
        // tweeter's nominal impedance.
        var wooferFilter = TwoWayWooferFilterComplex(twoWay, tweeter.ImpedanceOhms, wooferZAt);
        var tweeterFilter = TwoWayTweeterFilterComplex(twoWay, tweeter.ImpedanceOhms, tweeterZAt);
        var wooferPhase = new List<double>(frequencyHz.Count);
        var tweeterPhase = new List<double>(frequencyHz.Count);
        for (var i = 0; i < frequencyHz.Count; i++)
        {
            var f = frequencyHz[i];
            // Woofer acoustic phase comes in degrees and is converted; missing entries count as 0.
            // This sum is added, not multiplied as a complex value, so the woofer phase is not
            // wrapped while the tweeter phase is.
            var acousticRad = i < wooferAcousticPhaseDeg.Count ? wooferAcousticPhaseDeg[i] * Math.PI / 180.0 : 0;
            wooferPhase.Add(acousticRad + wooferFilter(f).Phase);
            tweeterPhase.Add((TweeterNaturalRolloffComplex(tweeter, f) * tweeterFilter(f)).Phase);
        }
        return (wooferPhase, tweeterPhase);
    }

    /// <summary>Per-frequency phase of the woofer, midrange and tweeter ways of a three-way design.</summary>
    public static (List<double> WooferRad, List<double> MidRad, List<double> TweeterRad) ThreeWayPhasesRad(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> wooferAcousticPhaseDeg,
        ThreeWayCrossoverConfig threeWay,
        MidrangeConfig midrange,
        TweeterConfig tweeter,
        double sharedEnclosureBoxVolumeLiters,
        Func<double, Complex>? wooferZAt = null,
        Func<double, Complex>? midZAt = null,
        Func<double, Complex>? tweeterZAt = null)
    {
        // Each branch builder receives both the mid and tweeter nominal impedances.
        var wooferFilter = ThreeWayWooferFilterComplex(threeWay, midrange.ImpedanceOhms, tweeter.ImpedanceOhms, wooferZAt);
        var midFilter = ThreeWayMidFilterComplex(threeWay, midrange.ImpedanceOhms, tweeter.ImpedanceOhms, midZAt);
        var tweeterFilter = ThreeWayTweeterFilterComplex(threeWay, midrange.ImpedanceOhms, tweeter.ImpedanceOhms, tweeterZAt);
        var wooferPhase = new List<double>(frequencyHz.Count);
        var midPhase = new List<double>(frequencyHz.Count);
        var tweeterPhase = new List<double>(frequencyHz.Count);
        for (var i = 0; i < frequencyHz.Count; i++)
        {
            var f = frequencyHz[i];
            var acousticRad = i < wooferAcousticPhaseDeg.Count ? wooferAcousticPhaseDeg[i] * Math.PI / 180.0 : 0;
            wooferPhase.Add(acousticRad + wooferFilter(f).Phase);
            // Mid and tweeter phases wrap through Complex.Phase because roll-off and filter are
            // multiplied first.
            midPhase.Add((MidrangeNaturalRolloffComplex(midrange, sharedEnclosureBoxVolumeLiters, f) * midFilter(f)).Phase);
            tweeterPhase.Add((TweeterNaturalRolloffComplex(tweeter, f) * tweeterFilter(f)).Phase);
        }
        return (wooferPhase, midPhase, tweeterPhase);
    }

    /// <summary>Signed area of the parallelogram spanned by (v1 - o) and (v2 - o).</summary>
    internal static double Cross((double X, double Y) o, (double X, double Y) v1, (double X, double Y) v2) =>
        (v1.X - o.X) * (v2.Y - o.Y) - (v1.Y - o.Y) * (v2.X - o.X);

    /// <summary>Geometry for an opening on the baffle wall.</summary>
    public readonly record struct BaffleOpening(
        string Kind,
        double DiameterCm,
        double FlangeDiameterCm,
        double OffsetXCm,
        double OffsetYCm,
        string Faceplate = "round",
        double FlatsCm = 0)
    {
        /// <summary>
        /// The larger of flange and cutout diameter, so a zero flange falls back to the cutout
        /// size.
        /// </summary>
        public double FrontDiameterCm => Math.Max(FlangeDiameterCm, DiameterCm);

        /// <summary>Half-extents of the faceplate outline.</summary>
        public (double HalfXCm, double HalfYCm) FrontHalfExtents =>
            FaceplateHalfExtents(Faceplate, FrontDiameterCm, FlatsCm);
    }

    public readonly partial record struct BafflePlacementResult(
        string Kind,
        double OffsetXCm,
        double OffsetYCm,
        double DiameterCm,
        double FlangeDiameterCm,
        bool WithinBounds,
        bool Overlapping,
        string Faceplate = "round",
        double FlatsCm = 0)
    {
        /// <summary>
        /// Same rule as the opening: a zero flange falls back to the cutout diameter.
        /// </summary>
        public double FrontDiameterCm => Math.Max(FlangeDiameterCm, DiameterCm);
    }
}
