/*
 * Computes frequency-domain models for tweeters, midranges and crossovers: phase from magnitude
 * via Bode's gain–phase integral, complex voice-coil impedances, absolute and power-limited SPL,
 * and the two-way system input impedance. Magnitudes become natural-log amplitude over log
 * frequency and go to BodePhaseRad, which integrates piecewise-constant slopes against the
 * closed-form weight from SignedBodeWeight and BodeWeightTail. SPL methods add a drive-voltage
 * offset to a measured or modelled level, then the crossover gain when enabled; the power-limited
 * variants rescale that SPL to the voltage that pushes rated power through the driver impedance.
 * Impedance paths prefer a measured curve, then the motional model, then a flat nominal value.
 * MinimumPhaseDeg caches on the curve, while MinimumPhaseRad memorises in a shared dictionary
 * under a lock.
 */
using System.Numerics;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

public partial class AcousticsEngine
{
    /// <summary>
    /// Complex impedance of a measured curve at each requested frequency.
    /// </summary>
    public static List<Complex> MeasuredImpedanceComplex(MeasuredCurve impedance, IReadOnlyList<double> frequencyHz)
    {
        // Each frequency is looked up independently through MeasuredImpedanceAt, so the output has
        // one entry per requested frequency, in the same order.
        return frequencyHz.Select(f => MeasuredImpedanceAt(impedance, f)).ToList();
    }

    /// <summary>
    /// Minimum-phase phase (degrees) of a measured <paramref name="curve"/>
    /// over its own frequency grid, cached on the curve.  Response curves
    /// are in dB; other curves are magnitudes and are converted to dB.
    /// </summary>
    public static List<double> MinimumPhaseDeg(MeasuredCurve curve, bool isResponse)
    {
        // The cache is reused whenever its length matches the curve's frequency count; the list
        // returned is the cached instance itself, so a caller that changes it changes the cache.
        if (curve.MinimumPhaseDegCache is { Count: var cached } existing && cached == curve.FrequencyHz.Count)
            return existing;
        int n = curve.FrequencyHz.Count;
        double[] u = new double[n];
        double[] a = new double[n];
        for (int i = 0; i < n; i++)
        {
            // u is natural-log frequency and a is natural-log amplitude (dB/20·ln 10), the units
            // BodePhaseRad expects; magnitudes are floored at 1e-6 (−120 dB) so zero or negative
            // values stay finite.
            u[i] = Math.Log(curve.FrequencyHz[i]);
            double dB = isResponse ? curve.Values[i] : 20.0 * Math.Log10(Math.Max(curve.Values[i], 1e-6));
            a[i] = dB / 20.0 * Math.Log(10.0);
        }
        // A response curve is taken to keep falling below its first sample at slope 2 in
        // ln-amplitude per ln-frequency, which is 12 dB/octave as for a second-order high-pass;
        // magnitude curves get a flat low tail.
        double lowTail = isResponse ? 2.0 : 0.0;
        double highTail = 0.0;
        // For magnitude curves the high tail is the ln-slope across the top octave, or across the
        // whole curve if it spans less, clamped to 0..1 (0 to 6 dB/octave). Example: 10 Ω at 10
        // kHz and 20 Ω at 20 kHz give ln 2 / ln 2 = 1.
        if (!isResponse && n >= 2)
        {
            double fMin = Math.Max(curve.FrequencyHz[^1] / 2.0, curve.FrequencyHz[0]);
            double levelAtFloor = InterpolateAtLogF(curve.FrequencyHz, curve.Values, fMin);
            double span = u[n - 1] - Math.Log(fMin);
            highTail = span > 0
                ? Math.Clamp((a[n - 1] - Math.Log(Math.Max(levelAtFloor, 1e-6))) / span, 0.0, 1.0)
                : 0.0;
        }
        // Phase is evaluated at the curve's own sample points and converted to degrees before it
        // is stored in the cache.
        var phase = BodePhaseRad(u, a, lowTail, highTail, u).Select(rad => rad * 180.0 / Math.PI).ToList();
        return curve.MinimumPhaseDegCache = phase;
    }

    /// <summary>
    /// Bode phase (rad) at <paramref name="atU"/> of the minimum-phase
    /// response whose log-magnitude <paramref name="a"/> is piecewise
    /// linear over <paramref name="u"/>, with slope <paramref name="lowTail"/>
    /// continued below u[0] and <paramref name="highTail"/> past the last
    /// sample.
    /// </summary>
    internal static double[] BodePhaseRad(
        double[] u, double[] a, double lowTail, double highTail, IReadOnlyList<double> atU)
    {
        int n = u.Length;
        var slopes = new double[Math.Max(n - 1, 0)];
        for (int i = 0; i < n - 1; i++)
        {
            // Intervals of zero or negative width get slope 0 instead of dividing by zero; u must
            // have at least one entry, since u[0] is read for every evaluation point.
            double du = u[i + 1] - u[i];
            slopes[i] = du > 0 ? (a[i + 1] - a[i]) / du : 0.0;
        }
        var phase = new double[atU.Count];
        for (int p = 0; p < atU.Count; p++)
        {
            // With slope constant per interval, the Bode integral (1/π)∫ dA/du · ln coth(|u−u0|/2)
            // du becomes slope times the difference of the antiderivative W at the interval ends;
            // wPrev carries W at the left end so each W is computed once.
            double wPrev = SignedBodeWeight(u[0] - atU[p]);
            // The low tail spans −∞ to u[0], where W(−∞) = −π²/4, so it contributes
            // lowTail·(W(u[0]−u0) + π²/4).
            double acc = lowTail * (wPrev + 2.0 * (Math.PI * Math.PI / 8.0));
            for (int i = 0; i < n - 1; i++)
            {
                double wNext = SignedBodeWeight(u[i + 1] - atU[p]);
                acc += slopes[i] * (wNext - wPrev);
                wPrev = wNext;
            }
            // The high tail runs from the last sample to +∞, where W is +π²/4. Check: a slope of 1
            // everywhere gives (π²/2)/π = π/2, i.e. 90°, as for a steady 6 dB/octave rise.
            acc += highTail * (2.0 * (Math.PI * Math.PI / 8.0) - wPrev);
            phase[p] = acc / Math.PI;
        }
        return phase;
    }

    /// <summary>
    /// Minimum phase in radians for an arbitrary dB function: it samples the function on an
    /// extended log grid, fits tail slopes, checks the shared memory, then integrates through
    /// BodePhaseRad at the requested frequencies.
    /// </summary>
    public static List<double> MinimumPhaseRad(Func<double, double> levelDb, IReadOnlyList<double> frequencyHz)
    {
        List<double> result = Enumerable.Repeat(0.0, frequencyHz.Count).ToList();
        if (frequencyHz.Count == 0)
        {
            return result;
        }

        // Non-positive frequencies are left out of the grid; if none is positive, the grid is
        // anchored at 1 Hz.
        double lowestFrequency = frequencyHz.Where(f => f > 0).DefaultIfEmpty(1.0).Min();
        // The grid is padded three decades on each side so most of the integral is covered by
        // sampled data. Example: inputs of 20 Hz–20 kHz give 0.02 Hz to 20 MHz in semitone steps,
        // about 360 points plus the inputs.
        double padded = lowestFrequency / 1e3;
        double highest = frequencyHz.Max() * 1e3;

        var grid = new SortedSet<double>(frequencyHz.Where(f => f > 0))
        {
            padded,
            highest,
        };
        // Steps of 2^(1/12) are one semitone; the SortedSet drops duplicates and keeps the grid
        // ascending, as BodePhaseRad requires.
        for (double frequency = padded; frequency <= highest; frequency *= Math.Pow(2.0, 1.0 / 12.0))
        {
            grid.Add(frequency);
        }

        var levels = grid.ToArray();
        var logFrequency = levels.Select(f => Math.Log(f)).ToArray();
        var xi = levels.Select(f => levelDb(f) / 20.0 * Math.Log(10.0)).ToArray();
        // A response that is zero dB everywhere has zero minimum phase.
        if (xi.All(x => Math.Abs(x) < 1e-12))
        {
            return result;
        }

        // The key combines the sampled grid, its levels and the requested frequencies; on a hit
        // the stored array is copied with ToList, so callers cannot alter the memorised values.
        var key = new MinimumPhaseKey(
            levels,
            xi,
            frequencyHz.ToArray());
        lock (MinimumPhaseMemory)
        {
            if (MinimumPhaseMemory.TryGetValue(key, out var memorised))
            {
                return memorised.ToList();
            }
        }

        // Tail slopes are fitted over the first and last 12 grid steps, one octave where the grid
        // is in semitones, or over the whole grid when it has fewer points; a single-point grid
        // gives zero slopes.
        int slopeIndex = Math.Min(12, levels.Length - 1);
        double lowTail = slopeIndex > 0
            ? (xi[slopeIndex] - xi[0]) / (logFrequency[slopeIndex] - logFrequency[0])
            : 0.0;
        double highTail = slopeIndex > 0
            ? (xi[^1] - xi[^(slopeIndex + 1)])
            / (logFrequency[^1] - logFrequency[^(slopeIndex + 1)])
            : 0.0;

        // Evaluation points use ln(max(f, 1e-9)), so a zero or negative requested frequency maps
        // to a very low point instead of producing NaN.
        var result2 = BodePhaseRad(
            logFrequency,
            xi,
            lowTail,
            highTail,
            frequencyHz.Select(f => Math.Log(Math.Max(f, 1e-9))).ToList());
        // The computation runs outside the lock, so concurrent misses on the same key each compute
        // and the last write wins; once 64 entries are reached, the whole memory is cleared rather
        // than a single entry evicted.
        lock (MinimumPhaseMemory)
        {
            if (MinimumPhaseMemory.Count >= 64)
            {
                MinimumPhaseMemory.Clear();
            }

            MinimumPhaseMemory[key] = result2;
        }

        return result2.ToList();
    }

    /// <summary>The Bode weight function, odd in t, built from the closed-form tail.</summary>
    private static double SignedBodeWeight(double t) =>
        Math.Sign(t) * (2.0 * (Math.PI * Math.PI / 8.0) - BodeWeightTail(Math.Abs(t)));

    /// <summary>The closed-form tail of the Bode weight function for t &gt; 0:
    /// a power series for small t and a series in e^(−t) otherwise.</summary>
    public static double BodeWeightTail(double t)
    {
        const double QuarterPiSquared = Math.PI * Math.PI / 4.0;
        // For t ≤ 0 the tail is the full integral ∫₀^∞ ln coth(s/2) ds = π²/4, which makes
        // SignedBodeWeight(0) zero, as an odd function needs.
        if (t <= 0.0)
        {
            return QuarterPiSquared;
        }

        // Near zero, e^(−t) approaches 1 and the series below converges slowly, so small t uses
        // π²/4 minus a power series for ∫₀^t ln coth(s/2) ds, whose leading terms t − t·ln(t/2)
        // come from ln coth(s/2) ≈ −ln(s/2).
        if (t < 0.5)
        {
            double t2 = t * t;
            double ln = t - t * Math.Log(t / 2.0) + (t * t2) / 36.0 - (7.0 * t * t2 * t2) / 7200.0 + (62.0 * t * t2 * t2 * t2) / 1.27008e+06;
            return QuarterPiSquared - ln;
        }
        {
            // ln coth(s/2) = 2Σ e^(−ks)/k over odd k, and integrating from t to ∞ gives 2Σ
            // e^(−kt)/k²; term holds y^k. With y ≤ e^(−0.5), increments fall below 1e-17 long
            // before the 400 cap.
            double y = Math.Exp(-t);
            double y2 = y * y, term = y, sum = 0.0;
            for (int k = 1; k < 400; k += 2)
            {
                double increment = term / ((double)k * (double)k);
                sum += increment;
                if (increment < 1e-17)
                {
                    break;
                }

                term *= y2;
            }
            return 2.0 * sum;
        }
    }

    public static List<double> UnwrapDegrees(IReadOnlyList<double> phaseDeg)
    {
        var unwrapped = new List<double>(phaseDeg.Count);
        double offset = 0.0;
        for (int i = 0; i < phaseDeg.Count; i++)
        {
            if (i > 0)
            {
                // Each sample is shifted by the multiple of 360° that brings it closest to the
                // previous unwrapped value. Example: 170°, −170° gives a step of −340°,
                // Round(−0.94) = −1, offset +360, output 170°, 190°.
                double step = phaseDeg[i] + offset - unwrapped[i - 1];
                // Math.Round rounds midpoints to even, so a step of exactly ±180° is left
                // unshifted.
                offset -= 360.0 * Math.Round(step / 360.0);
            }
            unwrapped.Add(phaseDeg[i] + offset);
        }
        return unwrapped;
    }

    /// <summary>
    /// Linear-in-log-frequency interpolation.  Clamps outside the measured
    /// range; NaN when there is no sample.
    /// </summary>
    internal static double InterpolateAtLogF(IReadOnlyList<double> frequencyHz, IReadOnlyList<double> values, double atHz)
    {
        // Only indices present in both lists are used; frequencies must be positive and ascending
        // for the binary search and the log ratio.
        int last = Math.Min(frequencyHz.Count, values.Count) - 1;
        if (last < 0)
        {
            return double.NaN;
        }

        if (atHz <= frequencyHz[0])
        {
            return values[0];
        }

        if (atHz >= frequencyHz[last])
        {
            return values[last];
        }
        // Binary search for the interval [lo,hi] with frequencyHz[lo] <= atHz <= frequencyHz[hi].
        int lo = 0, hi = last;
        // The loop keeps frequencyHz[lo] ≤ atHz < frequencyHz[hi], which the clamps above make
        // true at the start, so the log denominator stays positive.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (frequencyHz[mid] <= atHz)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        // Example: 0 at 100 Hz and 10 at 1 kHz give 5 at 316 Hz, the logarithmic midpoint.
        double fraction = Math.Log(atHz / frequencyHz[lo]) / Math.Log(frequencyHz[hi] / frequencyHz[lo]);
        return values[lo] + (values[hi] - values[lo]) * fraction;
    }

    public static List<double> TweeterSplDbAbsolute(
        TweeterConfig tweeter,
        TwoWayCrossoverConfig twoWay,
        double voltageRms,
        IReadOnlyList<double> frequencyHz)
    {
        // The offset is relative to 2.83 V, e.g. 5.66 V gives +6.02 dB; a measured response gets
        // only this offset, so it is treated as already at the 2.83 V level.
        double druveAdj = 20.0 * Math.Log10(Math.Max(voltageRms, 1e-6) / 2.83);
        double absoluteSensitivity = tweeter.SensitivityDb + druveAdj;
        // In Network mode the filter gets the tweeter's complex impedance at these frequencies;
        // other modes pass null. The filter is built even when the crossover is disabled, but it
        // is only applied when Enabled is set.
        var druve = TwoWayTweeterFilter(
            twoWay,
            tweeter.ImpedanceOhms,
            twoWay.Mode == CrossoverMode.Network ? ImpedanceLookup(frequencyHz, TweeterImpedanceComplex(tweeter, frequencyHz)) : null);
        var result = new List<double>(frequencyHz.Count);
        foreach (double frequency in frequencyHz)
        {
            // Without a measured curve, the tweeter is modelled as its sensitivity plus a
            // second-order Butterworth high-pass at Fs.
            double levelDb = tweeter.MeasuredResponse is { } measured
                ? MeasuredLevelDb(measured, frequency) + druveAdj
                : absoluteSensitivity + ButterworthFilterGainDb(frequency, tweeter.Fs, 2, highpass: true);
            double totalDb = twoWay.Enabled ? druve(frequency) : 0.0;
            result.Add(levelDb + totalDb);
        }
        return result;
    }

    public static List<double> TweeterMolPowerLimitedDb(
        TweeterConfig tweeter,
        TwoWayCrossoverConfig twoWay,
        double voltageRms,
        IReadOnlyList<double> frequencyHz)
    {
        var ideal = TweeterSplDbAbsolute(tweeter, twoWay, voltageRms, frequencyHz);
        // The reference resistance is Re when positive, otherwise the nominal impedance.
        double nominalReferenceOhms = tweeter.Re is > 0 ? tweeter.Re.Value : tweeter.ImpedanceOhms;
        var impedance = TweeterImpedanceOhms(tweeter, frequencyHz);
        var result = new List<double>(frequencyHz.Count);
        for (int i = 0; i < frequencyHz.Count; i++)
        {
            // sqrt(P/R) is the current that dissipates the rated power in the reference
            // resistance; times |Z(f)|, it is the voltage that draws that current at f. Example:
            // 50 W, R = 6 Ω and |Z| = 6 Ω give 17.3 V.
            double excursionVoltage = nominalReferenceOhms > 0
                ? impedance[i] * Math.Sqrt(Math.Max(tweeter.PowerHandlingWatts, 0.0) / nominalReferenceOhms)
                : 0.0;
            // Adding 20·log10(limit/drive) rescales the SPL from the drive voltage to the limit
            // voltage: 17.3 V against 2.83 V adds 15.7 dB. A zero limit voltage is floored at −240
            // dB.
            double bandLimitDb = 20.0 * Math.Log10(Math.Max(excursionVoltage / Math.Max(voltageRms, 1e-6), 1e-12));
            result.Add(ideal[i] + bandLimitDb);
        }
        return result;
    }

    public static (double Fc, double Qtc)? MidrangeBoxFcQtc(MidrangeConfig midrange, double sharedEnclosureBoxVolumeLiters)
    {
        // Vas and the box volume must be in the same units, because only their ratio is used.
        double boxLiters = midrange.SeparateBoxEnabled ? midrange.BoxVolumeLiters : sharedEnclosureBoxVolumeLiters;
        if (boxLiters <= 0 || midrange.Vas is not > 0 || midrange.Qes is not > 0 || midrange.Qms is not > 0)
        {
            return null;
        }

        // Qts is the parallel combination of Qes and Qms; both Fs and Qts scale by sqrt(1 +
        // Vas/Vb). Example: Fs 60 Hz, Vas 10 L, box 2.5 L gives ratio 4 and factor 2.236, so Fc ≈
        // 134 Hz, and Qts 0.4 becomes Qtc ≈ 0.89.
        double qTotal = 1.0 / (1.0 / midrange.Qes.Value + 1.0 / midrange.Qms.Value);
        double vas = midrange.Vas.Value;
        double ratio = vas / boxLiters;
        return (
            Fc: midrange.Fs * Math.Sqrt(1.0 + ratio),
            Qtc: qTotal * Math.Sqrt(1.0 + ratio));
    }

    public static List<double> MidrangeSplDbAbsolute(
        MidrangeConfig midrange,
        ThreeWayCrossoverConfig threeWay,
        double voltageRms,
        IReadOnlyList<double> frequencyHz,
        double sharedEnclosureBoxVolumeLiters)
    {
        double druveAdj = 20.0 * Math.Log10(Math.Max(voltageRms, 1e-6) / 2.83);
        double absoluteSensitivity = midrange.SensitivityDb + druveAdj;
        // This mirrors the tweeter path through ThreeWayMidFilter; in Network mode it gets the
        // midrange's box-aware complex impedance.
        var filter = ThreeWayMidFilter(
            threeWay,
            midrange.ImpedanceOhms,
            8.0,
            threeWay.Mode == CrossoverMode.Network ? ImpedanceLookup(frequencyHz, MidrangeImpedanceComplex(midrange, frequencyHz, sharedEnclosureBoxVolumeLiters)) : null);
        var result = new List<double>(frequencyHz.Count);
        foreach (double frequency in frequencyHz)
        {
            // Without a measured curve, the level is the sensitivity plus
            // MidrangeNaturalRolloffDb.
            double levelDb = midrange.MeasuredResponse is { } measured
                ? MeasuredLevelDb(measured, frequency) + druveAdj
                : absoluteSensitivity + MidrangeNaturalRolloffDb(midrange, sharedEnclosureBoxVolumeLiters, frequency);
            double filterDb = threeWay.Enabled ? filter(frequency) : 0.0;
            result.Add(levelDb + filterDb);
        }
        return result;
    }

    public static double MidrangeNaturalRolloffDb(MidrangeConfig midrange, double sharedEnclosureBoxVolumeLiters, double f)
    {
        var box = MidrangeBoxFcQtc(midrange, sharedEnclosureBoxVolumeLiters);
        // A measured response is normalised by subtracting its passband average, so it reads near
        // 0 dB in the passband like the modelled rolloffs; that passband is found from the box Fc
        // when box data exist, else from Fs. Without measurements it uses the sealed-box
        // second-order response at Fc and Qtc, or a second-order Butterworth at Fs.
        return midrange.MeasuredResponse is { } measured
            ? MeasuredLevelDbWithoutOffset(measured, f) - MeasuredPassbandDb(measured, box?.Fc ?? midrange.Fs)
            : box is { } corner
                ? SecondOrderFilterGainDb(f, corner.Fc, corner.Qtc, true)
                : ButterworthFilterGainDb(f, midrange.Fs, 2, true);
    }

    public static double MeasuredPassbandDb(MeasuredCurve measured, double cornerHz)
    {
        // The window runs from two to four octaves above the corner, floored at 1 Hz; a 134 Hz
        // corner gives 536–2144 Hz. Values pair with frequencies by index, and an empty window
        // falls back to the curve's maximum.
        double from = 4.0 * Math.Max(cornerHz, 1.0);
        double to = 16.0 * Math.Max(cornerHz, 1.0);
        var plateau = measured.FrequencyHz
            .Select((f, i) => (f, db: measured.Values[i]))
            .Where(p => p.f >= from && p.f <= to)
            .Select(p => p.db)
            .ToList();
        return plateau.Count > 0 ? plateau.Average() : measured.Values.Max();
    }

    public static List<double> MidrangeMolPowerLimitedDb(
        MidrangeConfig midrange,
        ThreeWayCrossoverConfig threeWay,
        double voltageRms,
        IReadOnlyList<double> frequencyHz,
        double sharedEnclosureBoxVolumeLiters)
    {
        var ideal = MidrangeSplDbAbsolute(midrange, threeWay, voltageRms, frequencyHz, sharedEnclosureBoxVolumeLiters);
        double nominalReferenceOhms = midrange.Re is > 0 ? midrange.Re.Value : midrange.ImpedanceOhms;
        // This is the same power-limit rescaling as TweeterMolPowerLimitedDb, using the box-aware
        // midrange impedance magnitude.
        var impedance = MidrangeImpedanceOhms(midrange, frequencyHz, sharedEnclosureBoxVolumeLiters);
        var result = new List<double>(frequencyHz.Count);
        for (int i = 0; i < frequencyHz.Count; i++)
        {
            double excursionVoltage = nominalReferenceOhms > 0
                ? impedance[i] * Math.Sqrt(Math.Max(midrange.PowerHandlingWatts, 0.0) / nominalReferenceOhms)
                : 0.0;
            double bandLimitDb = 20.0 * Math.Log10(Math.Max(excursionVoltage / Math.Max(voltageRms, 1e-6), 1e-12));
            result.Add(ideal[i] + bandLimitDb);
        }
        return result;
    }

    /// <summary>
    /// Complex voice-coil impedance of the tweeter: the measured curve when
    /// present, otherwise the Thiele–Small motional model, otherwise the flat
    /// nominal impedance.
    /// </summary>
    public static List<Complex> TweeterImpedanceComplex(TweeterConfig tweeter, IReadOnlyList<double> frequencyHz)
    {
        if (tweeter.MeasuredImpedance is { } measured)
        {
            return MeasuredImpedanceComplex(measured, frequencyHz);
        }

        if (!tweeter.HasRealImpedanceModel)
        {
            return frequencyHz.Select(_ => new Complex(tweeter.ImpedanceOhms, 0.0)).ToList();
        }

        // The null-forgiving reads require HasRealImpedanceModel to be true only when Re, Le, Qes
        // and Qms are all set; Le is passed in mH.
        return MotionalImpedanceComplex(tweeter.Fs, tweeter.Re!.Value, tweeter.Le!.Value, tweeter.Qes!.Value, tweeter.Qms!.Value, frequencyHz);
    }

    /// <summary>
    /// Complex voice-coil impedance of the midrange, including the stiffening
    /// effect of its sealed box when one applies.
    /// </summary>
    public static List<Complex> MidrangeImpedanceComplex(MidrangeConfig midrange, IReadOnlyList<double> frequencyHz, double sharedEnclosureBoxVolumeLiters)
    {
        if (midrange.MeasuredImpedance is { } measured)
        {
            return MeasuredImpedanceComplex(measured, frequencyHz);
        }

        if (!midrange.HasRealImpedanceModel)
        {
            return frequencyHz.Select(_ => new Complex(midrange.ImpedanceOhms, 0.0)).ToList();
        }

        // A sealed box stiffens the cone: the same TS branch, moved to the
        // box resonance and with its Q values scaled by f_c/f_s.
        if (MidrangeBoxFcQtc(midrange, sharedEnclosureBoxVolumeLiters) is { } box)
        {
            // Example: Fc/Fs = 2.236 multiplies both Qes and Qms by 2.236, so their ratio, and
            // with it the peak resistance Re·Qms/Qes, is unchanged while the peak moves to Fc.
            double mass = box.Fc / midrange.Fs;
            return MotionalImpedanceComplex(box.Fc, midrange.Re!.Value, midrange.Le!.Value, midrange.Qes!.Value * mass, midrange.Qms!.Value * mass, frequencyHz);
        }
        return MotionalImpedanceComplex(midrange.Fs, midrange.Re!.Value, midrange.Le!.Value, midrange.Qes!.Value, midrange.Qms!.Value, frequencyHz);
    }

    private static List<Complex> MotionalImpedanceComplex(double fs, double re, double leMh, double qes, double qms, IReadOnlyList<double> frequencyHz)
    {
        // Le is converted from mH to H. Re·Qms/Qes is the motional peak at fs, where the divider
        // is exactly 1; for example, Re 6, Qms 3 and Qes 0.5 add 36 Ω, about 42 Ω in total
        // ignoring Le.
        double le = leMh / 1000.0;
        double branchResistance = re * qms / qes;
        var result = new List<Complex>(frequencyHz.Count);
        foreach (double frequency in frequencyHz)
        {
            // The frequency is floored at 1e-6 Hz so that fs/f stays finite.
            double f = Math.Max(frequency, 1e-6);
            double omega = 2.0 * Math.PI * f;
            var coil = new Complex(0.0, omega * le);
            // Away from fs the imaginary part grows in proportion to Qms, so a higher Qms gives a
            // narrower impedance peak.
            var divider = new Complex(1.0, qms * (f / fs - fs / f));
            var motional = branchResistance / divider;
            result.Add(re + coil + motional); // Re + jωLe + motional branch
        }
        return result;
    }

    /// <summary>
    /// |Z| in ohms over the frequency grid.
    /// </summary>
    public static List<double> TweeterImpedanceOhms(TweeterConfig tweeter, IReadOnlyList<double> frequencyHz)
        => TweeterImpedanceComplex(tweeter, frequencyHz).Select(z => z.Magnitude).ToList();

    /// <summary>
    /// This returns the magnitude of MidrangeImpedanceComplex; the phase is dropped.
    /// </summary>
    public static List<double> MidrangeImpedanceOhms(MidrangeConfig midrange, IReadOnlyList<double> frequencyHz, double sharedEnclosureBoxVolumeLiters)
        => MidrangeImpedanceComplex(midrange, frequencyHz, sharedEnclosureBoxVolumeLiters).Select(z => z.Magnitude).ToList();

    /// <summary>
    /// Input impedance magnitudes (ohms) of the woofer branch, the tweeter
    /// branch and the whole system as the amplifier sees it, or null when
    /// the crossover mode has no electrical network to evaluate.
    /// </summary>
    public static (List<double> WooferOhms, List<double> TweeterOhms, List<double> Ohms)? SystemImpedanceOhms(
        SimulationResult result,
        TweeterConfig tweeter,
        TwoWayCrossoverConfig twoWay,
        IReadOnlyList<double> frequencyHz)
    {
        // Network mode passes each driver's impedance through its user-defined network; the
        // woofer's impedance is rebuilt from the simulated magnitude and phase in degrees.
        if (twoWay.Mode == CrossoverMode.Network)
        {
            var tweeterImpedance = TweeterImpedanceComplex(tweeter, frequencyHz);
            var wooferOhms = new List<double>(frequencyHz.Count);
            var tweeterOhms = new List<double>(frequencyHz.Count);
            var systemOhms = new List<double>(frequencyHz.Count);
            // The loop stops at the shorter of the grid and the simulated impedance;
            // ImpedancePhaseDeg must have at least as many entries as ImpedanceOhms.
            for (int i = 0; i < frequencyHz.Count && i < result.ImpedanceOhms.Count; i++)
            {
                var wooferCoil = Complex.FromPolarCoordinates(result.ImpedanceOhms[i], result.ImpedancePhaseDeg[i] * Math.PI / 180.0);
                // Item2 of EvaluateNetwork is taken as the branch input impedance; both branches
                // hang on the same amplifier terminals, so the system load is their parallel
                // combination.
                var wooferInput = EvaluateNetwork(twoWay.WooferNetwork, frequencyHz[i], wooferCoil).Item2;
                var tweeterInput = EvaluateNetwork(twoWay.TweeterNetwork, frequencyHz[i], tweeterImpedance[i]).Item2;
                wooferOhms.Add(wooferInput.Magnitude);
                tweeterOhms.Add(tweeterInput.Magnitude);
                systemOhms.Add(ParallelImpedance(wooferInput, tweeterInput).Magnitude);
            }
            return (wooferOhms, tweeterOhms, systemOhms);
        }

        // Modes other than Network and PassiveLc return null, as does PassiveLc without effective
        // components.
        if (twoWay.Mode != CrossoverMode.PassiveLc)
        {
            return null;
        }

        if (EffectivePassiveComponents(twoWay, tweeter.ImpedanceOhms) is not { } components)
        {
            return null;
        }

        var (seriesInductor, shuntCapacitorUf, seriesCapacitor, shuntInductorMh, wooferPad, tweeterPad) = components;
        var tweeterCoils = TweeterImpedanceComplex(tweeter, frequencyHz);
        var wooferBranchOhms = new List<double>(frequencyHz.Count);
        var tweeterBranchOhms = new List<double>(frequencyHz.Count);
        var totalOhms = new List<double>(frequencyHz.Count);
        for (int i = 0; i < frequencyHz.Count && i < result.ImpedanceOhms.Count; i++)
        {
            double f = Math.Max(frequencyHz[i], 1e-6);
            double omega = 2.0 * Math.PI * f;
            var wooferImpedance = Complex.FromPolarCoordinates(result.ImpedanceOhms[i], result.ImpedancePhaseDeg[i] * Math.PI / 180.0);
            // The L-pads are applied to each driver's load before the filter sections see it.
            var wooferLoad = ApplyLPad(wooferImpedance, wooferPad);
            var tweeterLoad = ApplyLPad(tweeterCoils[i], tweeterPad);
            var seriesLowPass = SeriesInductorZ(omega, seriesInductor);
            // Without a shunt capacitor this is a first-order low-pass; with one, the capacitor's
            // reactance −j/(ωC), with µF converted to F, sits in parallel with the load. Example:
            // 10 µF at 1 kHz is about −j15.9 Ω.
            Complex wooferBranch = shuntCapacitorUf is { } capacitorUf
                ? seriesLowPass + ParallelImpedance(new Complex(0.0, -1.0 / (omega * (capacitorUf * 1e-6))), wooferLoad)
                : seriesLowPass + wooferLoad;
            var seriesHighPass = SeriesCapacitorZ(omega, seriesCapacitor);
            // This mirrors the woofer branch with a series capacitor and an optional shunt
            // inductor of jωL, with mH converted to H; 0.5 mH at 1 kHz is about j3.14 Ω.
            Complex tweeterBranch = shuntInductorMh is { } inductorMh
                ? seriesHighPass + ParallelImpedance(new Complex(0.0, omega * (inductorMh / 1000.0)), tweeterLoad)
                : seriesHighPass + tweeterLoad;
            wooferBranchOhms.Add(wooferBranch.Magnitude);
            tweeterBranchOhms.Add(tweeterBranch.Magnitude);
            totalOhms.Add(ParallelImpedance(wooferBranch, tweeterBranch).Magnitude);
        }
        return (wooferBranchOhms, tweeterBranchOhms, totalOhms);
    }
}
