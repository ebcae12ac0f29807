using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.AspNetCore.Components;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : ComponentBase, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
{
	/// <summary>(Woofer, Mid, Tweeter) phase curves in radians for the three-way complex sum: the crossover
	/// network phases, plus the woofer's shaping, EQ and splice phase, and the mid/tweeter baffle-step,
	/// room-crossover, EQ, shelf and Linkwitz-transform filters as minimum phase. The shelf and
	/// Linkwitz-transform terms apply only to electronic crossovers.</summary>
	private static (List<double> WooferExtra, List<double> MidExtra, List<double> TweeterExtra) ThreeWayPhases(
		SimulationResult result, MidrangeConfig midrange, TweeterConfig tweeter, Index.ThreeWayInputs inputs,
		EnclosureConfig enclosure)
	{
		var crossover = inputs.Crossover;
		var freqs = result.FrequencyHz;
		// Computed once, so the mid impedance here and the mid natural roll-off below use the same
		// box volume.
		var boxVolumeLiters = AcousticsEngine.EffectiveBoxVolumeLiters(enclosure);
		// The mid and tweeter impedance lookups are built only for network crossovers. Every other
		// mode passes null for both.
		var useDriverModel = crossover.Mode == CrossoverMode.Network;
		var (wooferExtra, midExtra, tweeterExtra) = AcousticsEngine.ThreeWayPhasesRad(
			freqs, result.SplPhaseDeg, crossover, midrange, tweeter, boxVolumeLiters,
			WooferImpedanceAt(result),
			useDriverModel ? AcousticsEngine.ImpedanceLookup(freqs, AcousticsEngine.MidrangeImpedanceComplex(midrange, freqs, boxVolumeLiters)) : null,
			useDriverModel ? AcousticsEngine.ImpedanceLookup(freqs, AcousticsEngine.TweeterImpedanceComplex(tweeter, freqs)) : null);
		var electronic = crossover.Mode == CrossoverMode.Electronic;
		var wooferEq = AcousticsEngine.EqBandsFor(crossover.Mode, crossover.WooferEqBands);
		var midEq = AcousticsEngine.EqBandsFor(crossover.Mode, crossover.MidEqBands);
		var tweeterEq = AcousticsEngine.EqBandsFor(crossover.Mode, crossover.TweeterEqBands);
		// Shelves and the Linkwitz transform are passed only in electronic mode, and every other
		// mode passes null for them.
		var midBassShelf = electronic ? crossover.MidBassShelf : null;
		var midTrebleShelf = electronic ? crossover.MidTrebleShelf : null;
		var midLinkwitz = electronic ? crossover.MidLinkwitzTransform : null;
		var tweeterBassShelf = electronic ? crossover.TweeterBassShelf : null;
		var tweeterTrebleShelf = electronic ? crossover.TweeterTrebleShelf : null;
		AddWooferShaping(wooferExtra, result, f => AcousticsEngine.EqBandGainDb(wooferEq, f));
		AddWooferSplice(wooferExtra, result, inputs.WooferMeasured, inputs.WooferSpliceHz);
		// The mid's magnitude terms are summed in dB and turned into one minimum-phase curve. A
		// missing baffle-step or room-crossover delegate contributes 0 dB.
		AddPhase(midExtra, AcousticsEngine.MinimumPhaseRad(f =>
			(inputs.MidrangeBaffleStepDb?.Invoke(f) ?? 0) + (inputs.RoomCrossoverDb?.Invoke(f) ?? 0)
			+ AcousticsEngine.EqBandGainDb(midEq, f)
			+ AcousticsEngine.ShelfGainDb(midBassShelf, f, isLowShelf: true) + AcousticsEngine.ShelfGainDb(midTrebleShelf, f, isLowShelf: false)
			+ AcousticsEngine.LinkwitzTransformGainDb(midLinkwitz, f, AcousticsEngine.MidrangeNaturalRolloffDb(midrange, boxVolumeLiters, f)), freqs));
		// The tweeter gets the same terms as the mid, minus the Linkwitz transform.
		AddPhase(tweeterExtra, AcousticsEngine.MinimumPhaseRad(f =>
			(inputs.TweeterBaffleStepDb?.Invoke(f) ?? 0) + (inputs.RoomCrossoverDb?.Invoke(f) ?? 0)
			+ AcousticsEngine.EqBandGainDb(tweeterEq, f)
			+ AcousticsEngine.ShelfGainDb(tweeterBassShelf, f, isLowShelf: true) + AcousticsEngine.ShelfGainDb(tweeterTrebleShelf, f, isLowShelf: false), freqs));
		// These are the lists from ThreeWayPhasesRad, modified in place by the steps above.
		return (wooferExtra, midExtra, tweeterExtra);
	}

	/// <summary>The woofer's shaping phase for the complex sum — the simulated SPL shaping phase (when it
	/// matches the curve length) and the minimum-phase delay of the woofer EQ — added in place.</summary>
	private static void AddWooferShaping(List<double> wooferExtra, SimulationResult result, Func<double, double> eqDb)
	{
		// The simulated shaping phase is added only when it has exactly one point per phase point.
		// On any length mismatch it is skipped entirely rather than truncated, and it is converted
		// from degrees to radians.
		if (result.SplShapingPhaseDeg.Count == wooferExtra.Count)
			for (var i = 0; i < wooferExtra.Count; i++)
				wooferExtra[i] += result.SplShapingPhaseDeg[i] * Math.PI / 180;
		// The woofer EQ's minimum phase is added whether or not the shaping phase above was
		// applied.
		AddPhase(wooferExtra, AcousticsEngine.MinimumPhaseRad(eqDb, result.FrequencyHz));
	}

	/// <summary>Adds the woofer splice's phase delta to a woofer complex-sum phase, when a splice
	/// applies.</summary>
	private static void AddWooferSplice(List<double> wooferPhase, SimulationResult result, MeasuredCurve measured, double spliceHz)
	{
		var wooferSpliceDb = WooferSpliceDb(result, measured, spliceHz);
		// When no splice applies, the woofer phase is left as it is.
		if (wooferSpliceDb != null)
			AddPhase(wooferPhase, AcousticsEngine.WooferSplicePhaseRad(result.FrequencyHz, wooferSpliceDb));
	}

	private static void AddPhase(List<double> phase, IReadOnlyList<double> extra)
	{
		// Stops at the shorter list. Points of phase beyond the end of extra stay unchanged, and
		// surplus points of extra are ignored.
		for (var i = 0; i < phase.Count && i < extra.Count; i++)
			phase[i] += extra[i];
	}

	/// <summary>Complex woofer impedance as an interpolation function over frequency, for the LP-section split
	/// of its electrical phase.</summary>
	private static Func<double, Complex> WooferImpedanceAt(SimulationResult result) =>
		AcousticsEngine.ImpedanceLookup(result.FrequencyHz,
			result.ImpedanceOhms.Select((z, i) => Complex.FromPolarCoordinates(z, result.ImpedancePhaseDeg[i] * Math.PI / 180)).ToList());

	/// <summary>Adapts the three-way crossover's tweeter-side settings into the two-way crossover shape,
	/// so the tweeter's two-way calculations can be reused for the three-way. The tweeter-side fields map
	/// 1:1 onto the two-way crossover's.</summary>
	private static TwoWayCrossoverConfig TweeterCrossoverAdapter(ThreeWayCrossoverConfig threeWay) =>
		new TwoWayCrossoverConfig
		{
			Enabled = true,
			Mode = threeWay.Mode,
			TweeterNetwork = threeWay.TweeterNetwork,
			FrequencyHz = threeWay.MidHighFrequencyHz,
			Order = threeWay.Order,
			Alignment = threeWay.Alignment,
			CustomQ = threeWay.CustomQ,
			TweeterAttenuationDb = threeWay.TweeterAttenuationDb,
			UseCustomComponents = threeWay.UseCustomComponents,
			TweeterCapacitorUfOverride = threeWay.TweeterCapacitorUfOverride,
			IncludeTweeterCapacitorOverride = threeWay.IncludeTweeterCapacitorOverride,
			TweeterInductorMhOverride = threeWay.TweeterInductorMhOverride,
			IncludeTweeterInductorOverride = threeWay.IncludeTweeterInductorOverride,
			TweeterLPadSeriesOhmsOverride = threeWay.TweeterLPadSeriesOhmsOverride,
			TweeterLPadShuntOhmsOverride = threeWay.TweeterLPadShuntOhmsOverride,
			IncludeTweeterLPadOverride = threeWay.IncludeTweeterLPadOverride
		};

	/// <summary>Three-way maximum-output curves (woofer, mid, tweeter, sum) for the current design, or null
	/// when the three-way crossover is off or there is no simulation result yet.</summary>
	private (List<double> Woofer, List<double> Mid, List<double> Tweeter, List<double> Sum)? ThreeWayMolCurves =>
		ThreeWayCrossover.Enabled && Result is { } twResult
			? ComputeThreeWayMolCurves(twResult, Midrange, Tweeter, ResolvedThreeWay(), Enclosure)
			: null;

	/// <summary>(Woofer, Mid, Tweeter, Sum) maximum-output curves for the three-way crossover: the woofer's
	/// maximum SPL through its crossover filter, splice, attenuation and EQ; the power-limited mid and tweeter
	/// outputs with listener-distance attenuation, baffle step, attenuation, EQ, shelves (and the mid's
	/// Linkwitz transform) and the multi-speaker gain; and their complex sum
	/// (<see cref="AcousticsEngine.CombineWaysSpl"/>) at each driver's acoustic-center offset.</summary>
	private static (List<double> Woofer, List<double> Mid, List<double> Tweeter, List<double> Sum) ComputeThreeWayMolCurves(
		SimulationResult result, MidrangeConfig midrange, TweeterConfig tweeter, Index.ThreeWayInputs inputs, EnclosureConfig enclosure)
	{
		var crossover = inputs.Crossover;
		var freqs = result.FrequencyHz;
		var electronic = crossover.Mode == CrossoverMode.Electronic;
		var midBassShelf = electronic ? crossover.MidBassShelf : null;
		var midTrebleShelf = electronic ? crossover.MidTrebleShelf : null;
		var midLinkwitzTransform = electronic ? crossover.MidLinkwitzTransform : null;
		var tweeterBassShelf = electronic ? crossover.TweeterBassShelf : null;
		var tweeterTrebleShelf = electronic ? crossover.TweeterTrebleShelf : null;
		// The woofer filter is given the mid and tweeter impedances as well as the woofer's own
		// interpolated impedance.
		var wooferFilter = AcousticsEngine.ThreeWayWooferFilter(
			crossover, midrange.ImpedanceOhms, tweeter.ImpedanceOhms, WooferImpedanceAt(result));
		var wooferAttenuationDb = AcousticsEngine.EffectiveThreeWayWooferAttenuationDb(crossover);
		var wooferCurve = new List<double>(freqs.Count);
		var wooferSpliceDb = WooferSpliceDb(result, inputs.WooferMeasured, inputs.WooferSpliceHz);
		// Indexes MolMaxSplDb by frequency index, so it must have at least as many points as
		// FrequencyHz. Attenuation is subtracted, and a missing splice adds 0 dB.
		for (var i = 0; i < freqs.Count; i++)
			wooferCurve.Add(result.MolMaxSplDb[i]
				+ (wooferSpliceDb?[i] ?? 0)
				+ wooferFilter(freqs[i]) - wooferAttenuationDb
				+ AcousticsEngine.EqBandGainDb(AcousticsEngine.EqBandsFor(crossover.Mode, crossover.WooferEqBands), freqs[i]));
		// Added to the mid and tweeter curves only. The woofer curve above takes MolMaxSplDb
		// without it.
		var multiSpeakerGainDb = AcousticsEngine.SeparateSpeakerCountGainDb(result.SpeakerCount, result.UseTwoSpeakerAdvanced);
		var midAttenuationDb = AcousticsEngine.EffectiveMidAttenuationDb(crossover, midrange.ImpedanceOhms);
		// The tweeter call below passes the same 2.83 argument, so both power-limited curves share
		// one drive level. ListenerDistanceAttenuationDb must cover every index of the returned
		// curve.
		var midCurve = AcousticsEngine.MidrangeMolPowerLimitedDb(
			midrange, crossover, 2.83, freqs, AcousticsEngine.EffectiveBoxVolumeLiters(enclosure))
			.Select((db, i) => db + result.ListenerDistanceAttenuationDb[i]
				+ (inputs.MidrangeBaffleStepDb?.Invoke(freqs[i]) ?? 0) - midAttenuationDb
				+ AcousticsEngine.EqBandGainDb(AcousticsEngine.EqBandsFor(crossover.Mode, crossover.MidEqBands), freqs[i])
				+ AcousticsEngine.ShelfGainDb(midBassShelf, freqs[i], isLowShelf: true) + AcousticsEngine.ShelfGainDb(midTrebleShelf, freqs[i], isLowShelf: false)
				+ AcousticsEngine.LinkwitzTransformGainDb(midLinkwitzTransform, freqs[i],
					AcousticsEngine.MidrangeNaturalRolloffDb(midrange, AcousticsEngine.EffectiveBoxVolumeLiters(enclosure), freqs[i]))
				+ multiSpeakerGainDb).ToList();
		var tweeterAttenuationDb = AcousticsEngine.EffectiveThreeWayTweeterAttenuationDb(crossover, tweeter.ImpedanceOhms);
		// The adapter feeds MidHighFrequencyHz in as the two-way crossover frequency, so the
		// tweeter's limit is computed at the mid/high split.
		var tweeterCurve = AcousticsEngine.TweeterMolPowerLimitedDb(
			tweeter, TweeterCrossoverAdapter(crossover), 2.83, freqs)
			.Select((db, i) => db + result.ListenerDistanceAttenuationDb[i]
				+ (inputs.TweeterBaffleStepDb?.Invoke(freqs[i]) ?? 0) - tweeterAttenuationDb
				+ AcousticsEngine.EqBandGainDb(AcousticsEngine.EqBandsFor(crossover.Mode, crossover.TweeterEqBands), freqs[i])
				+ AcousticsEngine.ShelfGainDb(tweeterBassShelf, freqs[i], isLowShelf: true) + AcousticsEngine.ShelfGainDb(tweeterTrebleShelf, freqs[i], isLowShelf: false)
				+ multiSpeakerGainDb).ToList();
		// Network-consistent phases drive the complex sum, with the mid and tweeter polarities applied.
		var (wooferPhase, midPhase, tweeterPhase) = ThreeWayPhases(result, midrange, tweeter, inputs, enclosure);
		// Polarity is resolved separately and applied only to the mid and tweeter. The woofer
		// phase stays as the reference.
		var (midFlipPolarity, tweeterFlipPolarity) = ResolveThreeWayPolarity(result, midrange, tweeter, inputs, enclosure);
		// The woofer sits at offset 0, so the mid and tweeter offsets are measured from the
		// woofer's acoustic center.
		var sum = AcousticsEngine.CombineWaysSpl(freqs,
			new (double, IReadOnlyList<double>, IReadOnlyList<double>)[]
			{
				(0.0, wooferCurve, wooferPhase),
				(crossover.MidOffsetCm, midCurve, AcousticsEngine.Reversed(midPhase, midFlipPolarity)),
				(crossover.TweeterOffsetCm, tweeterCurve, AcousticsEngine.Reversed(tweeterPhase, tweeterFlipPolarity))
			});
		return (wooferCurve, midCurve, tweeterCurve, sum);
	}

	/// <summary>Design-wide SPL curve: the three-way sum, the two-way sum, or the woofer's absolute SPL
	/// (with its crossover when that is enabled and present).</summary>
	private List<double> DesignSplDb(SpeakerProject design, SimulationResult result,
		SpeakerRoomCrossoverConfig? slotCrossoverOverride = null, RoomAdvancedPlacementConfig? placement = null)
	{
		// The three-way check comes first, so a design with both the two-way and three-way
		// crossovers enabled is drawn as a three-way.
		if (!design.ThreeWayCrossover.Enabled)
		{
			// With neither multi-way crossover on, the woofer's own curve is used. An enabled
			// woofer crossover whose curve came back empty falls back to the plain absolute SPL.
			if (!design.TwoWayCrossover.Enabled)
				return design.Crossover.Enabled && result.SplDbAbsoluteWithCrossover.Count > 0
					? result.SplDbAbsoluteWithCrossover
					: result.SplDbAbsolute;
			// Item3 is the two-way sum curve.
			return ComputeTwoWayCurves(result, design.Tweeter,
				ResolvedTwoWay(design, slotCrossoverOverride, placement), design.Enclosure, true).Item3;
		}
		var threeWay = ResolvedThreeWay(design, slotCrossoverOverride, placement);
		var smooth = ComputeThreeWayCurves(result, design.Midrange, design.Tweeter, threeWay, design.Enclosure, true);
		return smooth.Item4;
	}

	/// <summary>Design-wide maximum-output curve, chosen the same way as <see cref="DesignSplDb"/>:
	/// the three-way sum, the two-way curve, or the woofer's maximum SPL.</summary>
	private List<double> DesignMolDb(SpeakerProject design, SimulationResult result)
	{
		// Same precedence as DesignSplDb: the three-way wins over the two-way, which wins over the
		// woofer alone.
		if (!design.ThreeWayCrossover.Enabled)
		{
			if (!design.TwoWayCrossover.Enabled)
				return result.MolMaxSplDb;
			return ComputeTwoWayMolCurves(result, design.Tweeter,
				ResolvedTwoWay(design), design.Enclosure).Item3;
		}
		var threeWay = ResolvedThreeWay(design);
		return ComputeThreeWayMolCurves(result, design.Midrange, design.Tweeter, threeWay, design.Enclosure).Sum;
	}

	/// <summary>Use custom components toggled (either direction) — seed any still-unset override (from the
	/// published design equations) on an engage, so the checkbox is no longer inert with nothing to edit.</summary>
	private void OnThreeWayUseCustomComponentsToggled()
	{
		// Seeding happens only when the box is ticked. Unticking leaves every override as it was,
		// and overwrite: false keeps any values the user already typed.
		if (ThreeWayCrossover.UseCustomComponents) SeedThreeWayParts(overwrite: false);
		OnParameterChanged();
	}

	/// <summary>A crossover-design dropdown changed — in passive L-C + custom mode reseed the overrides from
	/// the newly chosen design (overwriting them); then recompute.</summary>
	private void OnThreeWayDesignChanged()
	{
		// Only passive L-C designs with custom parts reseed. In other modes a design change leaves
		// the overrides alone.
		if (ThreeWayCrossover.Mode == CrossoverMode.PassiveLc && ThreeWayCrossover.UseCustomComponents)
			SeedThreeWayParts(overwrite: true);
		OnParameterChanged();
	}

	/// <summary>Pre-fills the three-way crossover's part overrides from its current published design
	/// (<see cref="AcousticsEngine.PassiveThreeWayCrossoverComponents"/>). With <paramref name="overwrite"/>
	/// false each part is seeded only while its override is still unset (see <see cref="SeededPart"/>);
	/// with it true (a design dropdown just changed) always. Nothing is seeded when the design yields no
	/// components.</summary>
		private void SeedThreeWayParts(bool overwrite)
		{
			var cfg = ThreeWayCrossover;
			// The woofer impedance comes from the crossover config, while the mid and tweeter
			// impedances come from their driver configs.
			var seed = AcousticsEngine.PassiveThreeWayCrossoverComponents(
				cfg.LowMidFrequencyHz, cfg.MidHighFrequencyHz, cfg.Order, cfg.WooferImpedanceOhms,
				Midrange.ImpedanceOhms, Tweeter.ImpedanceOhms, cfg.WooferAttenuationDb, cfg.MidAttenuationDb,
				cfg.TweeterAttenuationDb, cfg.Alignment, cfg.CustomQ);
			// A null result leaves every override and its include flag untouched.
			if (seed is not { } parts) return;
			// Positional deconstruction: the names must follow the order
			// PassiveThreeWayCrossoverComponents returns. Same-typed fields would not catch a swap
			// at compile time.
			var (woofer, wCap, mhCap, mhInd, mlInd, mlCap, twCap, tweeter, wPad, mPad, tPad) = parts;
			(cfg.WooferInductorMhOverride, cfg.IncludeWooferInductorOverride) = SeededPart(cfg.WooferInductorMhOverride, cfg.IncludeWooferInductorOverride, woofer, 2, overwrite);
			(cfg.WooferCapacitorUfOverride, cfg.IncludeWooferCapacitorOverride) = SeededPart(cfg.WooferCapacitorUfOverride, cfg.IncludeWooferCapacitorOverride, wCap, 1, overwrite);
			(cfg.MidHighpassCapacitorUfOverride, cfg.IncludeMidHighpassCapacitorOverride) = SeededPart(cfg.MidHighpassCapacitorUfOverride, cfg.IncludeMidHighpassCapacitorOverride, mhCap, 1, overwrite);
			(cfg.MidHighpassInductorMhOverride, cfg.IncludeMidHighpassInductorOverride) = SeededPart(cfg.MidHighpassInductorMhOverride, cfg.IncludeMidHighpassInductorOverride, mhInd, 2, overwrite);
			(cfg.MidLowpassInductorMhOverride, cfg.IncludeMidLowpassInductorOverride) = SeededPart(cfg.MidLowpassInductorMhOverride, cfg.IncludeMidLowpassInductorOverride, mlInd, 2, overwrite);
			(cfg.MidLowpassCapacitorUfOverride, cfg.IncludeMidLowpassCapacitorOverride) = SeededPart(cfg.MidLowpassCapacitorUfOverride, cfg.IncludeMidLowpassCapacitorOverride, mlCap, 1, overwrite);
			(cfg.TweeterCapacitorUfOverride, cfg.IncludeTweeterCapacitorOverride) = SeededPart(cfg.TweeterCapacitorUfOverride, cfg.IncludeTweeterCapacitorOverride, twCap, 1, overwrite);
			(cfg.TweeterInductorMhOverride, cfg.IncludeTweeterInductorOverride) = SeededPart(cfg.TweeterInductorMhOverride, cfg.IncludeTweeterInductorOverride, tweeter, 2, overwrite);
			(cfg.WooferLPadSeriesOhmsOverride, cfg.WooferLPadShuntOhmsOverride, cfg.IncludeWooferLPadOverride) = SeededPad(cfg.WooferLPadSeriesOhmsOverride, cfg.WooferLPadShuntOhmsOverride, cfg.IncludeWooferLPadOverride, wPad, overwrite);
			(cfg.MidLPadSeriesOhmsOverride, cfg.MidLPadShuntOhmsOverride, cfg.IncludeMidLPadOverride) = SeededPad(cfg.MidLPadSeriesOhmsOverride, cfg.MidLPadShuntOhmsOverride, cfg.IncludeMidLPadOverride, mPad, overwrite);
			(cfg.TweeterLPadSeriesOhmsOverride, cfg.TweeterLPadShuntOhmsOverride, cfg.IncludeTweeterLPadOverride) = SeededPad(cfg.TweeterLPadSeriesOhmsOverride, cfg.TweeterLPadShuntOhmsOverride, cfg.IncludeTweeterLPadOverride, tPad, overwrite);
		}

	// ---- Equalization: parametric EQ bands (per-driver, 0..N per speaker) ----
	private void AddEqBand(List<EqBand> bands) { bands.Add(new EqBand()); OnParameterChanged(); }
	/// <summary>
	/// When the band is not in the list nothing is removed, but the recompute still runs.
	/// </summary>
	private void RemoveEqBand(List<EqBand> bands, EqBand band) { bands.Remove(band); OnParameterChanged(); }

	/// <summary>Use custom components toggled (either direction) — seed any still-unset override (from the
	/// published design equations) on an engage, so the checkbox is no longer inert with nothing to edit.</summary>
	private void OnUseCustomComponentsToggled()
	{
		if (TwoWayCrossover.UseCustomComponents) SeedTwoWayParts(overwrite: false);
		OnParameterChanged();
	}

	/// <summary>A crossover-design dropdown changed — in passive L-C + custom mode reseed the overrides from
	/// the newly chosen design (overwriting them); then recompute.</summary>
	private void OnTwoWayDesignChanged()
	{
		// Reseeding with overwrite replaces edited part values with the new design's values.
		if (TwoWayCrossover.Mode == CrossoverMode.PassiveLc && TwoWayCrossover.UseCustomComponents)
			SeedTwoWayParts(overwrite: true);
		OnParameterChanged();
	}

	/// <summary>Pre-fills the two-way crossover's part overrides from its current published design
	/// (<see cref="AcousticsEngine.PassiveCrossoverComponents"/>). With <paramref name="overwrite"/>
	/// false each part is seeded only while its override is still unset (see <see cref="SeededPart"/>);
	/// with it true (a design dropdown just changed) always. Nothing is seeded when the design yields no
	/// components.</summary>
		private void SeedTwoWayParts(bool overwrite)
		{
			var cfg = TwoWayCrossover;
			var seed = AcousticsEngine.PassiveCrossoverComponents(cfg.FrequencyHz, cfg.Order,
				cfg.WooferImpedanceOhms, Tweeter.ImpedanceOhms,
				cfg.WooferAttenuationDb, cfg.TweeterAttenuationDb, cfg.Alignment, cfg.CustomQ);
			// A null result leaves every override untouched.
			if (seed is not { } parts) return;
			// Positional, like the three-way seed: the order must match
			// PassiveCrossoverComponents. Inductors pass 2 and capacitors pass 1 to SeededPart, as
			// in the three-way seed.
			var (woofer, wCap, tCap, tweeter, wPad, tPad) = parts;
			(cfg.WooferInductorMhOverride, cfg.IncludeWooferInductorOverride) = SeededPart(cfg.WooferInductorMhOverride, cfg.IncludeWooferInductorOverride, woofer, 2, overwrite);
			(cfg.WooferCapacitorUfOverride, cfg.IncludeWooferCapacitorOverride) = SeededPart(cfg.WooferCapacitorUfOverride, cfg.IncludeWooferCapacitorOverride, wCap, 1, overwrite);
			(cfg.TweeterCapacitorUfOverride, cfg.IncludeTweeterCapacitorOverride) = SeededPart(cfg.TweeterCapacitorUfOverride, cfg.IncludeTweeterCapacitorOverride, tCap, 1, overwrite);
			(cfg.TweeterInductorMhOverride, cfg.IncludeTweeterInductorOverride) = SeededPart(cfg.TweeterInductorMhOverride, cfg.IncludeTweeterInductorOverride, tweeter, 2, overwrite);
			(cfg.WooferLPadSeriesOhmsOverride, cfg.WooferLPadShuntOhmsOverride, cfg.IncludeWooferLPadOverride) = SeededPad(cfg.WooferLPadSeriesOhmsOverride, cfg.WooferLPadShuntOhmsOverride, cfg.IncludeWooferLPadOverride, wPad, overwrite);
			(cfg.TweeterLPadSeriesOhmsOverride, cfg.TweeterLPadShuntOhmsOverride, cfg.IncludeTweeterLPadOverride) = SeededPad(cfg.TweeterLPadSeriesOhmsOverride, cfg.TweeterLPadShuntOhmsOverride, cfg.IncludeTweeterLPadOverride, tPad, overwrite);
		}
}
