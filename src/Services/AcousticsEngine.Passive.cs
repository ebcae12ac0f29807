/*
 * Sizes passive crossover parts and L-pad resistors from crossover frequencies, filter order,
 * alignment and driver impedances. It also computes the complex voltage transfer of passive
 * lowpass, highpass and bandpass ladders driving a resistive load. The per-driver filter builders
 * check the crossover mode in a fixed order: Network mode first, then passive parts (computed or
 * entered by the user), and otherwise the ideal crossover response. Each builder returns a
 * function from frequency to dB, to be evaluated later. The attenuation helpers walk the same mode
 * checks to report each branch's pad level, and circuit parts and elements are reduced to complex
 * impedances at an angular frequency.
 */
using System.Numerics;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

public partial class AcousticsEngine
{
    /// <summary>
    /// Part values of a passive three-way crossover (inductors in mH, capacitors in µF)
    /// plus the L-pad resistors per branch. Only 1st and 2nd order sections are supported.
    /// </summary>
    public static (double WooferInductorMh, double? WooferCapacitorUf,
        double MidHighpassCapacitorUf, double? MidHighpassInductorMh,
        double MidLowpassInductorMh, double? MidLowpassCapacitorUf,
        double TweeterCapacitorUf, double? TweeterInductorMh,
        (double Series, double Shunt)? WooferLPad,
        (double Series, double Shunt)? MidLPad,
        (double Series, double Shunt)? TweeterLPad)?
        PassiveThreeWayCrossoverComponents(
            double lowMidFcHz, double midHighFcHz, int order,
            double wooferImpedanceOhms, double midImpedanceOhms, double tweeterImpedanceOhms,
            double wooferAttenuationDb = 0, double midAttenuationDb = 0, double tweeterAttenuationDb = 0,
            CrossoverAlignment alignment = CrossoverAlignment.Butterworth, double customQ = 0.7071)
    {
        // Any non-positive frequency or impedance, or an order other than 1 or 2, gives null for
        // the whole result rather than a partial set of parts. Attenuations are not checked here,
        // because LPadComponents already returns null for a level of zero or below.
        if (lowMidFcHz <= 0 || midHighFcHz <= 0 || wooferImpedanceOhms <= 0 || midImpedanceOhms <= 0
            || tweeterImpedanceOhms <= 0 || (order != 1 && order != 2))
            return null;

        // One Q is resolved once and shared by all four filter sections, so every section uses the
        // same alignment.
        var q = ResolveCrossoverQ(alignment, customQ);
        // The woofer gets only a lowpass at the low-mid frequency, and the tweeter only a highpass
        // at the mid-high frequency. The midrange gets both sections, each sized against the mid
        // impedance: a highpass at low-mid and a lowpass at mid-high.
        var (wooferL, wooferC) = LowpassSectionComponents(lowMidFcHz, order, wooferImpedanceOhms, q);
        var (tweeterC, tweeterL) = HighpassSectionComponents(midHighFcHz, order, tweeterImpedanceOhms, q);
        var (midHpC, midHpL) = HighpassSectionComponents(lowMidFcHz, order, midImpedanceOhms, q);
        var (midLpL, midLpC) = LowpassSectionComponents(midHighFcHz, order, midImpedanceOhms, q);
        // Each pad is sized against its own driver's impedance. A branch with no attenuation
        // requested gets a null pad.
        var wooferPad = LPadComponents(wooferImpedanceOhms, wooferAttenuationDb);
        var midPad = LPadComponents(midImpedanceOhms, midAttenuationDb);
        var tweeterPad = LPadComponents(tweeterImpedanceOhms, tweeterAttenuationDb);

        // The section helpers' values are scaled by 1000 and 1e6 to give the mH and µF promised by
        // the return type. Pads are passed through unscaled, in ohms.
        return (wooferL * 1000, wooferC * 1e6,
            midHpC * 1e6, midHpL * 1000,
            midLpL * 1000, midLpC * 1e6,
            tweeterC * 1e6, tweeterL * 1000,
            wooferPad, midPad, tweeterPad);
    }

    /// <summary>
    /// Series and shunt resistors of an L-pad that attenuates by the given dB while
    /// keeping the impedance seen by the source equal to the driver's.
    /// </summary>
    public static (double Series, double Shunt)? LPadComponents(double impedanceOhms, double attenuationDb)
    {
        // Zero or negative attenuation means no pad, so null is returned instead of a series
        // resistor of 0 and an infinite shunt.
        if (impedanceOhms <= 0 || attenuationDb <= 0) return null;
        // For example, 8 Ω and 6 dB give a ratio of about 0.501, a series resistor of about 3.99 Ω
        // and a shunt of about 8.03 Ω. The shunt in parallel with the driver is then about 4.01 Ω,
        // so the source still sees about 8 Ω in total.
        var ratio = Math.Pow(10, -attenuationDb / 20);
        var series = impedanceOhms * (1 - ratio);
        var shunt = impedanceOhms * ratio / (1 - ratio);
        return (series, shunt);
    }

    /// <summary>
    /// Attenuation of an L-pad: a series resistor feeding the shunt resistor in
    /// parallel with the load impedance.
    /// </summary>
    public static double EquivalentLPadAttenuationDb(double seriesOhms, double shuntOhms, double impedanceOhms)
    {
        // A missing load or shunt counts as no pad, which is 0 dB.
        if (impedanceOhms <= 0 || shuntOhms <= 0) return 0;
        // The shunt resistor and the driver form the lower leg of a voltage divider. A negative
        // series value is treated as 0.
        var rLoad = shuntOhms * impedanceOhms / (shuntOhms + impedanceOhms);
        var ratio = rLoad / (Math.Max(seriesOhms, 0) + rLoad);
        // The clamp keeps the logarithm finite, capping the reported attenuation at 120 dB.
        ratio = Math.Clamp(ratio, 1e-6, 1.0);
        return -20 * Math.Log10(ratio);
    }

    /// <summary>
    /// Gives the magnitude in dB of the single-section lowpass below, so the two always agree.
    /// </summary>
    public static double PassiveLowpassGainDb(double f, double? seriesMh, double? shuntUf, double loadOhms)
        => Db(PassiveLowpassComplex(f, seriesMh, shuntUf, loadOhms));

    /// <summary>
    /// With no series inductor, or at zero frequency, the section passes the signal unchanged,
    /// which is a gain of 1 (0 dB). The optional shunt capacitor sits in parallel with the
    /// resistive load, and the gain is the divider ratio of load over series plus load.
    /// </summary>
    public static Complex PassiveLowpassComplex(double f, double? seriesMh, double? shuntUf, double loadOhms)
    {
        if (seriesMh is not > 0 || loadOhms <= 0 || f <= 0) return Complex.One;
        var w = 2 * Math.PI * f;
        var zSeries = new Complex(0, w * seriesMh.Value / 1000);
        Complex zLoad = loadOhms;
        if (shuntUf is > 0)
            zLoad = ParallelImpedance(new Complex(0, -1 / (w * shuntUf.Value * 1e-6)), zLoad);
        return zLoad / (zSeries + zLoad);
    }

    /// <summary>
    /// Flooring the magnitude at 1e-15 turns a zero response into -300 dB instead of negative
    /// infinity.
    /// </summary>
    private static double Db(Complex h) => 20 * Math.Log10(Math.Max(h.Magnitude, 1e-15));

    /// <summary>
    /// Gives the dB magnitude of the bandpass ladder below.
    /// </summary>
    public static double PassiveBandpassGainDb(double f, double? hpSeriesUf, double? hpShuntMh,
        double? lpSeriesMh, double? lpShuntUf, double loadOhms)
        => Db(PassiveBandpassComplex(f, hpSeriesUf, hpShuntMh, lpSeriesMh, lpShuntUf, loadOhms));

    /// <summary>
    /// The ladder is modelled as one chain: series capacitor, shunt inductor, series inductor,
    /// shunt capacitor, then the load. Any part that is null or not positive is left out. Zero
    /// frequency gives zero output, since the series capacitor blocks DC.
    /// </summary>
    public static Complex PassiveBandpassComplex(double f, double? hpSeriesUf, double? hpShuntMh,
        double? lpSeriesMh, double? lpShuntUf, double loadOhms)
    {
        if (f <= 0) return Complex.Zero;
        if (loadOhms <= 0) return Complex.One;
        var w = 2 * Math.PI * f;
        Complex load = loadOhms;
        // The lowpass is solved first, because its input impedance is the load that the highpass
        // section sees.
        var lpLoad = lpShuntUf is > 0
            ? ParallelImpedance(new Complex(0, -1 / (w * lpShuntUf.Value * 1e-6)), load)
            : load;
        var lpInput = (lpSeriesMh is > 0 ? new Complex(0, w * lpSeriesMh.Value / 1000) : Complex.Zero) + lpLoad;
        // The shunt inductor is placed in parallel with the whole lowpass input, not with the bare
        // driver, so the loading between the two sections is kept.
        var hpLoad = hpShuntMh is > 0
            ? ParallelImpedance(new Complex(0, w * hpShuntMh.Value / 1000), lpInput)
            : lpInput;
        var hpSeries = hpSeriesUf is > 0
            ? new Complex(0, -1 / (w * hpSeriesUf.Value * 1e-6))
            : Complex.Zero;
        // The total gain is the highpass divider times the lowpass divider. This is exact because
        // the lowpass input voltage equals the highpass output voltage.
        return hpLoad / (hpSeries + hpLoad) * (lpLoad / lpInput);
    }

    /// <summary>
    /// Gives the dB magnitude of the single-section highpass below.
    /// </summary>
    public static double PassiveHighpassGainDb(double f, double? seriesUf, double? shuntMh, double loadOhms)
        => Db(PassiveHighpassComplex(f, seriesUf, shuntMh, loadOhms));

    /// <summary>
    /// The check order matters. Zero frequency returns zero output even when no series capacitor is
    /// present, while a missing capacitor at any positive frequency passes the signal unchanged.
    /// </summary>
    public static Complex PassiveHighpassComplex(double f, double? seriesUf, double? shuntMh, double loadOhms)
    {
        if (f <= 0) return Complex.Zero;
        if (seriesUf is not > 0 || loadOhms <= 0) return Complex.One;
        var w = 2 * Math.PI * f;
        var zSeries = new Complex(0, -1 / (w * seriesUf.Value * 1e-6));
        Complex zLoad = loadOhms;
        if (shuntMh is > 0)
            zLoad = ParallelImpedance(new Complex(0, w * shuntMh.Value / 1000), zLoad);
        return zLoad / (zSeries + zLoad);
    }

    /// <summary>
    /// Builds the woofer's frequency-to-dB response. Network mode goes first, then passive parts
    /// when custom parts are in use, and otherwise the ideal lowpass at the crossover frequency.
    /// </summary>
    public static Func<double, double> TwoWayWooferFilter(TwoWayCrossoverConfig twoWay,
        double tweeterImpedanceOhms, Func<double, Complex>? wooferZAt = null)
    {
        if (twoWay.Mode == CrossoverMode.Network)
            return NetworkFilter(twoWay.WooferNetwork, wooferZAt, twoWay.WooferImpedanceOhms);
        if (UsesCustomParts(twoWay.Mode, twoWay.UseCustomComponents)
            && EffectivePassiveComponents(twoWay, tweeterImpedanceOhms) is { } parts)
        {
            // The woofer load is read here, once, when the function is built. Later calls do not
            // read it from the configuration again.
            var load = twoWay.WooferImpedanceOhms;
            // The first tuple item is used as the series inductor in mH and the second as the
            // shunt capacitor in µF.
            return f => PassiveLowpassGainDb(f, parts.Item1, parts.Item2, load);
        }
        return f => CrossoverFilterGainDb(f, twoWay.FrequencyHz, twoWay.Order, false,
            twoWay.Alignment, twoWay.CustomQ);
    }

    /// <summary>
    /// Uses the same branch order as the woofer filter, but the passive load here is the tweeter
    /// impedance passed by the caller, not a value taken from the configuration.
    /// </summary>
    public static Func<double, double> TwoWayTweeterFilter(TwoWayCrossoverConfig twoWay,
        double tweeterImpedanceOhms, Func<double, Complex>? tweeterZAt = null)
    {
        if (twoWay.Mode == CrossoverMode.Network)
            return NetworkFilter(twoWay.TweeterNetwork, tweeterZAt, tweeterImpedanceOhms);
        if (UsesCustomParts(twoWay.Mode, twoWay.UseCustomComponents)
            && EffectivePassiveComponents(twoWay, tweeterImpedanceOhms) is { } parts)
        {
            // The third and fourth tuple items are the tweeter's series capacitor and shunt
            // inductor.
            return f => PassiveHighpassGainDb(f, parts.Item3, parts.Item4, tweeterImpedanceOhms);
        }
        return f => CrossoverFilterGainDb(f, twoWay.FrequencyHz, twoWay.Order, true,
            twoWay.Alignment, twoWay.CustomQ);
    }

    // Pad attenuation of a branch: the nominal pad level unless custom parts are used,
    // in which case it follows from the chosen L-pad resistors.
    public static double EffectiveWooferAttenuationDb(TwoWayCrossoverConfig twoWay)
    {
        // Network mode reports no pad attenuation at all. Without custom parts, the nominal level
        // is used. With custom parts, the level is worked out from the entered resistors, and no
        // pad gives 0 dB.
        if (twoWay.Mode == CrossoverMode.Network) return 0;
        if (!UsesCustomParts(twoWay.Mode, twoWay.UseCustomComponents))
            return PadLevelDb(twoWay.Mode, twoWay.WooferAttenuationDb);
        var pad = Pad(twoWay.IncludeWooferLPadOverride,
            twoWay.WooferLPadSeriesOhmsOverride, twoWay.WooferLPadShuntOhmsOverride);
        return pad is { } p
            ? EquivalentLPadAttenuationDb(p.Series, p.Shunt, twoWay.WooferImpedanceOhms)
            : 0;
    }

    /// <summary>
    /// Follows the same three steps as the woofer version, but uses the impedance passed in for the
    /// tweeter.
    /// </summary>
    public static double EffectiveTweeterAttenuationDb(TwoWayCrossoverConfig twoWay, double tweeterImpedanceOhms)
    {
        if (twoWay.Mode == CrossoverMode.Network) return 0;
        if (!UsesCustomParts(twoWay.Mode, twoWay.UseCustomComponents))
            return PadLevelDb(twoWay.Mode, twoWay.TweeterAttenuationDb);
        var pad = Pad(twoWay.IncludeTweeterLPadOverride,
            twoWay.TweeterLPadSeriesOhmsOverride, twoWay.TweeterLPadShuntOhmsOverride);
        return pad is { } p
            ? EquivalentLPadAttenuationDb(p.Series, p.Shunt, tweeterImpedanceOhms)
            : 0;
    }

    /// <summary>
    /// Follows the same branch order as the two-way builders. The woofer lowpass uses the low-mid
    /// frequency and the woofer impedance stored in the configuration.
    /// </summary>
    public static Func<double, double> ThreeWayWooferFilter(ThreeWayCrossoverConfig threeWay,
        double midImpedanceOhms, double tweeterImpedanceOhms, Func<double, Complex>? wooferZAt = null)
    {
        if (threeWay.Mode == CrossoverMode.Network)
            return NetworkFilter(threeWay.WooferNetwork, wooferZAt, threeWay.WooferImpedanceOhms);
        if (UsesCustomParts(threeWay.Mode, threeWay.UseCustomComponents)
            && EffectivePassiveThreeWayComponents(threeWay, midImpedanceOhms, tweeterImpedanceOhms) is { } parts)
        {
            var load = threeWay.WooferImpedanceOhms;
            return f => PassiveLowpassGainDb(f, parts.WooferInductorMh, parts.WooferCapacitorUf, load);
        }
        return f => CrossoverFilterGainDb(f, threeWay.LowMidFrequencyHz, threeWay.Order, false,
            threeWay.Alignment, threeWay.CustomQ);
    }

    /// <summary>
    /// Unlike the woofer and tweeter builders, the passive bandpass is chosen only in PassiveLc
    /// mode; custom parts are not checked here.
    /// </summary>
    public static Func<double, double> ThreeWayMidFilter(ThreeWayCrossoverConfig threeWay,
        double midImpedanceOhms, double tweeterImpedanceOhms, Func<double, Complex>? midZAt = null)
    {
        if (threeWay.Mode == CrossoverMode.Network)
            return NetworkFilter(threeWay.MidNetwork, midZAt, midImpedanceOhms);
        if (threeWay.Mode == CrossoverMode.PassiveLc
            && EffectivePassiveThreeWayComponents(threeWay, midImpedanceOhms, tweeterImpedanceOhms) is { } parts)
        {
            return f => PassiveBandpassGainDb(f, parts.MidHighpassCapacitorUf, parts.MidHighpassInductorMh,
                parts.MidLowpassInductorMh, parts.MidLowpassCapacitorUf, midImpedanceOhms);
        }
        // The ideal midrange response is a highpass at low-mid plus a lowpass at mid-high. Adding
        // the two dB values is the same as multiplying their gains.
        return f => CrossoverFilterGainDb(f, threeWay.LowMidFrequencyHz, threeWay.Order, true,
                threeWay.Alignment, threeWay.CustomQ)
            + CrossoverFilterGainDb(f, threeWay.MidHighFrequencyHz, threeWay.Order, false,
                threeWay.Alignment, threeWay.CustomQ);
    }

    /// <summary>
    /// The tweeter highpass uses the mid-high frequency and the tweeter impedance passed in.
    /// </summary>
    public static Func<double, double> ThreeWayTweeterFilter(ThreeWayCrossoverConfig threeWay,
        double midImpedanceOhms, double tweeterImpedanceOhms, Func<double, Complex>? tweeterZAt = null)
    {
        if (threeWay.Mode == CrossoverMode.Network)
            return NetworkFilter(threeWay.TweeterNetwork, tweeterZAt, tweeterImpedanceOhms);
        if (UsesCustomParts(threeWay.Mode, threeWay.UseCustomComponents)
            && EffectivePassiveThreeWayComponents(threeWay, midImpedanceOhms, tweeterImpedanceOhms) is { } parts)
        {
            return f => PassiveHighpassGainDb(f, parts.TweeterCapacitorUf, parts.TweeterInductorMh,
                tweeterImpedanceOhms);
        }
        return f => CrossoverFilterGainDb(f, threeWay.MidHighFrequencyHz, threeWay.Order, true,
            threeWay.Alignment, threeWay.CustomQ);
    }

    /// <summary>
    /// All three three-way pad getters share ThreeWayPadAttenuationDb and differ only in which
    /// branch's fields they pass.
    /// </summary>
    public static double EffectiveThreeWayWooferAttenuationDb(ThreeWayCrossoverConfig threeWay)
        => ThreeWayPadAttenuationDb(threeWay, threeWay.WooferAttenuationDb,
            threeWay.IncludeWooferLPadOverride, threeWay.WooferLPadSeriesOhmsOverride,
            threeWay.WooferLPadShuntOhmsOverride, threeWay.WooferImpedanceOhms);

    public static double EffectiveMidAttenuationDb(ThreeWayCrossoverConfig threeWay, double midImpedanceOhms)
        => ThreeWayPadAttenuationDb(threeWay, threeWay.MidAttenuationDb,
            threeWay.IncludeMidLPadOverride, threeWay.MidLPadSeriesOhmsOverride,
            threeWay.MidLPadShuntOhmsOverride, midImpedanceOhms);

    public static double EffectiveThreeWayTweeterAttenuationDb(ThreeWayCrossoverConfig threeWay, double tweeterImpedanceOhms)
        => ThreeWayPadAttenuationDb(threeWay, threeWay.TweeterAttenuationDb,
            threeWay.IncludeTweeterLPadOverride, threeWay.TweeterLPadSeriesOhmsOverride,
            threeWay.TweeterLPadShuntOhmsOverride, tweeterImpedanceOhms);

    /// <summary>
    /// Outside Electronic mode a negative level is clamped to 0, as a resistive pad can only attenuate;
    /// Electronic mode keeps negative values.
    /// </summary>
    public static double PadLevelDb(CrossoverMode mode, double attenuationDb)
        => mode != CrossoverMode.Electronic ? Math.Max(attenuationDb, 0) : attenuationDb;

    /// <summary>
    /// Uses the same order as the two-way getters: 0 dB in Network mode, then the nominal level,
    /// then the level worked out from the entered resistors.
    /// </summary>
    private static double ThreeWayPadAttenuationDb(ThreeWayCrossoverConfig threeWay, double levelDb,
        bool include, double? seriesOhms, double? shuntOhms, double impedanceOhms)
    {
        if (threeWay.Mode == CrossoverMode.Network) return 0;
        if (!UsesCustomParts(threeWay.Mode, threeWay.UseCustomComponents))
            return PadLevelDb(threeWay.Mode, levelDb);
        var pad = Pad(include, seriesOhms, shuntOhms);
        return pad is { } p
            ? EquivalentLPadAttenuationDb(p.Series, p.Shunt, impedanceOhms)
            : 0;
    }

    /// <summary>
    /// Three-way part values in effect: the computed ones, or the user's own parts
    /// when custom components are used.
    /// </summary>
    public static (double? WooferInductorMh, double? WooferCapacitorUf,
        double? MidHighpassCapacitorUf, double? MidHighpassInductorMh,
        double? MidLowpassInductorMh, double? MidLowpassCapacitorUf,
        double? TweeterCapacitorUf, double? TweeterInductorMh,
        (double Series, double Shunt)? WooferLPad,
        (double Series, double Shunt)? MidLPad,
        (double Series, double Shunt)? TweeterLPad)?
        EffectivePassiveThreeWayComponents(ThreeWayCrossoverConfig threeWay,
            double midImpedanceOhms, double tweeterImpedanceOhms)
    {
        // The parts are always computed first. If the frequencies, order or impedances are
        // invalid, the result is null even when custom parts are in use.
        var computed = PassiveThreeWayCrossoverComponents(threeWay.LowMidFrequencyHz, threeWay.MidHighFrequencyHz,
            threeWay.Order, threeWay.WooferImpedanceOhms, midImpedanceOhms, tweeterImpedanceOhms,
            threeWay.WooferAttenuationDb, threeWay.MidAttenuationDb, threeWay.TweeterAttenuationDb,
            threeWay.Alignment, threeWay.CustomQ);
        if (computed is not { } c) return null;

        // Without custom parts, the computed values are returned unchanged; only their types are
        // widened to nullable.
        if (!UsesCustomParts(threeWay.Mode, threeWay.UseCustomComponents))
            return (c.WooferInductorMh, c.WooferCapacitorUf,
                c.MidHighpassCapacitorUf, c.MidHighpassInductorMh,
                c.MidLowpassInductorMh, c.MidLowpassCapacitorUf,
                c.TweeterCapacitorUf, c.TweeterInductorMh,
                c.WooferLPad, c.MidLPad, c.TweeterLPad);

        // With custom parts, no computed value is carried over. Every part and pad comes from its
        // own include flag and override value.
        return (Part(threeWay.IncludeWooferInductorOverride, threeWay.WooferInductorMhOverride),
            Part(threeWay.IncludeWooferCapacitorOverride, threeWay.WooferCapacitorUfOverride),
            Part(threeWay.IncludeMidHighpassCapacitorOverride, threeWay.MidHighpassCapacitorUfOverride),
            Part(threeWay.IncludeMidHighpassInductorOverride, threeWay.MidHighpassInductorMhOverride),
            Part(threeWay.IncludeMidLowpassInductorOverride, threeWay.MidLowpassInductorMhOverride),
            Part(threeWay.IncludeMidLowpassCapacitorOverride, threeWay.MidLowpassCapacitorUfOverride),
            Part(threeWay.IncludeTweeterCapacitorOverride, threeWay.TweeterCapacitorUfOverride),
            Part(threeWay.IncludeTweeterInductorOverride, threeWay.TweeterInductorMhOverride),
            Pad(threeWay.IncludeWooferLPadOverride, threeWay.WooferLPadSeriesOhmsOverride,
                threeWay.WooferLPadShuntOhmsOverride),
            Pad(threeWay.IncludeMidLPadOverride, threeWay.MidLPadSeriesOhmsOverride,
                threeWay.MidLPadShuntOhmsOverride),
            Pad(threeWay.IncludeTweeterLPadOverride, threeWay.TweeterLPadSeriesOhmsOverride,
                threeWay.TweeterLPadShuntOhmsOverride));
    }

    /// <summary>Impedance of one circuit part at angular frequency <paramref name="w"/>.</summary>
    public static Complex PartImpedance(CircuitPart part, double w) => part.Kind switch
    {
        PartKind.Capacitor => part.Value > 0
            ? new Complex(0, -1 / (w * part.Value * 1e-6))
            : new Complex(1e12, 0),
        PartKind.Inductor => new Complex(Math.Max(part.DcResistanceOhms, 0), w * Math.Max(part.Value, 0) / 1000),
        _ => new Complex(Math.Max(part.Value, 0), 0),
    };

    /// <summary>
    /// Impedance of a circuit element: its parts in series or in parallel. An empty
    /// element is an open circuit.
    /// </summary>
    public static Complex ElementImpedance(CircuitElement element, double w)
    {
        // An element with no parts is given 1e12 Ω, which acts as an open circuit.
        if (element.Parts.Count == 0) return new Complex(1e12, 0);
        // Parts in series simply add their impedances.
        if (!element.PartsInParallel)
            return element.Parts.Aggregate(Complex.Zero, (z, p) => z + PartImpedance(p, w));

        // Parts in parallel are combined by adding admittances. For example, two 8 Ω resistors
        // give an admittance of 0.25 S, which is 4 Ω.
        var admittance = Complex.Zero;
        foreach (var part in element.Parts)
        {
            var z = PartImpedance(part, w);
            // A part with near-zero impedance shorts the whole element. Returning zero at once
            // also avoids dividing by zero.
            if (z.Magnitude < 1e-12) return Complex.Zero;
            admittance += 1.0 / z;
        }
        // When the total admittance is almost zero, the element is treated as open and given 1e12
        // Ω.
        return admittance.Magnitude < 1e-15 ? new Complex(1e12, 0) : 1.0 / admittance;
    }
}
