/*
 * Builds per-slot room simulations, combines them at a listening point and runs a room-sensitivity
 * sweep that moves the listener to offset positions. It also keeps each room's stored
 * speaker-design indices pointing at the right projects when the project list changes, and
 * supplies small helpers for crossover schematics. For each position, RoomResponseSlots lists the
 * room's slots, SimulateDesignAtPosition simulates each slot as a lone speaker, and
 * SumSlotsAtListener merges the results into one level curve. RunRoomSensitivityCalculator cancels
 * any earlier run before it starts. It keeps its token source in _roomSensitivityCts and stores
 * RoomSensitivityRawResult with an input snapshot that RoomSensitivityIsStale compares later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Shared;
using System.Threading;
using System.Threading.Tasks;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : ComponentBase, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
{
    /// <summary>
    /// Moves each assigned slot index at or after insertedIndex up by one, so the slot keeps the
    /// same project. The new index is then clamped to 0..Projects.Count-1. Example: with projects
    /// A, B, C and a slot on index 1 (B), inserting at 1 turns the slot into 2, and B now sits
    /// there.
    /// </summary>
    private void RemapSpeakerDesignsAfterInsertion(int insertedIndex)
    {
        foreach (RoomSetup room in Rooms)
        {
            RoomAdvancedPlacementConfig? placement = room?.Placement;
            if (placement is null) continue;
            // Slots are 1-based and run up to MaxSpeakerCount rather than the room's SpeakerCount,
            // so slots beyond the current count are remapped too.
            for (int slot = 1; slot <= RoomLayoutGeometry.MaxSpeakerCount; slot++)
            {
                // Slots with no design assigned are left untouched.
                if (placement.SpeakerDesignIndexFor(slot) is not int index)
                    continue;
                if (index >= insertedIndex)
                    placement.SetSpeakerDesignIndex(slot, Math.Clamp(index + 1, 0, Math.Max(Projects.Count - 1, 0)));
            }
        }
    }

    /// <summary>
    /// Indices above removedIndex shift down by one. A slot on the removed index keeps its number,
    /// so it falls to the project that moved into that place, or to the last project after the
    /// clamp. Example: removing index 2 of A, B, C leaves a slot on 2 clamped to 1 (B).
    /// </summary>
    private void RemapSpeakerDesignsAfterRemoval(int removedIndex)
    {
        foreach (RoomSetup room in Rooms)
        {
            RoomAdvancedPlacementConfig? placement = room?.Placement;
            if (placement is null) continue;
            for (int slot = 1; slot <= RoomLayoutGeometry.MaxSpeakerCount; slot++)
            {
                if (placement.SpeakerDesignIndexFor(slot) is not int index)
                    continue;
                var adjusted = index > removedIndex ? index - 1 : index;
                // Every assigned slot is rewritten, not only the shifted ones, so all of them are
                // brought back into range.
                placement.SetSpeakerDesignIndex(slot, Math.Clamp(adjusted, 0, Math.Max(Projects.Count - 1, 0)));
            }
        }
    }

    /// <summary>
    /// Returns <paramref name="design"/>'s own <see cref="SpeakerProject.Result"/> when it is the main
    /// calculation for this slot and was simulated as a single speaker on this sweep grid with the
    /// current smoothing; null otherwise.
    /// </summary>
    private SimulationResult? ResultReusableForRoomResponse(
        SpeakerProject design, RoomSetup room, SpeakerRoomCrossoverConfig slotCrossover, int sweepPoints)
    {
        SimulationResult? result = design.Result;
        // Reuse also needs a single-speaker result, the same point count and the same smoothing.
        // Otherwise the main result would not match what a fresh slot simulation would give.
        if (result is null || !SlotIsTheMainCalculation(design, room, slotCrossover)
            || result.SpeakerCount != 1 || result.FrequencyHz.Count != sweepPoints
            || design.ResultSmoothingFraction != SplSmoothingFractionOfOctave)
            return null;
        // The sweep endpoints are compared with a relative tolerance of 1e-9. For example, a 20 Hz
        // minimum allows a difference of 2e-8 Hz.
        return Math.Abs(result.FrequencyHz[0] - EffectiveSweepFMinHz) <= 1e-9 * EffectiveSweepFMinHz
            && Math.Abs(result.FrequencyHz[^1] - SweepFMaxHz) <= 1e-9 * SweepFMaxHz
                ? result : null;
    }

    /// <summary>Whether <paramref name="design"/>'s slot on <paramref name="room"/> is what the
    /// main calculation already shows — the current design in the current room, with the same
    /// room crossover (or none that filters anything).</summary>
    private bool SlotIsTheMainCalculation(
        SpeakerProject design, RoomSetup room, SpeakerRoomCrossoverConfig slotCrossover)
    {
        // These are reference comparisons: only the very objects that are current count.
        if (design != CurrentProject || room != CurrentRoom)
            return false;
        SpeakerRoomCrossoverConfig? mainCrossover = RoomCrossoverForDesign(design, room);
        // If the main calculation has a room crossover for this design, the slot must use that
        // same config object. Otherwise the slot's crossover must filter nothing.
        return mainCrossover is not null ? ReferenceEquals(mainCrossover, slotCrossover) : !slotCrossover.FiltersAnything;
    }

    /// <summary>The display names of the simulations a room-response run will compute, used as the
    /// progress steps. None when the chart is hidden or in Simplified mode; a room with a single
    /// speaker skips the slot <see cref="SlotIsTheMainCalculation"/> already covers.</summary>
    private List<string> RoomResponseSweepsToFollow()
    {
        List<string> sweeps = new();
        // No progress steps are listed when the room-response chart will not be computed.
        if (SimplifiedMode || !IsChartVisible("roomresponse"))
            return sweeps;

        foreach ((int _, RoomSetup room) in RoomsForResponse())
        {
            // SpeakerCount is clamped to at least 1, so every room contributes at least one slot.
            int speakerCount = Math.Clamp(room.Placement.SpeakerCount, 1, RoomLayoutGeometry.MaxSpeakerCount);
            for (int slot = 1; slot <= speakerCount; slot++)
            {
                SpeakerProject design = DesignForSpeakerSlotIn(room, slot);
                SpeakerRoomCrossoverConfig slotCrossover = room.Placement.SpeakerCrossoverFor(slot);
                // The main-calculation slot is skipped only when it is the room's only speaker.
                // With several speakers every slot is listed.
                if (speakerCount == 1 && SlotIsTheMainCalculation(design, room, slotCrossover))
                    continue;
                // If the design is not in Projects, IndexOf gives -1 to ProjectDisplayName.
                sweeps.Add(ProjectDisplayName(design, Projects.IndexOf(design)));
            }
        }
        return sweeps;
    }

    /// <summary>
    /// All room-response steps share the id "room-response" and differ only in their localized
    /// label.
    /// </summary>
    private CalculationProgress.Step RoomResponseStep(string label) =>
        new("room-response", T("progress_room_response", label));

    /// <summary>Sums the slot simulations at the listener: each slot's coherent share as a pressure
    /// vector, rotated by <c>e^(−j2πf·delay/1000)</c>, plus its diffuse share as energy, giving the
    /// total level in dB. Also returns each slot's own level in dB. Null when a simulation has
    /// fewer listener pressure points than the sweep.</summary>
    private (List<double> TotalDb, List<(string Id, List<double> SlotMagnitudeDb)> Slots)?
        SumSlotsAtListener(IReadOnlyList<(string Id, SimulationResult Sim, double DelayMs,
            SpeakerProject Design, SpeakerRoomCrossoverConfig Crossover, RoomAdvancedPlacementConfig Slot)> slotSims)
    {
        // The frequency grid comes from the first slot and is used for all of them. An empty
        // slotSims list throws here.
        List<double> freqs = slotSims[0].Sim.FrequencyHz;
        // reRe and reIm hold the running real and imaginary parts of the coherent sum. diffuse
        // holds the running energy of the diffuse shares.
        var reRe = new double[freqs.Count];
        var reIm = new double[freqs.Count];
        var diffuse = new double[freqs.Count];
        var slotMagnitudeDb = new List<(string Id, List<double> SlotMagnitudeDb)>(slotSims.Count);
        foreach ((string id, SimulationResult sim, double delayMs, SpeakerProject design,
                 SpeakerRoomCrossoverConfig crossoverConfig, RoomAdvancedPlacementConfig placement) in slotSims)
        {
            List<double> designSplDb = DesignSplDb(design, sim, crossoverConfig, placement);
            // Any slot whose listener pressure or level curve is shorter than the grid makes the
            // whole sum null.
            if (sim.ListenerPressureRe.Count < freqs.Count
                || sim.ListenerPressureIm.Count < freqs.Count
                || designSplDb.Count < freqs.Count)
                return null;
            var slotMagnitudes = new List<double>(freqs.Count);
            for (int i = 0; i < freqs.Count; i++)
            {
                // The design's level as a linear magnitude, split into a diffuse share (summed as
                // energy) and a coherent share (summed as a pressure vector).
                double linearMagnitude = Math.Pow(10.0,
                    designSplDb[i] / 20d);
                // A missing diffuse share counts as 0, which means fully coherent.
                double diffuseShare = i < sim.ListenerDiffuseShare.Count ? sim.ListenerDiffuseShare[i] : 0;
                diffuse[i] += linearMagnitude * linearMagnitude * diffuseShare;
                // The split keeps the slot's energy whole: coherent² plus diffuse energy equals
                // magnitude². Example: magnitude 1 with share 0.36 gives diffuse energy 0.36 and
                // coherent amplitude 0.8, and 0.64 + 0.36 = 1.
                double coherentRe = linearMagnitude * Math.Sqrt(1d - diffuseShare);
                // The coherent share takes the phase of the simulated listener pressure; zero
                // pressure leaves it unrotated.
                double fieldRe = sim.ListenerPressureRe[i], fieldIm = sim.ListenerPressureIm[i];
                double fieldModulus = Math.Sqrt(fieldRe * fieldRe + fieldIm * fieldIm);
                // The unit phasor field/|field| carries only the simulated phase, so the magnitude
                // still comes from the design's level curve.
                double pointRe = fieldModulus > 0 ? coherentRe * fieldRe / fieldModulus : coherentRe;
                double pointIm = fieldModulus > 0 ? coherentRe * fieldIm / fieldModulus : 0;

                if (delayMs != 0)
                {
                    // The delay is in milliseconds, hence the division by 1000. Example: 1 ms at
                    // 500 Hz gives a phase of -π, which flips the sign of the phasor.
                    double phase = -2 * Math.PI * freqs[i] * delayMs / 1000.0;
                    double cos = Math.Cos(phase);
                    double sin = Math.Sin(phase);
                    // The temporary re is needed because pointIm must be computed from the
                    // unrotated pointRe.
                    double re = pointRe * cos - pointIm * sin;
                    pointIm = pointRe * sin + pointIm * cos;
                    pointRe = re;
                }
                reRe[i] += pointRe;
                reIm[i] += pointIm;
                // The per-slot level ignores phase and delay and is floored at 1e-12, which is
                // -240 dB.
                slotMagnitudes.Add(20d * Math.Log10(Math.Max(linearMagnitude, 1e-12)));
            }
            slotMagnitudeDb.Add((id, slotMagnitudes));
        }

        var totalDb = new List<double>(freqs.Count);
        for (int i = 0; i < freqs.Count; i++)
        {
            // Total = sqrt(|coherent sum|² + diffuse energy). Example: two fully coherent slots of
            // magnitude 1 in phase give 2, about +6.02 dB. At 180° apart they give 0, which is
            // floored to -240 dB.
            double magnitude = Math.Sqrt(reRe[i] * reRe[i] + reIm[i] * reIm[i] + diffuse[i]);
            totalDb.Add(20d * Math.Log10(Math.Max(magnitude, 1e-12)));
        }
        return (totalDb, slotMagnitudeDb);
    }

    /// <summary>The room's speaker slots in order: each slot's design, its effective placement
    /// (with the slot's own listener distance), its delay and its room crossover.</summary>
    private List<(string Id, SpeakerProject Design, RoomAdvancedPlacementConfig Placement, double DelayMs, SpeakerRoomCrossoverConfig Crossover)> RoomResponseSlots(RoomSetup roomSetup)
    {
        int speakerCount = Math.Clamp(roomSetup.Placement.SpeakerCount, 1, RoomLayoutGeometry.MaxSpeakerCount);
        var slots = new List<(string Id, SpeakerProject Design, RoomAdvancedPlacementConfig Placement, double DelayMs, SpeakerRoomCrossoverConfig Crossover)>(speakerCount);
        for (int slot = 1; slot <= speakerCount; slot++)
        {
            SpeakerProject design = DesignForSpeakerSlotIn(roomSetup, slot);
            // The effective placement is built from the design and the slot's position.
            RoomAdvancedPlacementConfig placement = EffectivePlacementFor(design, roomSetup,
                roomSetup.Placement.SpeakerPositionCm(slot));
            // Each slot is simulated at its own distance to the listener.
            placement.ListenerDistanceCm = roomSetup.Placement.ListenerDistanceCmFor(slot);
            // The Id is the design's display name, so two slots using the same design get the same
            // Id.
            slots.Add((ProjectDisplayName(design, Projects.IndexOf(design)),
                design, placement, roomSetup.Placement.SpeakerDelayMsFor(slot),
                roomSetup.Placement.SpeakerCrossoverFor(slot)));
        }
        return slots;
    }

    /// <summary>Simulates <paramref name="design"/> as a single speaker on
    /// <paramref name="slotPlacement"/>; the slot's room crossover replaces the design's crossover
    /// when it filters anything.</summary>
    private SimulationResult SimulateDesignAtPosition(
        SpeakerProject design, RoomSetup room, RoomAdvancedPlacementConfig slotPlacement,
        SpeakerRoomCrossoverConfig slotCrossover, int sweepPoints, CancellationToken token)
    {
        // The single-speaker count is set on a clone rather than on the passed placement.
        RoomAdvancedPlacementConfig placement = slotPlacement.Clone();
        placement.SpeakerCount = 1;
        (bool wantsTweeterWay, bool wantsMidrangeWay) = WantsWayHeights(design, placement);
        // Simplified mode: the same synthesized driver every other simulation site reads.
        Driver driverForSimulation = SimplifiedMode
            ? AcousticsEngine.SynthesizeSimplifiedDriver(design.Driver.Name, design.Driver.Fs,
                design.Driver.Qts, design.Driver.Vas)
            : design.Driver;
        // This runs before the directivity profile and baffle-step function are built from the
        // design.
        SyncBaffleWidthFromBox(design);
        // The same directivity profile the main calculation runs with.
        DirectivityProfile directivity = BuildDirectivityProfile(design);
        // When the slot's room crossover filters something, the design's own crossover is passed
        // as null and the room crossover function is used instead. The call is wrapped by
        // SimulateWithWayHeights with the tweeter and midrange heights from WantsWayHeights.
        return SimulateWithWayHeights(() => Engine.Simulate(
            driverForSimulation,
            design.Enclosure,
            room.RoomGain,
            slotCrossover is { FiltersAnything: true }
                ? null
                : design.Crossover,
            placement,
            0d,
            2.83,
            sweepPoints,
            EffectiveSweepFMinHz,
            SweepFMaxHz,
            token,
            PassiveMultiwayCrossoverActiveFor(design) ? null : design.DriverToneShaping,
            ComputeOperatingPowerWatts(design),
            directivity,
            BuildBaffleStepFunction(design, design.Driver.Sd, true, "driver"),
            BuildRoomCrossoverFunction(slotCrossover)),
                room.RoomGain, placement, wantsTweeterWay, wantsMidrangeWay,
                placement.TweeterZCm, placement.MidrangeZCm, EffectiveSweepFMinHz, SweepFMaxHz, sweepPoints, directivity, 0, token);
    }

    private bool RoomSensitivityShowRelative
    {
        // The setting lives in Workspace.Results rather than in a field of this component.
        get => Workspace.Results.RoomSensitivityShowRelative;
        set => Workspace.Results.RoomSensitivityShowRelative = value;
    }

    private void OnRoomSensitivityShowRelativeChanged(ChangeEventArgs e)
    {
        // Any value that is not a bool turns the relative view off.
        RoomSensitivityShowRelative = e.Value is bool v && v;
        // A re-render is flagged only when there is a result to redraw.
        if (RoomSensitivityRawResult != null)
            _pendingChartsRender = true;
    }

    /// <summary>
    /// Stale means a result exists but at least one input in the snapshot has changed since it was
    /// computed.
    /// </summary>
    private bool RoomSensitivityIsStale =>
        RoomSensitivityRawResult != null &&
        RoomSensitivityCalculatedSnapshot != ComputeRoomSensitivitySnapshot();

    /// <summary>
    /// The snapshot extends the room-response snapshot with each offset's enable flag and distance,
    /// so changing any of them marks the result stale.
    /// </summary>
    private string ComputeRoomSensitivitySnapshot() => string.Join('|',
        ComputeRoomResponseSnapshot(),
        RoomSensitivityBackEnabled, RoomSensitivityBackDistanceCm,
        RoomSensitivityFrontEnabled, RoomSensitivityFrontDistanceCm,
        RoomSensitivityLeftEnabled, RoomSensitivityLeftDistanceCm,
        RoomSensitivityRightEnabled, RoomSensitivityRightDistanceCm,
        RoomSensitivityAboveEnabled, RoomSensitivityAboveDistanceCm,
        RoomSensitivityBelowEnabled, RoomSensitivityBelowDistanceCm);

    /// <summary>
    /// Runs the main room simulation at the listener and at each enabled offset position on a
    /// background task. It then stores the summed levels, the frequency axis and the snapshot of
    /// the inputs used.
    /// </summary>
    private async Task RunRoomSensitivityCalculator()
    {
        // A new run cancels the previous one. That run's catch then returns without committing
        // anything.
        _roomSensitivityCts?.Cancel();
        _roomSensitivityCts?.Dispose();
        _roomSensitivityCts = null;
        // Invalid room dimensions or a missing main result clear the sensitivity result.
        if (!RoomDimensionsValid || Result == null)
        {
            RoomSensitivityRawResult = null;
            return;
        }

        RoomSetup room = CurrentRoom;
        List<(string Id, SpeakerProject Design, RoomAdvancedPlacementConfig Placement, double DelayMs, SpeakerRoomCrossoverConfig Crossover)> slots = RoomResponseSlots(room);
        int sweepPoints = AcousticsEngine.SweepPointsFor(room.RoomGain);
        bool roomModelingEnabled = RoomGain.Enabled;
        (double clampMinX, double clampMaxX, double clampMinY, double clampMaxY) = RoomGain.Polygon.BoundingBoxCm();
        var positions = new List<(string Id, double X, double Y, double Z)>();
        void AddOffsetPosition(string id, double enabled, double offsetX, double offsetY, double offsetZ)
        {
            // The callers below pass 1 or 0, so only enabled offsets are added.
            if (enabled <= 0)
                return;

            positions.Add((
                id,
                Math.Clamp(AdvancedPlacement.ListenerXCm + offsetX, clampMinX, clampMaxX),
                Math.Clamp(AdvancedPlacement.ListenerYCm + offsetY, clampMinY, clampMaxY),
                AdvancedPlacement.ListenerZCm + offsetZ));
        }

        // Back is +Y, front -Y, left -X, right +X, above +Z and below -Z. Example: a listener at
        // Y=300 with back at 50 gives Y=350, clamped to the box's maximum Y.
        AddOffsetPosition("tools_roomsens_back", RoomSensitivityBackEnabled
            ? 1 : 0, 0, RoomSensitivityBackDistanceCm, 0);
        AddOffsetPosition("tools_roomsens_front", RoomSensitivityFrontEnabled
            ? 1 : 0, 0, -RoomSensitivityFrontDistanceCm, 0);
        AddOffsetPosition("tools_roomsens_left", RoomSensitivityLeftEnabled
            ? 1 : 0, -RoomSensitivityLeftDistanceCm, 0, 0);
        AddOffsetPosition("tools_roomsens_right", RoomSensitivityRightEnabled
            ? 1 : 0, RoomSensitivityRightDistanceCm, 0, 0);
        AddOffsetPosition("tools_roomsens_above", RoomSensitivityAboveEnabled
            ? 1 : 0, 0, 0, RoomSensitivityAboveDistanceCm);
        AddOffsetPosition("tools_roomsens_below", RoomSensitivityBelowEnabled
            ? 1 : 0, 0, 0, -RoomSensitivityBelowDistanceCm);

        // The snapshot is taken before the await, so edits made during the run leave the result
        // marked stale.
        string snapshot = ComputeRoomSensitivitySnapshot();

        // The listener is always position 0, which the result indexing below relies on.
        var swept = new List<(string Id, double X, double Y, double Z)>
        {
            ("tools_roomsens_chart_legend_listener", AdvancedPlacement.ListenerXCm,
                AdvancedPlacement.ListenerYCm, AdvancedPlacement.ListenerZCm),
        };
        // Offset positions are swept only when room modelling is on.
        if (roomModelingEnabled)
            swept.AddRange(positions);

        CancellationTokenSource cts = new();
        _roomSensitivityCts = cts;
        CancellationToken token = cts.Token;
        // One progress step per swept position, labelled with its localized id.
        CalculationProgress.Run progressRun = _progress.Start(swept.Select(p => new CalculationProgress.Step("room-sensitivity", T(p.Id))).ToList());
        List<List<(string Id, SimulationResult Sim, double DelayMs, SpeakerProject Design, SpeakerRoomCrossoverConfig Crossover, RoomAdvancedPlacementConfig Slot)>> swept_results;
        try
        {
            // The outer select runs once per position and the inner one once per slot. The token
            // is passed both to Task.Run and to each simulation.
            swept_results = await Task.Run(() => swept.Select((position, index) =>
            {
                _progress.BeginStep(progressRun, index);
                return slots.Select(slot =>
                {
                    // Each slot is simulated on a clone with the listener moved to the swept
                    // position.
                    RoomAdvancedPlacementConfig roomSlot = slot.Placement.Clone();
                    roomSlot.ListenerXCm = position.X;
                    roomSlot.ListenerYCm = position.Y;
                    roomSlot.ListenerZCm = position.Z;
                    SimulationResult sim = SimulateDesignAtPosition(slot.Design, room, roomSlot, slot.Crossover, sweepPoints, token);
                    // The tuple carries the slot's original placement, not the moved clone, into
                    // SumSlotsAtListener.
                    return (slot.Id, sim, slot.DelayMs, slot.Design, slot.Crossover, slot.Placement);
                }).ToList();
            }).ToList(), token);
        }
        catch (OperationCanceledException)
        {
            return; // a newer run supersedes this one; nothing is committed
        }
        finally
        {
            // The field is cleared only if it still holds this run's source, because a newer run
            // may already have replaced it.
            _progress.Finish(progressRun);
            if (ReferenceEquals(_roomSensitivityCts, cts))
                _roomSensitivityCts = null;
            cts.Dispose();
        }

        // Nothing is committed after the component has been disposed.
        if (_disposed) return;
        // Any position whose slot sum is null clears the whole result.
        var roomTotals = swept_results.Select(positionSlots => SumSlotsAtListener(positionSlots)?.TotalDb).ToList();
        if (roomTotals.Count == 0 || roomTotals.Any(total => total == null))
        {
            RoomSensitivityRawResult = null;
            return;
        }

        // Offset i pairs with roomTotals[1 + i]. Take(roomTotals.Count - 1) yields no offsets when
        // only the listener was swept. Example: three enabled offsets with modelling on give four
        // totals.
        List<double> listenerRawDb = roomTotals[0]!;
        // Offsets were swept only with room modelling on; without it only the listener was.
        List<(string Id, List<double> SlotMagnitudeDb)> positionGainDb = positions.Take(roomTotals.Count - 1).Select((position, index) =>
            (position.Id, roomTotals[1 + index]!)).ToList();
        // The frequency axis is copied from the first position's first slot.
        RoomSensitivityRawResult = (new List<double>(swept_results[0][0].Sim.FrequencyHz), listenerRawDb, positionGainDb);
        // A fresh result un-hides the room-sensitivity chart.
        HiddenCharts.Remove("roomsens");
        RoomSensitivityCalculatedSnapshot = snapshot;
        _pendingChartsRender = true;
        StateHasChanged();
    }

    /// <summary>Appends a schematic part only when its value is positive — missing
    /// parts never reach the drawing.</summary>
    private static void AddPart(List<CrossoverSchematic.Part> parts,
        string role, bool acrossDriver, string kind, double? value, string format, string unit)
    {
        // Null, zero and negative values are skipped. Values are formatted with the invariant
        // culture so the decimal separator does not depend on the user's locale.
        if (value is double v && v > 0)
            parts.Add(new CrossoverSchematic.Part(role, acrossDriver, kind,
                v.ToString(format, CultureInfo.InvariantCulture) + " " + unit));
    }

    /// <summary>An LPad as two parts: a series resistor in the driver's lead and a
    /// parallel resistor across it.</summary>
    private static void AddLPad(List<CrossoverSchematic.Part> parts, string way,
        (double SeriesOhms, double ParallelOhms)? pad)
    {
        // A null pad adds nothing, and each resistor still passes the positive-value check in
        // AddPart.
        if (pad is { } lpad)
        {
            AddPart(parts, $"{way}_lpad_series", false, "R", lpad.SeriesOhms, "0.00", "Ω");
            AddPart(parts, $"{way}_lpad_shunt", true, "R", lpad.ParallelOhms, "0.00", "Ω");
        }
    }

    /// <summary>The EQ bands as drawn notch filters, in order. Bands for which
    /// <c>EqNotchComponents</c> returns null are omitted: there is no RLC to draw for them.</summary>
    private static List<CrossoverSchematic.Notch> Notches(List<EqBand> bands, double impedanceOhms)
    {
        var notches = new List<CrossoverSchematic.Notch>();
        foreach (EqBand band in bands)
        {
            (double resistorOhms, double inductorMh, double capacitorUf)? rlc
                = AcousticsEngine.EqNotchComponents(band, impedanceOhms);
            // The tuple is deconstructed only when EqNotchComponents returned a value.
            if (rlc is var (resistorOhms, inductorMh, capacitorUf))
                notches.Add(new CrossoverSchematic.Notch(
                    band.CenterFrequencyHz, band.DepthDb, resistorOhms, inductorMh, capacitorUf));
        }
        return notches;
    }

    /// <summary>
    /// The way's label comes from the localized "threeway_series_" key, and the driver's label
    /// comes from driverKey.
    /// </summary>
    private CrossoverSchematic.Way SchematicWay(string key, string driverKey, bool reversed,
        List<CrossoverSchematic.Part> parts, List<CrossoverSchematic.Notch> notches) =>
        new(key, T($"threeway_series_{key}"), T(driverKey), reversed, parts, notches);

    /// <summary>
    /// Localized labels for the amplifier terminals, the reversed marker and the parallel note.
    /// </summary>
    private CrossoverSchematic.Words SchematicWords() => new(
        T("schematic_amp_plus"), T("schematic_amp_minus"), T("schematic_reversed"), T("schematic_parallel_note"));
}
