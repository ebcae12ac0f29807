/*
 * Estimates loudspeaker behaviour from driver parameters and crossover settings. A three-way
 * system's impedance is computed either through configured networks or through passive LC sections
 * with L-pads. Per-driver SPL curves are summed as complex pressures shifted by path offsets, and
 * an acoustic centre's extra path length is derived from baffle and room coordinates. Crossover
 * transfer functions (Butterworth, Linkwitz-Riley or fixed-Q sections) feed the off-axis lobing
 * sweep. Passive part values come from first- or second-order formulas, and
 * EffectivePassiveComponents computes those automatic values before deciding whether per-part
 * overrides replace them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SpeakerBoxDesigner.Services;

using SpeakerBoxDesigner.Models;

public partial class AcousticsEngine
{
    // Branch and system impedance of a 3-way crossover; null when the mode has no network or no passive parts are available.
    public static (List<double> WooferOhms, List<double> MidOhms, List<double> TweeterOhms, List<double> Ohms)? SystemImpedanceOhmsThreeWay(
        SimulationResult result,
        MidrangeConfig midrange,
        TweeterConfig tweeter,
        ThreeWayCrossoverConfig threeWay,
        IReadOnlyList<double> frequencyHz,
        double sharedEnclosureBoxVolumeLiters)
    {
        if (threeWay.Mode == CrossoverMode.Network)
        {
            // Network mode: each branch is its network loaded by the driver impedance.
            var midZ = MidrangeImpedanceComplex(midrange, frequencyHz, sharedEnclosureBoxVolumeLiters);
            var twZ = TweeterImpedanceComplex(tweeter, frequencyHz);
            var wooferMag = new List<double>(frequencyHz.Count);
            var midMag = new List<double>(frequencyHz.Count);
            var tweeterMag = new List<double>(frequencyHz.Count);
            var systemMag = new List<double>(frequencyHz.Count);
            // The loop stops at the shorter of the frequency grid and the woofer result, so the
            // output lists can be shorter than frequencyHz. ImpedancePhaseDeg, midZ and twZ are
            // indexed alongside it.
            for (var i = 0; i < frequencyHz.Count && i < result.ImpedanceOhms.Count; i++)
            {
                // Rebuilds the woofer's complex impedance from magnitude and phase in degrees. For
                // example, 8 Ω at 90° becomes 0 + 8j Ω.
                var wooferZ = Complex.FromPolarCoordinates(result.ImpedanceOhms[i], result.ImpedancePhaseDeg[i] * Math.PI / 180.0);
                // Only the second element of EvaluateNetwork's result is used, as the branch
                // impedance seen from the amplifier.
                var wooferBranch = EvaluateNetwork(threeWay.WooferNetwork, frequencyHz[i], wooferZ).Item2;
                var midBranch = EvaluateNetwork(threeWay.MidNetwork, frequencyHz[i], midZ[i]).Item2;
                var tweeterBranch = EvaluateNetwork(threeWay.TweeterNetwork, frequencyHz[i], twZ[i]).Item2;

                wooferMag.Add(wooferBranch.Magnitude);
                midMag.Add(midBranch.Magnitude);
                tweeterMag.Add(tweeterBranch.Magnitude);
                // The three branches are combined pairwise with ParallelImpedance to give the load
                // on the amplifier.
                systemMag.Add(ParallelImpedance(ParallelImpedance(wooferBranch, midBranch), tweeterBranch).Magnitude);
            }

            return (wooferMag, midMag, tweeterMag, systemMag);
        }

        // Any mode other than Network or PassiveLc yields null.
        if (threeWay.Mode != CrossoverMode.PassiveLc) return default;
        var effectiveComponents = EffectivePassiveThreeWayComponents(
            threeWay,
            midrange.ImpedanceOhms,
            tweeter.ImpedanceOhms);
        // When the passive part set cannot be resolved, there is nothing to model, and null is
        // returned.
        if (effectiveComponents is null) return default;
        var (wooferL, wooferC, midHpC, midHpL, midLpL, midLpC, tweeterC, tweeterL, wooferPad, midPad, tweeterPad) = effectiveComponents.Value;

        var midZComplex = MidrangeImpedanceComplex(midrange, frequencyHz, sharedEnclosureBoxVolumeLiters);
        var twZComplex = TweeterImpedanceComplex(tweeter, frequencyHz);
        var mid = new List<double>(frequencyHz.Count);
        var tweeterOut = new List<double>(frequencyHz.Count);
        var woof = new List<double>(frequencyHz.Count);
        var sys = new List<double>(frequencyHz.Count);

        for (var i = 0; i < frequencyHz.Count && i < result.ImpedanceOhms.Count; i++)
        {
            // Flooring the frequency at 1e-6 Hz keeps ω positive, so the capacitor reactance
            // -1/(ωC) never divides by zero at 0 Hz.
            var impedanceAngularFrequency = 2.0 * Math.PI * Math.Max(frequencyHz[i], 0.000001);
            var wooferImpedanceComplex = Complex.FromPolarCoordinates(
                result.ImpedanceOhms[i],
                result.ImpedancePhaseDeg[i] * Math.PI / 180.0);
            // Each pad is applied to its driver first, so every crossover section below sees the
            // pad-loaded driver rather than the bare one.
            var wLpadZ = ApplyLPad(wooferImpedanceComplex, wooferPad);
            var midDriverZ = ApplyLPad(midZComplex[i], midPad);
            var twDriverZ = ApplyLPad(twZComplex[i], tweeterPad);

            // Woofer low-pass: series L, optional shunt C across the driver
            var zWooferLeg = SeriesInductorZ(impedanceAngularFrequency, wooferL);
            // Capacitance is given in µF, hence the 1e-6 factor. For example, 10 µF at 1 kHz (ω ≈
            // 6283) gives about -15.9j Ω.
            var wooferLowpassBranch = wooferC is { } wCap
                ? zWooferLeg + ParallelImpedance(new Complex(0, -1.0 / (impedanceAngularFrequency * (wCap * 1e-6))), wLpadZ)
                : zWooferLeg + wLpadZ;

            // Tweeter high-pass: series C, optional shunt L across the driver
            var zTwArm = SeriesCapacitorZ(impedanceAngularFrequency, tweeterC);
            // Inductance is given in mH, hence the division by 1000. For example, 0.5 mH at 1 kHz
            // gives about 3.14j Ω.
            var tweeterHighpassBranch = tweeterL is { } tL
                ? zTwArm + ParallelImpedance(new Complex(0, impedanceAngularFrequency * (tL / 1000.0)), twDriverZ)
                : zTwArm + twDriverZ;

            // Midrange low-pass section: series L, optional shunt C across the driver
            var zMidLpArm = SeriesInductorZ(impedanceAngularFrequency, midLpL);
            // The mid low-pass is built first because the high-pass section's shunt inductor sits
            // across this whole low-pass section, not just the driver.
            var zMidLowpass = midLpC is { } midCap
                ? zMidLpArm + ParallelImpedance(new Complex(0, -1.0 / (impedanceAngularFrequency * (midCap * 1e-6))), midDriverZ)
                : zMidLpArm + midDriverZ;

            // Midrange high-pass section ahead of it: series C, optional shunt L
            var zMidHpArm = SeriesCapacitorZ(impedanceAngularFrequency, midHpC);
            var midBandpassBranch = midHpL is { } mL
                ? zMidHpArm + ParallelImpedance(new Complex(0, impedanceAngularFrequency * (mL / 1000.0)), zMidLowpass)
                : zMidHpArm + zMidLowpass;

            woof.Add(wooferLowpassBranch.Magnitude);
            mid.Add(midBandpassBranch.Magnitude);
            tweeterOut.Add(tweeterHighpassBranch.Magnitude);
            // Mirrors the Network path: the passive branches are combined in parallel for the
            // system curve.
            sys.Add(ParallelImpedance(ParallelImpedance(wooferLowpassBranch, midBandpassBranch), tweeterHighpassBranch).Magnitude);
        }

        return (woof, mid, tweeterOut, sys);
    }

    /// <summary>
    /// Takes the value in mH and returns a short (zero impedance) when the part is null, zero,
    /// negative or NaN, because the negated comparison also rejects NaN. For example, 1 mH at ω =
    /// 6283 gives 6.28j Ω.
    /// </summary>
    private static Complex SeriesInductorZ(double w, double? mh)
    {
        if (!mh.HasValue || !(mh.Value > 0.0)) return Complex.Zero;

        return new Complex(0, w * mh.Value / 1000.0);
    }

    /// <summary>
    /// Takes the value in µF. A missing or non-positive capacitor is treated as a straight wire
    /// (zero impedance), not an open circuit. For example, 10 µF at ω = 6283 gives about -15.9j Ω.
    /// </summary>
    private static Complex SeriesCapacitorZ(double w, double? uf)
    {
        if (!uf.HasValue || !(uf.Value > 0.0)) return Complex.Zero;

        return new Complex(0, -1.0 / (w * uf.Value * 1e-6));
    }

    /// <summary>
    /// Without a pad, the driver impedance passes through unchanged. With one, the result is Series
    /// + (Shunt ∥ driver). For example, 3 Ω series and 8 Ω shunt on an 8 Ω resistive driver give 3
    /// + 4 = 7 Ω.
    /// </summary>
    private static Complex ApplyLPad(Complex driverZ, (double Series, double Shunt)? lpad)
    {
        if (lpad is not { } p) return driverZ;

        // L-pad: series resistor followed by a shunt resistor across the driver.
        return new Complex(p.Series, 0) + ParallelImpedance(new Complex(p.Shunt, 0), driverZ);
    }

    // Sensitivity from the reference efficiency (112 dB + 10*log10(eta0)) plus the power drawn at the drive voltage.
    public static double? EstimateSensitivityDb(double fs, double vasLiters, double qes, double reOhms, double voltageRms = 2.83)
    {
        // Each parameter sits in a denominator or a logarithm, so a non-positive value yields null
        // instead of a number.
        if (fs <= 0 || vasLiters <= 0 || qes <= 0 || reOhms <= 0)
        {
            return null;
        }

        var vasCubicMeters = vasLiters / 1000.0;
        // The value held in sd is the reference efficiency named in the method comment,
        // 4π²·fs³·Vas/(c³·Qes), with Vas in cubic metres.
        var sd = 4.0 * Math.PI * Math.PI / Math.Pow(SpeedOfSound, 3) * Math.Pow(fs, 3) * vasCubicMeters / qes;
        var spl = 112.0 + 10.0 * Math.Log10(Math.Max(sd, 1e-12));

        // This is the power into Re at the drive voltage. 2.83 V into 8 Ω is about 1 W and adds
        // about 0 dB, while into 4 Ω it is 2 W and adds about 3 dB.
        var incidentW = voltageRms * voltageRms / reOhms;
        var loaded = spl + 10.0 * Math.Log10(Math.Max(incidentW, 1e-9));

        // Results outside 70 to 105 dB are rejected as null. NaN also fails this comparison, so it
        // returns null as well.
        if (!(loaded >= 70 && loaded <= 105))
        {
            return null;
        }

        return loaded;
    }

    /// <summary>
    /// The woofer is the phase reference. The tweeter is rotated by 2π·f·offset/c radians, so the
    /// variable named timeDelayOffsetSeconds actually holds an angle. Both SPL lists must have at
    /// least as many entries as frequencyHz.
    /// </summary>
    public static List<double> CombineTwoWaySpl(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> wooferSplDb,
        IReadOnlyList<double> tweeterSplDb,
        double offsetCm)
    {
        var offsetMeters = offsetCm / 100.0;
        var result = new List<double>(frequencyHz.Count);
        for (var i = 0; i < frequencyHz.Count; i++)
        {
            var frequencyHzAt = frequencyHz[i];
            var timeDelayOffsetSeconds = 2.0 * Math.PI * frequencyHzAt * offsetMeters / SpeedOfSound;
            // Converts dB to linear pressure amplitude with 10^(dB/20). Two equal 90 dB sources in
            // phase sum to twice the pressure, giving about 96.02 dB.
            var wooferPressure = Math.Pow(10.0, wooferSplDb[i] / 20.0);
            var tweeterPressure = Math.Pow(10.0, tweeterSplDb[i] / 20.0);
            var realPart = wooferPressure + tweeterPressure * Math.Cos(timeDelayOffsetSeconds);
            var imagePart = tweeterPressure * Math.Sin(timeDelayOffsetSeconds);
            var magnitude = Math.Sqrt(realPart * realPart + imagePart * imagePart);
            // The 1e-6 floor keeps a full cancellation at -120 dB instead of negative infinity.
            result.Add(20.0 * Math.Log10(Math.Max(magnitude, 1e-6)));
        }

        return result;
    }

    /// <summary>
    /// A general form of CombineTwoWaySpl: each source is rotated by its own offset. Sources [(0,
    /// woofer), (offset, tweeter)] reproduce the two-way result. With no sources the magnitude is
    /// zero, so every point is floored at -120 dB.
    /// </summary>
    public static List<double> CombineMultiWaySpl(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<(double OffsetCm, IReadOnlyList<double> SplDb)> sources)
    {
        var result = new List<double>(frequencyHz.Count);
        for (var i = 0; i < frequencyHz.Count; i++)
        {
            var frequencyHzAt = frequencyHz[i];
            var realPart = 0.0;
            var imagePart = 0.0;
            foreach (var (offsetCm, splDb) in sources)
            {
                var timeDelayOffsetSeconds = 2.0 * Math.PI * frequencyHzAt * (offsetCm / 100.0) / SpeedOfSound;
                var pressure = Math.Pow(10.0, splDb[i] / 20.0);
                realPart += pressure * Math.Cos(timeDelayOffsetSeconds);
                imagePart += pressure * Math.Sin(timeDelayOffsetSeconds);
            }

            var magnitude = Math.Sqrt(realPart * realPart + imagePart * imagePart);
            result.Add(20.0 * Math.Log10(Math.Max(magnitude, 1e-6)));
        }

        return result;
    }

    /// <summary>
    /// Returns, in cm, how much farther the listener is from the way's acoustic centre than from
    /// the speaker reference point. A positive value means the centre is farther away.
    /// </summary>
    public static double AcousticCenterPathDifferenceCm(
        double baffleAXCm,
        double baffleAYCm,
        double baffleBXCm,
        double baffleBYCm,
        double speakerXCm,
        double speakerYCm,
        double speakerZCm,
        double listenerXCm,
        double listenerYCm,
        double listenerZCm,
        bool baffleFacesListener)
    {
        // Any non-finite coordinate gives 0, meaning no offset, instead of propagating NaN.
        if (!double.IsFinite(baffleAXCm) || !double.IsFinite(baffleAYCm) ||
            !double.IsFinite(baffleBXCm) || !double.IsFinite(baffleBYCm) ||
            !double.IsFinite(speakerXCm) || !double.IsFinite(speakerYCm) || !double.IsFinite(speakerZCm) ||
            !double.IsFinite(listenerXCm) || !double.IsFinite(listenerYCm) || !double.IsFinite(listenerZCm))
        {
            return 0.0;
        }

        // The way's offset on the baffle face: across it (horizontal) and up it (vertical).
        var acrossBaffleCm = baffleBXCm - baffleAXCm;
        // The Y difference is negated, so a point with a smaller baffle Y counts as higher up.
        var upBaffleCm = -(baffleBYCm - baffleAYCm);

        var acrossDx = 1.0;
        var acrossDy = 0.0;

        // When the baffle does not face the listener, the across-baffle direction stays world +X.
        if (baffleFacesListener)
        {
            var srcToListenerX = listenerXCm - speakerXCm;
            var srcToListenerY = listenerYCm - speakerYCm;
            var directLen = Math.Sqrt(srcToListenerX * srcToListenerX + srcToListenerY * srcToListenerY);
            // The baffle faces the listener, so its horizontal runs square to the listening line.
            // If the listener is directly above or below the speaker in plan, the default +X
            // direction is kept.
            if (directLen > PolygonGeometryEpsilon)
            {
                // This takes the plan-view perpendicular (dy, -dx) of the unit listening
                // direction. For a listener straight along +Y, across is +X; for one along +X,
                // across is -Y.
                acrossDx = srcToListenerY / directLen;
                acrossDy = -srcToListenerX / directLen;
            }
        }

        // Acoustic center in world coordinates
        var centerWorldXCm = speakerXCm + acrossBaffleCm * acrossDx;
        var centerWorldYCm = speakerYCm + acrossBaffleCm * acrossDy;
        var centerWorldZCm = speakerZCm + upBaffleCm;

        var pathViaCenter = Distance3D(listenerXCm, listenerYCm, listenerZCm, centerWorldXCm, centerWorldYCm, centerWorldZCm);
        var pathDirect = Distance3D(listenerXCm, listenerYCm, listenerZCm, speakerXCm, speakerYCm, speakerZCm);
        return pathViaCenter - pathDirect;
    }

    private static double Distance3D(double x1, double y1, double z1, double x2, double y2, double z2)
    {
        var deltaXCm = x2 - x1;
        var deltaYCm = y2 - y1;
        var deltaZCm = z2 - z1;
        return Math.Sqrt(deltaXCm * deltaXCm + deltaYCm * deltaYCm + deltaZCm * deltaZCm);
    }

    // Second-order section with quality factor q, s = j x, x = f/fc.
    private static Complex SecondOrderFilterComplex(double x, double q, bool highpass)
    {
        var s = Complex.ImaginaryOne * x;
        var den = s * s + s / q + Complex.One;
        if (!highpass) return Complex.One / den;
        var num = s * s;
        return num / den;
    }

    /// <summary>
    /// At x = 1 both outputs have magnitude 1/√2, about -3 dB. The high-pass leads by 90° and the
    /// low-pass lags by 45° relative to it.
    /// </summary>
    private static Complex FirstOrderFilterComplex(double x, bool highpass)
    {
        var s = Complex.ImaginaryOne * x;
        var den = Complex.One + s;
        if (!highpass) return Complex.One / den;
        return s / den;
    }

    private static Complex ButterworthFilterComplex(double x, int order, bool highpass)
    {
        // Orders are clamped to 1 to 8, so 0 acts as first order and 10 acts as eighth order.
        order = Math.Clamp(order, 1, 8);
        var result = Complex.One;
        var sectionCount = order / 2;
        for (var k = 0; k < sectionCount; k++)
        {
            // This is the Butterworth pole Q, 1/(2·sin((2k+1)π/(2n))). Order 2 gives 0.7071; order
            // 4 gives sections of about 1.3066 and 0.5412.
            var q = 1.0 / (2.0 * Math.Sin((2 * k + 1) * Math.PI / (2.0 * order)));
            result *= SecondOrderFilterComplex(x, q, highpass);
        }

        // An odd order adds one first-order stage after the order/2 biquads; for example, order 3
        // is one biquad plus one first-order stage.
        if (order % 2 == 1)
        {
            result *= FirstOrderFilterComplex(x, highpass);
        }

        return result;
    }

    private static Complex CrossoverFilterComplex(
        double f,
        double fcHz,
        int order,
        bool highpass,
        CrossoverAlignment alignment,
        double customQ)
    {
        // With no valid crossover or frequency, the high-pass passes nothing and the low-pass
        // passes everything.
        if (fcHz <= 0 || f <= 0)
        {
            return highpass ? Complex.Zero : Complex.One;
        }

        order = Math.Clamp(order, 1, 8);
        var x = f / fcHz;

        // Butterworth alignment and odd orders use the Butterworth product of sections.
        if (alignment == CrossoverAlignment.Butterworth || order % 2 != 0)
        {
            return ButterworthFilterComplex(x, order, highpass);
        }

        if (alignment == CrossoverAlignment.LinkwitzRiley)
        {
            // Linkwitz-Riley of order n is a squared Butterworth of order n/2.
            var lr = ButterworthFilterComplex(x, order / 2, highpass);
            return lr * lr;
        }

        // Any other alignment cascades order/2 identical sections at the Q from ResolveCrossoverQ.
        var q = ResolveCrossoverQ(alignment, customQ);

        var sec = SecondOrderFilterComplex(x, q, highpass);
        var result = Complex.One;
        for (var i = 0; i < order / 2; i++)
        {
            result *= sec;
        }

        return result;
    }

    public static (List<double> FrequencyHz, List<double> SplDb) LobingSplDbAtAngle(
        double spacingCm,
        double fcHz,
        int order,
        CrossoverAlignment alignment,
        double customQ,
        double angleDeg,
        double tweeterDelayMs = 0.0,
        bool wooferInverted = false,
        bool tweeterInverted = false)
    {
        // Frequencies spaced log-evenly between 200 and 20000 Hz.
        var freqs = new List<double>(150);
        for (var i = 0; i < 150; i++)
        {
            // i = 0 gives 200 Hz and i = 149 gives 200·100 = 20000 Hz, so the 150 points span two
            // decades.
            freqs.Add(200.0 * Math.Pow(100.0, i / 149.0));
        }

        var spl = new List<double>(150);
        foreach (var f in freqs)
        {
            spl.Add(LobingSplDbAt(f, spacingCm, fcHz, order, alignment, customQ, angleDeg, tweeterDelayMs, wooferInverted, tweeterInverted));
        }

        return (freqs, spl);
    }

    public static double LobingSplDbAt(
        double freqHz,
        double spacingCm,
        double fcHz,
        int order,
        CrossoverAlignment alignment,
        double customQ,
        double angleDeg,
        double tweeterDelayMs = 0.0,
        bool wooferInverted = false,
        bool tweeterInverted = false)
    {
        // Both sides share the same frequency, order, alignment and Q, so the sum shows only how
        // the pair interacts.
        var wooferFilter = CrossoverFilterComplex(freqHz, fcHz, order, highpass: false, alignment, customQ);
        var tweeterFilter = CrossoverFilterComplex(freqHz, fcHz, order, highpass: true, alignment, customQ);
        // Inverting polarity negates the filter, which is a 180° rotation.
        if (wooferInverted)
        {
            wooferFilter = -wooferFilter;
        }
        if (tweeterInverted)
        {
            tweeterFilter = -tweeterFilter;
        }

        // The path difference is spacing·sin(angle), so on axis (0°) there is none and only the
        // filters and the delay shape the sum.
        var delta = spacingCm / 100.0 * Math.Sin(angleDeg * Math.PI / 180.0);
        var phase = 2.0 * Math.PI * freqHz * delta / SpeedOfSound;
        // A positive delay lags the tweeter. For example, 0.1 ms at 1 kHz gives -0.2π rad, which
        // is -36°.
        var tweeterDelayPhase = -2.0 * Math.PI * freqHz * (tweeterDelayMs / 1000.0);

        // Both filters have unit passband gain, so 0 dB means a flat sum. For second-order
        // Butterworth at x = 1, the low-pass is -jq and the high-pass is +jq, so they cancel to
        // the -120 dB floor. Inverting the tweeter gives 2q ≈ 1.414, which is +3 dB.
        var sum = wooferFilter + tweeterFilter * Complex.FromPolarCoordinates(1.0, phase + tweeterDelayPhase);
        return 20.0 * Math.Log10(Math.Max(sum.Magnitude, 1e-6));
    }

    public static (double WooferL_mH, double? WooferC_uF, double TweeterC_uF, double? TweeterL_mH,
        (double Series, double Shunt)? WooferLpadOhms, (double Series, double Shunt)? TweeterLpadOhms)?
        PassiveCrossoverComponents(
            double fcHz,
            int order,
            double wooferImpedanceOhms,
            double tweeterImpedanceOhms,
            double wooferAttenuationDb = 0.0,
            double tweeterAttenuationDb = 0.0,
            CrossoverAlignment alignment = CrossoverAlignment.Butterworth,
            double customQ = 0.7071)
    {
        // Only first and second order are supported, with positive frequency and impedances.
        // Anything else yields null.
        if (fcHz <= 0 || wooferImpedanceOhms <= 0 || tweeterImpedanceOhms <= 0 || order != 1 && order != 2)
        {
            return default;
        }

        var wooferLpad = LPadComponents(wooferImpedanceOhms, wooferAttenuationDb);
        var tweeterLpad = LPadComponents(tweeterImpedanceOhms, tweeterAttenuationDb);

        var angularFrequency = 2.0 * Math.PI * fcHz;
        // First order ignores alignment and Q. With 8 Ω at 2 kHz (ω ≈ 12566), this gives L ≈ 0.637
        // mH and C ≈ 9.95 µF.
        if (order == 1)
        {
            // First order: series inductor on the woofer, series capacitor on the tweeter.
            var wooferL = wooferImpedanceOhms / angularFrequency;
            var tweeterC = 1.0 / (angularFrequency * tweeterImpedanceOhms);
            // Henries are scaled to mH (×1000) and farads to µF (×1e6) to match the override
            // fields.
            return (wooferL * 1000.0, null, tweeterC * 1_000_000.0, null, wooferLpad, tweeterLpad);
        }

        var q = ResolveCrossoverQ(alignment, customQ);

        // Second order: inductors and capacitors scaled by the alignment's Q.
        var wooferL2 = wooferImpedanceOhms / (q * angularFrequency);
        var wooferC = q / (angularFrequency * wooferImpedanceOhms);
        var tweeterC2 = q / (angularFrequency * tweeterImpedanceOhms);
        var tweeterL = tweeterImpedanceOhms / (q * angularFrequency);

        return (
            wooferL2 * 1000.0,
            wooferC * 1_000_000.0,
            tweeterC2 * 1_000_000.0,
            tweeterL * 1000.0,
            wooferLpad,
            tweeterLpad
        );
    }

    public static (double? WooferLPartMh, double? WooferCPartUf, double? TweeterCPartUf, double? TweeterLPartMh,
        (double Series, double Shunt)? WooferLpadOhms, (double Series, double Shunt)? TweeterLpadOhms)?
        EffectivePassiveComponents(TwoWayCrossoverConfig twoWay, double tweeterImpedanceOhms)
    {
        var auto = PassiveCrossoverComponents(
            twoWay.FrequencyHz,
            twoWay.Order,
            twoWay.WooferImpedanceOhms,
            tweeterImpedanceOhms,
            twoWay.WooferAttenuationDb,
            twoWay.TweeterAttenuationDb,
            twoWay.Alignment,
            twoWay.CustomQ);
        // The automatic set is computed first. If it fails, for example because of order 3 or a
        // zero frequency, null is returned even when custom parts are enabled.
        if (auto is not { } a)
        {
            return default;
        }

        // Outside PassiveLc mode, or with the custom flag off, the automatic values are returned
        // unchanged.
        if (!UsesCustomParts(twoWay.Mode, twoWay.UseCustomComponents))
        {
            return (a.WooferL_mH, a.WooferC_uF, a.TweeterC_uF, a.TweeterL_mH, a.WooferLpadOhms, a.TweeterLpadOhms);
        }

        // From here, each part comes only from its override. An excluded or non-positive override
        // becomes null and does not fall back to the automatic value.
        var wooferL = Part(twoWay.IncludeWooferInductorOverride, twoWay.WooferInductorMhOverride);

        var wooferC = Part(twoWay.IncludeWooferCapacitorOverride, twoWay.WooferCapacitorUfOverride);

        var tweeterC = Part(twoWay.IncludeTweeterCapacitorOverride, twoWay.TweeterCapacitorUfOverride);

        var tweeterL = Part(twoWay.IncludeTweeterInductorOverride, twoWay.TweeterInductorMhOverride);

        var wooferLpad = Pad(twoWay.IncludeWooferLPadOverride, twoWay.WooferLPadSeriesOhmsOverride, twoWay.WooferLPadShuntOhmsOverride);

        var tweeterLpad = Pad(twoWay.IncludeTweeterLPadOverride, twoWay.TweeterLPadSeriesOhmsOverride, twoWay.TweeterLPadShuntOhmsOverride);

        return (wooferL, wooferC, tweeterC, tweeterL, wooferLpad, tweeterLpad);
    }

    private static bool UsesCustomParts(CrossoverMode mode, bool useCustomComponents)
        => mode == CrossoverMode.PassiveLc && useCustomComponents;

    private static Func<double, double> NetworkFilter(
        PassiveNetwork network,
        Func<double, Complex>? driverZAt,
        double nominalOhms)
    {
        return f =>
        {
            // The nominal impedance is used only when no lookup is supplied. It is floored at 0.1
            // Ω resistive so the gain calculation never sees a zero load.
            var driverZ = driverZAt?.Invoke(f) ?? new Complex(Math.Max(nominalOhms, 0.1), 0.0);

            return NetworkGainDb(network, f, driverZ);
        };
    }

    // Driver impedance lookup on a frequency grid: nearest sample, no interpolation.
    public static Func<double, Complex> ImpedanceLookup(IReadOnlyList<double> frequencyHz, IReadOnlyList<Complex> impedance)
    {
        return f =>
        {
            var n = Math.Min(frequencyHz.Count, impedance.Count);

            // With no samples, the lookup falls back to a resistive 8 Ω.
            if (n == 0) return new Complex(8, 0);
            // Nearest frequency sample.
            var lo = 0;
            var hi = n - 1;
            // This binary search assumes frequencyHz ascends. For a grid [100, 200, 400] and f =
            // 260, lo ends at 1 and hi at 2, and since 60 < 140 it returns impedance[1].
            while (hi - lo > 1)
            {
                var mid = (lo + hi) / 2;
                if (frequencyHz[mid] <= f)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            // Ties go to the lower sample, and frequencies outside the grid take the nearest end.
            // A single sample is returned for every f.
            return Math.Abs(frequencyHz[hi] - f) < Math.Abs(frequencyHz[lo] - f) ? impedance[hi] : impedance[lo];
        };
    }

    // EQ bands that apply in the given crossover mode.
    public static IReadOnlyList<EqBand> EqBandsFor(CrossoverMode mode, List<EqBand> bands)
    {
        // PassiveLc keeps all bands, Network keeps none, and any other mode keeps only bands with
        // positive DepthDb.
        IReadOnlyList<EqBand> effective = mode switch
        {
            CrossoverMode.PassiveLc => bands,
            CrossoverMode.Network => Array.Empty<EqBand>(),
            _ => bands.Where(b => b.DepthDb > 0).ToList(),
        };

        return effective;
    }

    private static double? Part(bool include, double? value)
    {
        // A part counts only when it is included and strictly positive. Anything else means the
        // part is absent.
        return include && value.HasValue && value.Value > 0 ? value : null;
    }

    private static (double Series, double Shunt)? Pad(bool include, double? seriesOhms, double? shuntOhms)
    {
        // The series resistor may be 0 Ω, but the shunt must be positive. NaN fails both checks.
        if (!include || !seriesOhms.HasValue || !(seriesOhms.Value >= 0)
            || !shuntOhms.HasValue || !(shuntOhms.Value > 0))
        {
            return null;
        }

        return (seriesOhms.Value, shuntOhms.Value);
    }

    /// <summary>
    /// Values are returned in base units, without the mH or µF scaling used by
    /// PassiveCrossoverComponents. For example, 8 Ω at 2 kHz, order 1, gives about 6.37e-4. Any
    /// order other than 1 uses the second-order formulas.
    /// </summary>
    private static (double LOrCfirst_mH, double? CApply) LowpassSectionComponents(double fcHz, int order, double impedanceOhms, double q)
    {
        var angularFrequency = 2.0 * Math.PI * fcHz;
        if (order == 1)
        {
            return (impedanceOhms / angularFrequency, null);
        }

        return (impedanceOhms / (q * angularFrequency), q / (angularFrequency * impedanceOhms));
    }

    /// <summary>
    /// The roles mirror the low-pass section: order 1 returns only the series capacitor 1/(ωR);
    /// higher orders return C = q/(ωR) and shunt L = R/(qω).
    /// </summary>
    private static (double LOrCfirst_mH, double? CApply) HighpassSectionComponents(double fcHz, int order, double impedanceOhms, double q)
    {
        var angularFrequency = 2.0 * Math.PI * fcHz;
        if (order == 1)
        {
            return (1.0 / (angularFrequency * impedanceOhms), null);
        }

        return (q / (angularFrequency * impedanceOhms), impedanceOhms / (q * angularFrequency));
    }
}
