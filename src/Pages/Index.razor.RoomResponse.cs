/*
 * Computes the room-response curves for the current room and any compared rooms, and tracks
 * whether the charted result still matches its inputs. RunRoomResponseAsync blocks re-entry with
 * flags, debounces unless it follows a calculation, and plans each room's speaker slots on the UI
 * thread. It then simulates only the slots with no reusable result on a background task under one
 * progress run, sums the slots per room, and publishes the curves back on the renderer.
 * ComputeRoomResponseSnapshot fingerprints the inputs, and RoomResponseIsStale compares that
 * fingerprint with the stored one, queueing a run when auto-update is on. The remaining helpers
 * map speaker slots to designs, falling back to the current project, find a design's room
 * crossover, and repair slot-to-design assignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages
{
    public partial class Index : ComponentBase,
        IResultsCardHost, ICardHost, IDriverCardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost
    {
        /// <summary>
        /// There is no await between the busy check and setting _calculatingRoomResponse, so a
        /// second call arriving meanwhile only records _pendingRoomResponse and returns.
        /// </summary>
        private async Task RunRoomResponseAsync()
        {
            if (_disposed)
            {
                return;
            }

            if (_calculatingRoomResponse)
            {
                _pendingRoomResponse = true;
                return;
            }

            _calculatingRoomResponse = true;
            // progressRun 0 means this call owns no progress run, and finally finishes only a
            // non-zero one. snapshot starts as an empty, non-null string, so the failure path can
            // store it even if the failure happens before the fingerprint is taken.
            var progressRun = 0;
            var snapshot = string.Empty;
            // Renders once so the UI reflects the calculating flag during the debounce.
            StateHasChanged();

            try
            {
                // The previous token source is cancelled and disposed before the new one replaces
                // it. The new token governs the debounce, the background sweep and the final
                // publish check.
                _roomResponseCts?.Cancel();
                _roomResponseCts?.Dispose();
                _roomResponseCts = new CancellationTokenSource();
                var token = _roomResponseCts.Token;

                // The debounce wait is cancellable.
                if (!_roomResponseFollowsCalculation)
                {
                    // A cancelled delay throws OperationCanceledException, which the catch below
                    // swallows without touching the shown results.
                    await Task.Delay(RoomCalculationDebounceMs, token);
                }
                // Cleared whether or not the delay ran, so only a single run directly after a
                // calculation skips the debounce.
                _roomResponseFollowsCalculation = false;

                if (_disposed)
                {
                    return;
                }

                // Cleared after the wait, so requests made during the debounce are served by this
                // run. Later edits surface as a snapshot mismatch in RoomResponseIsStale.
                _pendingRoomResponse = false;
                // Normalised before fingerprinting, so the snapshot records the adjusted smoothing
                // and sweep values.
                NormalizeSmoothingForSweepRange();
                snapshot = ComputeRoomResponseSnapshot();

                // Plan every room and speaker on the UI thread: resolving a slot to
                // its design and filling in the ordinary result we already hold
                // touches component state. Only slots with no such result left to
                // reuse become simulation work, and ALL of it runs as ONE batch — a
                // single progress switch for the whole comparison.
                var plans = new List<(int RoomIndex, RoomSetup Room, int SweepPoints,
                    List<(string Name, SpeakerProject Design, RoomAdvancedPlacementConfig Placement,
                          double RoomHz, SpeakerRoomCrossoverConfig Crossover, SimulationResult Reused)> Slots)>();

                var included = RoomsForResponse().ToList();
                // A result is only reused when the room holds a single speaker.
                foreach (var (index, room) in included)
                {
                    // Clamped to 1..4, so for example a count of 0 becomes 1 and a count of 6
                    // becomes 4. Only a clamped count of 1 allows result reuse.
                    var speakerCount = System.Math.Clamp(room.Placement.SpeakerCount, 1, 4);
                    var slots = new List<(string, SpeakerProject, RoomAdvancedPlacementConfig, double, SpeakerRoomCrossoverConfig, SimulationResult)>(speakerCount);
                    // Sweep points depend on this room's gain settings, and the reuse check
                    // receives the same count.
                    var sweepPoints = AcousticsEngine.SweepPointsFor(room.RoomGain);
                    foreach (var (name, design, placement, roomHz, crossover) in RoomResponseSlots(room))
                    {
                        // With two or more speakers, every slot gets null and is simulated.
                        slots.Add((name, design, placement, roomHz, crossover,
                            speakerCount == 1
                                ? ResultReusableForRoomResponse(design, room, crossover, sweepPoints)
                                : null));
                    }
                    plans.Add((index, room, sweepPoints, slots));
                }

                // Reused results stay out of the task so they are never recomputed;
                // every other run must be named before the batch starts.
                var runLabels = plans
                    .SelectMany(plan => plan.Slots)
                    .Where(slot => slot.Reused == null)
                    .Select(slot => slot.Name)
                    .ToList();
                // The stored run id is taken over and the field is zeroed, so this call alone
                // finishes or resumes it.
                var fullRun = _roomResponseProgressRun;
                _roomResponseProgressRun = 0;
                // A run already started with exactly these labels is resumed at its
                // second step; any other left-over run is finished first.
                var progressStep = 0;
                // Resuming requires at least one label, a run the progress service still reports
                // as current, and an identical label sequence. For example, a left-over run
                // started for [A, B] is resumed only when this run's labels are again [A, B].
                var resumed = runLabels.Count > 0
                              && _progress.IsCurrent(fullRun)
                              && runLabels.SequenceEqual(_roomResponseProgressLabels);
                if (resumed)
                {
                    progressRun = fullRun;
                    progressStep = 1;
                }
                else
                {
                    // A left-over run that cannot be resumed is finished so it does not stay open
                    // beside the new one.
                    if (fullRun != 0)
                    {
                        _progress.Finish(fullRun);
                    }
                    // When every slot is reused, or no room is included, no run starts and
                    // progressRun stays 0.
                    if (runLabels.Count > 0)
                    {
                        progressRun = _progress.Start(runLabels.Select(RoomResponseStep).ToList());
                    }
                }

                // Captured by the lambda and only read and written inside the background task.
                var firstSweep = true;
                var plannedSweeps = await Task.Run(() =>
                {
                    var results = new List<(int RoomIndex, RoomSetup Room,
                        List<(string Name, SimulationResult Result, double RoomHz, SpeakerProject Design, SpeakerRoomCrossoverConfig Crossover, RoomAdvancedPlacementConfig Placement)> Slots)>(plans.Count);
                    foreach (var (roomIndex, room, sweepPoints, slots) in plans)
                    {
                        var sweeps = new List<(string, SimulationResult, double, SpeakerProject, SpeakerRoomCrossoverConfig, RoomAdvancedPlacementConfig)>(slots.Count);
                        foreach (var (name, design, placement, roomHz, crossover, reused) in slots)
                        {
                            // Checked before each slot, so cancellation takes effect between
                            // simulations. The token is also passed into each simulation.
                            token.ThrowIfCancellationRequested();
                            var sweep = reused;
                            if (sweep == null)
                            {
                                // A resumed run already shows its current step.
                                if (!firstSweep || progressStep != 1)
                                {
                                    // Reached only for unreused slots, which exist only when a
                                    // progress run was started.
                                    _progress.BeginStep(progressRun, progressStep);
                                }
                                progressStep++;
                                firstSweep = false;
                                sweep = SimulateDesignAtPosition(design, room, placement, crossover, sweepPoints, token);
                            }
                            // Reused and simulated results are stored alike, in slot order.
                            sweeps.Add((name, sweep, roomHz, design, crossover, placement));
                        }
                        results.Add((roomIndex, room, sweeps));
                    }
                    return results;
                }, token);

                // An empty plan returns without replacing the results already shown. The finally
                // block still runs.
                if (_disposed || plannedSweeps.Count == 0)
                {
                    return;
                }

                // Only cheap arithmetic remains per room.
                var computed = new List<(int RoomIndex, RoomSetup Room,
                    List<double> Hz, List<double> Spl,
                    List<(string Name, List<double> Spl)> Speakers,
                    bool ReusedOrdinaryResult)>(plannedSweeps.Count);
                foreach (var (roomIndex, room, sweeps) in plannedSweeps)
                {
                    if (sweeps.Count == 0)
                    {
                        continue;
                    }

                    // The first slot's frequency axis is used for the summed curve and copied
                    // below, so the stored result does not share the simulation's list.
                    var hz = sweeps[0].Result.FrequencyHz;
                    // A room is skipped when SumSlotsAtListener yields null instead of a summed
                    // curve and per-speaker curves.
                    if (SumSlotsAtListener(sweeps) is not (var spl, var perSpeaker))
                    {
                        continue;
                    }

                    // Per-speaker curves are kept only for the current room.
                    var standalone = new List<(string Name, List<double> Spl)>();
                    // True only for a single slot whose result is the very object the design
                    // holds, which is the reuse path.
                    var reusedOrdinaryResult = sweeps.Count == 1 && ReferenceEquals(sweeps[0].Result, sweeps[0].Design.Result);
                    // Compared rooms get an empty per-speaker list, so separate speaker traces
                    // exist only for CurrentRoom.
                    computed.Add((roomIndex, room, new List<double>(hz), spl,
                        ReferenceEquals(room, CurrentRoom) ? perSpeaker : standalone, reusedOrdinaryResult));
                }

                await InvokeAsync(() =>
                {
                    // Once the token is cancelled, the computed curves are dropped and the
                    // previous chart stays.
                    if (_disposed || token.IsCancellationRequested)
                    {
                        return;
                    }

                    // Rooms that are neither current nor marked CompareInResults are left out of
                    // the chart.
                    RoomResponseResults = computed
                        .Where(c => ReferenceEquals(c.Room, CurrentRoom) || c.Room.CompareInResults)
                        .ToList();
                    // Storing the fingerprint makes RoomResponseIsStale false until an input
                    // changes.
                    RoomResponseCalculatedSnapshot = snapshot;
                    _pendingChartsRender = true;
                    StateHasChanged();
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                // The failure path clears the curves but stores a non-null snapshot. With no
                // results and a non-null snapshot, RoomResponseIsStale neither reports staleness
                // nor queues another run, so a failing input does not retry in a loop.
                if (!_disposed)
                {
                    await InvokeAsync(() =>
                    {
                        StatusMessage = T("results_room_response_failed", ex.Message);
                        RoomResponseResults = [];
                        RoomResponseCalculatedSnapshot = snapshot;
                        StateHasChanged();
                    });
                }
            }
            finally
            {
                // Finishes only a run this call started or resumed, including after cancellation
                // or failure.
                if (progressRun != 0)
                {
                    _progress.Finish(progressRun);
                }
                // Cleared before the final render, so the UI leaves its calculating state.
                _calculatingRoomResponse = false;
                if (!_disposed)
                {
                    await InvokeAsync(StateHasChanged);
                }
            }
        }

        /// <summary>True when the charted response is of an older design snapshot.</summary>
        private bool RoomResponseIsStale
        {
            // Reading this property has a side effect: it may set _pendingRoomResponse, but only
            // when auto-update is on and nothing is queued or running.
            get
            {
                // With no curves it never reports stale. It queues a first run only when nothing
                // has ever been calculated, meaning the snapshot is still null.
                if (RoomResponseResults.Count == 0)
                {
                    if (RoomResponseCalculatedSnapshot is null && AutoUpdate && !_pendingRoomResponse && !_calculatingRoomResponse)
                    {
                        _pendingRoomResponse = true;
                    }

                    return false;
                }

                // The whole fingerprint string is rebuilt on every read.
                var stale = RoomResponseCalculatedSnapshot != ComputeRoomResponseSnapshot();
                if (stale && AutoUpdate && !_pendingRoomResponse && !_calculatingRoomResponse)
                {
                    _pendingRoomResponse = true;
                }

                return stale;
            }
        }

        /// <summary>Fingerprints everything the charted room response depends on.</summary>
        private string ComputeRoomResponseSnapshot()
        {
            // Any change to a listed value changes the joined string and marks the chart stale.
            // Inputs missing from this list never trigger recalculation. List-valued inputs are
            // flattened with commas.
            var parts = new List<object>
            {
                CurrentRoomIndex,
                string.Join(',', ComparedRoomCandidates().Select(c => c.RoomIndex)),
                ModelledSpeakerCount,
                RoomGain.Enabled,
                RoomGain.RoomWidthCm,
                RoomGain.RoomLengthCm,
                RoomGain.RoomHeightCm,
                RoomGain.RoomIsSealed,
                RoomGain.HighResolutionSweep,
                string.Join(',', RoomGain.Polygon.Vertices.Select(v => $"{v.XCm}:{v.YCm}")),
                string.Join(',', RoomGain.Polygon.WallReflectivityPercent),
                string.Join(',', RoomGain.Polygon.WallMaterial),
                string.Join(',', RoomGain.Polygon.WallThicknessCm),
                AdvancedPlacement.ListenerXCm,
                AdvancedPlacement.ListenerYCm,
                AdvancedPlacement.ListenerZCm,
                AdvancedPlacement.FreeFieldArrivalTime,
                AdvancedPlacement.UseFrequencyDependentAbsorption,
                AdvancedPlacement.Scattering,
                Placement.Aiming,
                Placement.DriverHeightMode,
                Placement.MidrangeZCm,
                Placement.TweeterZCm,
                AdvancedPlacement.FrontWallReflectivityPercent,
                AdvancedPlacement.FrontWallMaterial,
                AdvancedPlacement.FrontWallThicknessCm,
                AdvancedPlacement.LeftWallReflectivityPercent,
                AdvancedPlacement.LeftWallMaterial,
                AdvancedPlacement.LeftWallThicknessCm,
                AdvancedPlacement.RightWallReflectivityPercent,
                AdvancedPlacement.RightWallMaterial,
                AdvancedPlacement.RightWallThicknessCm,
                AdvancedPlacement.FloorReflectivityPercent,
                AdvancedPlacement.FloorMaterial,
                AdvancedPlacement.FloorThicknessCm,
                AdvancedPlacement.CeilingReflectivityPercent,
                AdvancedPlacement.CeilingMaterial,
                AdvancedPlacement.CeilingThicknessCm,
                AdvancedPlacement.BackWallReflectivityPercent,
                AdvancedPlacement.BackWallMaterial,
                AdvancedPlacement.BackWallThicknessCm,
                SweepFMinHz,
                SweepFMaxHz,
                SplSmoothingFractionOfOctave,
                OperatingPowerMode,
                OperatingPowerVoltageRms,
                OperatingPowerWatts,
                OperatingPowerPercent
            };

            // Each modelled slot appends its resolved design index, result hash, position, delay,
            // listener distance and crossover values.
            for (var slot = 1; slot <= ModelledSpeakerCount; slot++)
            {
                var idx = ResolvedDesignIndexForSpeakerSlot(slot);
                var design = idx >= 0 && idx < Projects.Count ? Projects[idx] : CurrentProject;
                var (sx, sy, sz) = Placement.SpeakerPositionCm(slot);
                var crossover = Placement.SpeakerCrossoverFor(slot);
                parts.Add(idx);
                // A design without a result contributes 0.
                parts.Add(design.Result?.GetHashCode() ?? 0);
                parts.Add(sx);
                parts.Add(sy);
                parts.Add(sz);
                parts.Add(Placement.SpeakerDelayMsFor(slot));
                // A missing listener distance is recorded as -1.
                parts.Add(Placement.ListenerDistanceCmFor(slot) ?? -1d);
                parts.Add(crossover.FiltersAnything);
                parts.Add(crossover.HighPassHz);
                parts.Add(crossover.HighPassSlopeDbPerOctave);
                parts.Add(crossover.LowPassHz);
                parts.Add(crossover.LowPassSlopeDbPerOctave);
            }

            return string.Join('|', parts);
        }

        /// <summary>
        /// Results are invalidated before the placement-change handling runs.
        /// </summary>
        private void OnSlotCrossoverChanged()
        {
            InvalidateResultsAfterSlotCrossoverChange();
            OnRoomPlacementParameterChanged();
        }

        private void InvalidateResultsAfterSlotCrossoverChange()
        {
            // Every project except the current one loses its result and is flagged for
            // recalculation. The current project's result is kept.
            foreach (var project in Projects)
            {
                if (!ReferenceEquals(project, CurrentProject))
                {
                    project.Result = null;
                }
            }

            _pendingMissingResultsCalculation = true;
        }

        /// <summary>
        /// True when the current project occupies a slot of the current room whose crossover
        /// filters something.
        /// </summary>
        private bool SelectedDesignHasRoomCrossover => RoomCrossoverForDesign(CurrentProject) != null;

        private int ResolvedDesignIndexForSpeakerSlot(int oneBasedIndex, RoomSetup? room = null)
        {
            return Workspace.ResolvedDesignIndexForSpeakerSlot(oneBasedIndex, room);
        }

        /// <summary>
        /// Returns the crossover of the first slot that holds the design, or null if that crossover
        /// filters nothing. Later slots holding the same design are not examined.
        /// </summary>
        private SpeakerRoomCrossoverConfig? RoomCrossoverForDesign(SpeakerProject design, RoomSetup? room = null)
        {
            var target = room ?? CurrentRoom;
            var speakerCount = System.Math.Clamp(target.Placement.SpeakerCount, 1, 4);
            for (var slot = 1; slot <= speakerCount; slot++)
            {
                if (ReferenceEquals(DesignForSpeakerSlotIn(target, slot), design))
                {
                    var crossover = target.Placement.SpeakerCrossoverFor(slot);
                    return crossover.FiltersAnything ? crossover : null;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when nothing is filtered. Otherwise it returns a function mapping a
        /// frequency in Hz to the crossover gain in dB.
        /// </summary>
        private static Func<double, double>? BuildRoomCrossoverFunction(SpeakerRoomCrossoverConfig? crossover)
        {
            if (crossover != null && crossover.FiltersAnything)
            {
                return f => AcousticsEngine.SpeakerRoomCrossoverGainDb(crossover, f);
            }

            return null;
        }

        /// <summary>
        /// A negative or out-of-range index resolves to CurrentProject instead of failing.
        /// </summary>
        private SpeakerProject DesignForSpeakerSlotIn(RoomSetup room, int oneBasedIndex)
        {
            var idx = ResolvedDesignIndexForSpeakerSlot(oneBasedIndex, room);
            return idx >= 0 && idx < Projects.Count ? Projects[idx] : CurrentProject;
        }

        /// <summary>
        /// Same fallback as DesignForSpeakerSlotIn, with no room passed to the resolver.
        /// </summary>
        private SpeakerProject DesignForSpeakerSlot(int oneBasedIndex)
        {
            var idx = ResolvedDesignIndexForSpeakerSlot(oneBasedIndex);
            return idx >= 0 && idx < Projects.Count ? Projects[idx] : CurrentProject;
        }

        /// <summary>
        /// Ensures each speaker slot has a valid target design. New or deleted speakers follow the
        /// currently selected speaker tab, while existing assignments are preserved.
        /// </summary>
        private void EnsureSpeakerDesignsAssigned()
        {
            // Math.Clamp below would receive min 0 and max -1 on an empty list and throw, so this
            // exits first.
            if (Projects.Count == 0)
            {
                return;
            }

            // For example, CurrentProjectIndex 5 with three projects gives 2.
            var defaultDesign = Math.Clamp(CurrentProjectIndex, 0, Projects.Count - 1);
            foreach (var room in Rooms)
            {
                // Null rooms and rooms without placement are skipped.
                var placement = room?.Placement;
                if (placement is null)
                {
                    continue;
                }

                // All four slots are repaired, not only the first SpeakerCount slots, so raising
                // the speaker count later finds valid indices.
                for (var slot = 1; slot <= 4; slot++)
                {
                    var existing = placement.SpeakerDesignIndexFor(slot);
                    // Null, negative or out-of-range indices are replaced. Valid ones are left
                    // untouched.
                    if (existing is >= 0 && existing.Value < Projects.Count)
                    {
                        continue;
                    }

                    placement.SetSpeakerDesignIndex(slot, defaultDesign);
                }
            }
        }
    }
}
