using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost
{
    /// Two-way cone SPL curves (woofer, tweeter, combined) at the current crossover
    /// levels, EQ and shelves. extraDb is added to both cones per frequency; the
    /// tweeter polarity is resolved automatically unless tweeterInverted is given.
    private static (List<double> Woofer, List<double> Tweeter, List<double> Combined) ComputeTwoWayCurvesAtExtra(
        SimulationResult result, TweeterConfig tweeter, TwoWayInputs inputs, EnclosureConfig enclosure, IReadOnlyList<double> extraDb, bool includeHeightDeltas = false, bool? tweeterInverted = null)
    {
        var cx = inputs.Crossover;
        var freqs = result.FrequencyHz;
        double gain = AcousticsEngine.SeparateSpeakerCountGainDb(result.SpeakerCount, result.UseTwoSpeakerAdvanced);

        // Shelves apply in electronic mode only.
        var bassShelf = cx.Mode == CrossoverMode.Electronic ? cx.TweeterBassShelf : null;
        var trebleShelf = cx.Mode == CrossoverMode.Electronic ? cx.TweeterTrebleShelf : null;

        var wooferFilter = AcousticsEngine.TwoWayWooferFilter(
            cx, tweeter.ImpedanceOhms, WooferImpedanceAt(result));
        double wooferAttenuation = AcousticsEngine.EffectiveWooferAttenuationDb(cx);

        var wooferDb = new List<double>(freqs.Count);
        var wsp = WooferSpliceDb(result, inputs.WooferMeasured, inputs.WooferSpliceHz);
        for (int i = 0; i < freqs.Count; i++)
        {
            double f = freqs[i];
            double baseDb = result.SplDbAbsoluteFreeField[i]
                - result.ListenerDistanceAttenuationDb[i]
                + extraDb[i];
            // A null splice contributes 0 dB.
            wooferDb.Add(baseDb + (wsp?[i] ?? 0.0) + wooferFilter(f) - wooferAttenuation
                + AcousticsEngine.EqBandGainDb(AcousticsEngine.EqBandsFor(cx.Mode, cx.WooferEqBands), f));
        }

        var tSplRef = AcousticsEngine.TweeterSplDbAbsolute(tweeter, cx, 2.83, freqs);
        double tweeterAttenuation = AcousticsEngine.EffectiveTweeterAttenuationDb(
            cx, tweeter.ImpedanceOhms);
        var tweeterDb = new List<double>(freqs.Count);
        for (int i = 0; i < freqs.Count; i++)
        {
            tweeterDb.Add(tSplRef[i]
                + (inputs.TweeterBaffleStepDb?.Invoke(freqs[i]) ?? 0.0)
                + (inputs.RoomCrossoverDb?.Invoke(freqs[i]) ?? 0.0)
                + extraDb[i] + HeightDeltaAt(result.RoomHeightDeltaDbTweeter, i, includeHeightDeltas)
                - tweeterAttenuation
                + AcousticsEngine.EqBandGainDb(AcousticsEngine.EqBandsFor(cx.Mode, cx.TweeterEqBands), freqs[i])
                + AcousticsEngine.ShelfGainDb(bassShelf, freqs[i], true)
                + AcousticsEngine.ShelfGainDb(trebleShelf, freqs[i], false)
                + gain);
        }

        // Phases come from TwoWayPhases; baffle-step and room corrections are
        // minimum-phase, so their phase follows their magnitude.
        var (wp, tp) = TwoWayPhases(result, tweeter, inputs);
        // A given tweeterInverted is used as is. Null defers to ResolveTwoWayTweeterInverted,
        // which returns the forced choice if set.
        bool inverted = tweeterInverted ?? ResolveTwoWayTweeterInverted(
            result, tweeter, inputs, enclosure);
        return (wooferDb, tweeterDb, AcousticsEngine.CombineWaysSpl(freqs,
            (0.0, wooferDb, wp),
            (cx.DriverOffsetCm, tweeterDb, AcousticsEngine.Reversed(tp, inverted))));
    }

    /// Two-way MOL curves for the chart: the woofer's MOL max SPL and the tweeter's
    /// power-limited MOL, adjusted for the current crossover levels, EQ and shelves.
    /// These are curves, not extra SPL limits.
    private static (List<double> Woofer, List<double> Tweeter, List<double> Combined) ComputeTwoWayMolCurves(
        SimulationResult result, TweeterConfig tweeter, TwoWayInputs inputs, EnclosureConfig enclosure)
    {
        var cx = inputs.Crossover;
        var freqs = result.FrequencyHz;
        // These are gated by mode exactly as in ComputeTwoWayCurvesAtExtra, so the MOL curves
        // follow the same shelves as the SPL curves.
        var bassShelf = cx.Mode == CrossoverMode.Electronic ? cx.TweeterBassShelf : null;
        var trebleShelf = cx.Mode == CrossoverMode.Electronic ? cx.TweeterTrebleShelf : null;
        var wooferFilter = AcousticsEngine.TwoWayWooferFilter(cx, tweeter.ImpedanceOhms, WooferImpedanceAt(result));
        double wooferAttenuation = AcousticsEngine.EffectiveWooferAttenuationDb(cx);

        var wooferDb = new List<double>(freqs.Count);
        var wsp = WooferSpliceDb(result, inputs.WooferMeasured, inputs.WooferSpliceHz);
        for (int i = 0; i < freqs.Count; i++)
        {
            // The woofer MOL starts from MolMaxSplDb as is. It has no distance attenuation,
            // placement delta or speaker-count gain, unlike the tweeter below.
            wooferDb.Add(result.MolMaxSplDb[i] + (wsp?[i] ?? 0.0) + wooferFilter(freqs[i]) - wooferAttenuation
                + AcousticsEngine.EqBandGainDb(AcousticsEngine.EqBandsFor(cx.Mode, cx.WooferEqBands), freqs[i]));
        }

        double gain = AcousticsEngine.SeparateSpeakerCountGainDb(result.SpeakerCount, result.UseTwoSpeakerAdvanced);
        double tweeterAttenuation = AcousticsEngine.EffectiveTweeterAttenuationDb(cx, tweeter.ImpedanceOhms);
        // Both Selects index freqs by position, so the engine's list must match freqs element for
        // element. The tweeter MOL carries the baffle step but no room crossover gain or height
        // deltas.
        var tweeterDb = AcousticsEngine.TweeterMolPowerLimitedDb(tweeter, cx, 2.83, freqs)
            .Select((db, i) => db + result.ListenerDistanceAttenuationDb[i]
                + (inputs.TweeterBaffleStepDb?.Invoke(freqs[i]) ?? 0.0))
            .Select((db, i) => db - tweeterAttenuation
                + AcousticsEngine.EqBandGainDb(AcousticsEngine.EqBandsFor(cx.Mode, cx.TweeterEqBands), freqs[i])
                + AcousticsEngine.ShelfGainDb(bassShelf, freqs[i], true)
                + AcousticsEngine.ShelfGainDb(trebleShelf, freqs[i], false)
                + gain)
            .ToList();
        var (wp, tp) = TwoWayPhases(result, tweeter, inputs);
        // There is no override parameter here, so the combined MOL curve uses the forced choice if
        // set and the automatic one otherwise.
        bool inverted = ResolveTwoWayTweeterInverted(result, tweeter, inputs, enclosure);
        return (wooferDb, tweeterDb, AcousticsEngine.CombineWaysSpl(freqs,
            (0.0, wooferDb, wp),
            (cx.DriverOffsetCm, tweeterDb, AcousticsEngine.Reversed(tp, inverted))));
    }

    /// <summary>
    /// Null when the two-way crossover is off or no simulation result exists yet.
    /// </summary>
    private (List<double> Woofer, List<double> Tweeter, List<double> Combined)? TwoWayMolCurves =>
        TwoWayCrossover.Enabled && Result is not null
            ? ComputeTwoWayMolCurves(Result, Tweeter, ResolvedTwoWay(), Enclosure)
            : null;

    /// Three-way cone curves: woofer, midrange and tweeter at the current crossover
    /// levels, EQ and shelves, and their combined sum with the resolved polarities.
    /// includePlacement folds the placement and listener-distance effects (and the
    /// room height deltas) into every cone; otherwise they are left out.
    private static (List<double> Woofer, List<double> Midrange, List<double> Tweeter, List<double> Combined)
        ComputeThreeWayCurves(SimulationResult result, MidrangeConfig midrange,
        TweeterConfig tweeter, ThreeWayInputs inputs, EnclosureConfig enclosure,
        bool includePlacement)
    {
        var freqs = result.FrequencyHz;
        var extra = new List<double>(freqs.Count);
        for (int i = 0; i < freqs.Count; i++)
            extra.Add(includePlacement
                ? (result.SplDbAbsolute[i] - result.SplDbAbsoluteFreeField[i]) + result.ListenerDistanceAttenuationDb[i]
                : 0.0);
        return ComputeThreeWayCurvesAtExtra(result, midrange, tweeter, inputs, enclosure,
            extra, includePlacement);
    }

    /// Core builder used both at the operating point and during polarity resolution:
    /// the per-frequency placement effects arrive as extraDb and are added to every
    /// cone. includeHeightDeltas adds the room height deltas of the midrange and
    /// tweeter; polarity, when given, replaces the automatically resolved polarities.
    private static (List<double> Woofer, List<double> Midrange, List<double> Tweeter, List<double> Combined)
        ComputeThreeWayCurvesAtExtra(SimulationResult result, MidrangeConfig midrange,
        TweeterConfig tweeter, ThreeWayInputs inputs, EnclosureConfig enclosure,
        IReadOnlyList<double> extraDb, bool includeHeightDeltas = false,
        (bool MidInverted, bool TweeterInverted)? polarity = null)
    {
        var cx = inputs.Crossover;
        var freqs = result.FrequencyHz;
        double gain = AcousticsEngine.SeparateSpeakerCountGainDb(result.SpeakerCount, result.UseTwoSpeakerAdvanced);

        // Shelves and the Linkwitz transform apply in electronic mode only.
        var bassShelf = cx.Mode == CrossoverMode.Electronic ? cx.MidBassShelf : null;
        var trebleShelf = cx.Mode == CrossoverMode.Electronic ? cx.MidTrebleShelf : null;
        var linkwitzTransform = cx.Mode == CrossoverMode.Electronic ? cx.MidLinkwitzTransform : null;
        var tweeterBassShelf = cx.Mode == CrossoverMode.Electronic ? cx.TweeterBassShelf : null;
        var tweeterTrebleShelf = cx.Mode == CrossoverMode.Electronic ? cx.TweeterTrebleShelf : null;

        var wooferFilter = AcousticsEngine.ThreeWayWooferFilter(
            cx, midrange.ImpedanceOhms, tweeter.ImpedanceOhms, WooferImpedanceAt(result));
        double wooferAttenuation = AcousticsEngine.EffectiveThreeWayWooferAttenuationDb(cx);

        var wooferDb = new List<double>(freqs.Count);
        var wsp = WooferSpliceDb(result, inputs.WooferMeasured, inputs.WooferSpliceHz);
        for (int i = 0; i < freqs.Count; i++)
        {
            double f = freqs[i];
            // With includePlacement, extraDb is (SplDbAbsolute − free field) + distance
            // attenuation, so the woofer base becomes SplDbAbsolute. For example, free field 90,
            // absolute 93 and attenuation 6 give 90 − 6 + 9 = 93. With extraDb zero the base is 90
            // − 6 = 84.
            double baseDb = result.SplDbAbsoluteFreeField[i]
                - result.ListenerDistanceAttenuationDb[i]
                + extraDb[i];
            wooferDb.Add(baseDb + (wsp?[i] ?? 0.0) + wooferFilter(f) - wooferAttenuation
                + AcousticsEngine.EqBandGainDb(AcousticsEngine.EqBandsFor(cx.Mode, cx.WooferEqBands), f));
        }

        var mSplRef = AcousticsEngine.MidrangeSplDbAbsolute(
            midrange, cx, 2.83, freqs, AcousticsEngine.EffectiveBoxVolumeLiters(enclosure));
        double midAttenuation = AcousticsEngine.EffectiveMidAttenuationDb(cx, midrange.ImpedanceOhms);
        var midDb = new List<double>(freqs.Count);
        var tweeterDb = new List<double>(freqs.Count);
        var tSplRef = AcousticsEngine.TweeterSplDbAbsolute(
            tweeter, cx.Enabled ? TweeterCrossoverAdapter(cx) : new TwoWayCrossoverConfig(),
            2.83, freqs);
        double tweeterAttenuation = AcousticsEngine.EffectiveThreeWayTweeterAttenuationDb(cx, tweeter.ImpedanceOhms);
        for (int i = 0; i < freqs.Count; i++)
        {
            // The Linkwitz transform gain takes the mid's natural roll-off at this frequency as
            // input. Outside electronic mode the transform is null.
            double mdk = AcousticsEngine.MidrangeNaturalRolloffDb(midrange,
                AcousticsEngine.EffectiveBoxVolumeLiters(enclosure), freqs[i]);
            double wrk = AcousticsEngine.LinkwitzTransformGainDb(linkwitzTransform, freqs[i], mdk);
            midDb.Add(mSplRef[i] + (inputs.MidrangeBaffleStepDb?.Invoke(freqs[i]) ?? 0.0)
                + (inputs.RoomCrossoverDb?.Invoke(freqs[i]) ?? 0.0) + extraDb[i]
                + HeightDeltaAt(result.RoomHeightDeltaDbMidrange, i, includeHeightDeltas)
                - midAttenuation
                + AcousticsEngine.EqBandGainDb(AcousticsEngine.EqBandsFor(cx.Mode, cx.MidEqBands), freqs[i])
                + AcousticsEngine.ShelfGainDb(bassShelf, freqs[i], true)
                + AcousticsEngine.ShelfGainDb(trebleShelf, freqs[i], false)
                + wrk + gain);
            tweeterDb.Add(tSplRef[i] + (inputs.TweeterBaffleStepDb?.Invoke(freqs[i]) ?? 0.0)
                + (inputs.RoomCrossoverDb?.Invoke(freqs[i]) ?? 0.0) + extraDb[i]
                + HeightDeltaAt(result.RoomHeightDeltaDbTweeter, i, includeHeightDeltas)
                - tweeterAttenuation
                + AcousticsEngine.EqBandGainDb(AcousticsEngine.EqBandsFor(cx.Mode, cx.TweeterEqBands), freqs[i])
                + AcousticsEngine.ShelfGainDb(tweeterBassShelf, freqs[i], true)
                + AcousticsEngine.ShelfGainDb(tweeterTrebleShelf, freqs[i], false)
                + gain);
        }

        var (wp, mp, tp) = ThreeWayPhases(result, midrange, tweeter, inputs, enclosure);
        // A given polarity is used as is. Null runs ResolveThreeWayPolarity, which honours any
        // forced flags.
        var (midInverted, tInverted) = polarity ?? ResolveThreeWayPolarity(
            result, midrange, tweeter, inputs, enclosure);
        // The woofer is the zero-offset reference. Reversed alters only the phase passed to the
        // sum; the returned per-way dB lists are never inverted.
        var combined = AcousticsEngine.CombineWaysSpl(freqs,
            (0.0, wooferDb, wp),
            (cx.MidOffsetCm, midDb, AcousticsEngine.Reversed(mp, midInverted)),
            (cx.TweeterOffsetCm, tweeterDb, AcousticsEngine.Reversed(tp, tInverted)));
        return (wooferDb, midDb, tweeterDb, combined);
    }

    /// Tweeter polarity that adds up better against the woofer in the handoff.
    /// A forced choice (TweeterInverted non-null) short-circuits.
    // polarity-candidate evaluations stay complex: polarity is itself a
    // phase-sensitive test, so it judges with the driver offsets included
    private static bool ResolveTwoWayTweeterInverted(SimulationResult result,
        TweeterConfig tweeter, TwoWayInputs inputs, EnclosureConfig enclosure)
    {
        // A forced choice returns before any curve is computed.
        if (inputs.Crossover.TweeterInverted is { } forced) return forced;
        var freqs = result.FrequencyHz;
        // Passing a concrete false polarity is what stops recursion: with null,
        // ComputeTwoWayCurvesAtExtra would call back into this method. The curves are built
        // unreversed with zero extra dB, and the combined sum is discarded; only the per-way dB
        // feed the comparison.
        var (wooferDb, tweeterDb, _) = ComputeTwoWayCurvesAtExtra(result, tweeter, inputs, enclosure,
            new double[freqs.Count],
            false, false); // no placement offset: score the crossover, not a placement dip
        var (wp, tp) = TwoWayPhases(result, tweeter, inputs);
        return AcousticsEngine.UpperWayAddsUpBetterReversed(freqs,
            new (double, IReadOnlyList<double>, IReadOnlyList<double>)[] { (0.0, wooferDb, wp) },
            (inputs.Crossover.DriverOffsetCm, tweeterDb, tp));
    }

    private bool AutoTwoWayTweeterInverted()
    {
        // Without a simulation result the tweeter counts as not inverted.
        if (Result is null) return false;
        var inputs = ResolvedTwoWay();
        // Clearing the flag on a clone, not on inputs.Crossover, keeps the user's forced choice in
        // place while still making the resolver evaluate.
        var empty = inputs.Crossover.Clone();
        empty.TweeterInverted = null;
        return ResolveTwoWayTweeterInverted(Result, Tweeter,
            inputs with { Crossover = empty }, Enclosure);
    }

    // Mid and tweeter polarities: the mid is judged against the woofer, the tweeter
    // against the woofer plus the mid at its chosen polarity, without placement
    // offsets. Forced choices are kept per unit; only when both are forced does the
    // evaluation short-circuit.
    private static (bool MidInverted, bool TweeterInverted) ResolveThreeWayPolarity(
        SimulationResult result, MidrangeConfig midrange, TweeterConfig tweeter,
        ThreeWayInputs inputs, EnclosureConfig enclosure)
    {
        var cx = inputs.Crossover;
        // With only one of the two forced, evaluation still runs, and the forced value is taken
        // through ?? below.
        if (cx.MidInverted is { } fm && cx.TweeterInverted is { } ft) return (fm, ft);
        var freqs = result.FrequencyHz;
        // As in the two-way case, the explicit (false, false) polarity keeps
        // ComputeThreeWayCurvesAtExtra from resolving polarity again, which would recurse without
        // end. Only the per-way dB are kept; the phases are fetched unreversed below.
        var (wooferDb, midDb, tweeterDb, _) = ComputeThreeWayCurvesAtExtra(result, midrange,
            tweeter, inputs, enclosure, new double[freqs.Count],
            false,
            polarity: (false, false)); // no placement offset: score the crossover, not a placement dip
        var (wp, mp, tp) = ThreeWayPhases(result, midrange, tweeter, inputs, enclosure);
        (double, IReadOnlyList<double>, IReadOnlyList<double>) woofer = (0.0, wooferDb, wp);
        (double, IReadOnlyList<double>, IReadOnlyList<double>) mid = (cx.MidOffsetCm, midDb, mp);
        (double, IReadOnlyList<double>, IReadOnlyList<double>) tweet = (cx.TweeterOffsetCm, tweeterDb, tp);
        bool mi = cx.MidInverted ?? AcousticsEngine.UpperWayAddsUpBetterReversed(freqs, new[] { woofer }, mid);
        // Order matters: the tweeter is scored against the woofer plus the mid already reversed by
        // mi, whether mi was forced or just resolved, so mi must be settled first.
        bool ti = cx.TweeterInverted ?? AcousticsEngine.UpperWayAddsUpBetterReversed(
            freqs, new[] { woofer, (cx.MidOffsetCm, midDb, AcousticsEngine.Reversed(mp, mi)) }, tweet);
        return (mi, ti);
    }

    /// Auto-resolved polarities, ignoring the user's forced choices, for the chart.
    private (bool MidInverted, bool TweeterInverted) AutoThreeWayPolarity()
    {
        // Without a simulation result both ways count as not inverted.
        if (Result is null) return (false, false);
        var inputs = ResolvedThreeWay();
        // Cloning leaves the page's crossover and its forced choices untouched; the
        // with-expression carries the clone into a copy of the inputs.
        var cx2 = inputs.Crossover.Clone();
        cx2.MidInverted = null;
        bool autoMid = ResolveThreeWayPolarity(Result, Midrange, Tweeter,
            inputs with { Crossover = cx2 }, Enclosure).MidInverted;
        // Each auto value clears only its own forced flag. The tweeter is therefore scored against
        // the mid at the user's forced polarity when there is one, which clearing both flags at
        // once would change. The mid is scored against the woofer alone, so the tweeter flag left
        // in cx2 does not affect it.
        var cx3 = inputs.Crossover.Clone();
        cx3.TweeterInverted = null;
        bool autoTw = ResolveThreeWayPolarity(Result, Midrange, Tweeter,
            inputs with { Crossover = cx3 }, Enclosure).TweeterInverted;
        return (autoMid, autoTw);
    }

    /// The two ways' phases for the complex sum: the engine's base phases (with the
    /// tweeter's complex impedance in network mode), plus the woofer's EQ shaping and
    /// splice, and the tweeter's baffle-step, room, EQ and shelf gains as minimum phase.
    private static (List<double> Woofer, List<double> Tweeter) TwoWayPhases(
        SimulationResult result, TweeterConfig tweeter, TwoWayInputs inputs)
    {
        var cx = inputs.Crossover;
        var freqs = result.FrequencyHz;
        // Only network mode passes the tweeter's complex impedance; electronic mode passes null.
        var (wp, tp) = AcousticsEngine.TwoWayPhasesRad(freqs, result.SplPhaseDeg, cx,
            tweeter, WooferImpedanceAt(result),
            cx.Mode == CrossoverMode.Network
                ? AcousticsEngine.ImpedanceLookup(freqs, AcousticsEngine.TweeterImpedanceComplex(tweeter, freqs))
                : null);
        bool electronic = cx.Mode == CrossoverMode.Electronic;
        var wooferEq = AcousticsEngine.EqBandsFor(cx.Mode, cx.WooferEqBands);
        var tweeterEq = AcousticsEngine.EqBandsFor(cx.Mode, cx.TweeterEqBands);
        var bassShelf = electronic ? cx.TweeterBassShelf : null;
        var trebleShelf = electronic ? cx.TweeterTrebleShelf : null;
        // The woofer phase gets its EQ and splice added here, matching the dB terms added in the
        // woofer curves.
        AddWooferShaping(wp, result, f => AcousticsEngine.EqBandGainDb(wooferEq, f));
        AddWooferSplice(wp, result, inputs.WooferMeasured, inputs.WooferSpliceHz);
        // Shelves/baffle-step/room plateaux ride along as their own
        // minimum phase (their dB IS minimum-phase magnitude)
        AddPhase(tp, AcousticsEngine.MinimumPhaseRad(f => (inputs.TweeterBaffleStepDb?.Invoke(f) ?? 0.0)
            + (inputs.RoomCrossoverDb?.Invoke(f) ?? 0.0)
            + AcousticsEngine.EqBandGainDb(tweeterEq, f)
            + AcousticsEngine.ShelfGainDb(bassShelf, f, true)
            + AcousticsEngine.ShelfGainDb(trebleShelf, f, false), freqs));
        return (wp, tp);
    }
}
