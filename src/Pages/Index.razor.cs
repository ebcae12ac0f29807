using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace SpeakerBoxDesigner.Pages
{
    /// <summary>
    /// The main designer page: simulation, background recalculation and room-response state.
    /// </summary>
    [Route("/")]
    public partial class Index : ComponentBase, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
    {
        private const double FreqSliderFloorHz = 1.0;
        private const double FreqSliderCeilHz = 20000.0;
        private const int FreqSliderResolution = 1000;

        private bool _calculatingMissingResults;
        // Number of in-flight foreground calculations (see RunForegroundCalculateAsync).
        // CalculateMissingResultsAsync yields while this is nonzero.
        private int _foregroundCalculationsInFlight;
        private bool _disposed;
        private bool _pendingMissingResultsCalculation;
        private bool _pendingRoomResponse;
        private CancellationTokenSource? _calculationCts;
        private const int RoomCalculationDebounceMs = 400;
        private bool _pendingChartsRender;
        // Set when only the smoothing fraction changed: the raw data is unchanged, only its
        // smoothed form, so the SPL chart can be updated in place.
        private bool _pendingChartsRenderSplOnly;
        // Set when the room-sensitivity chart needs re-rendering.
        private bool _pendingRoomSensChartRender;
        private const int MaxProjects = 8;

        // Upper sweep limit (Hz) forced when a multiway design needs the full range.
        private const double FullRangeSweepFMaxHz = 20000.0;

        private const int MaxRooms = 8;
        private const int MaxUndoSteps = 100;
        private string? _historyBaseline;
        private bool _restoringHistory;

        private const long MaxMeasurementFileBytes = 16 * 1024 * 1024;
        private const int MaxImportedMeasurements = 8;
        private const double MaxMeasurementOffsetDb = 60.0;

        private string? ClientIp;

        private DotNetObjectReference<Index>? _roomFootprintDotNetRef;

        private const double MaxRoomFootprintCoordinateCm = 10000.0;

        private const double MinPolygonEdgeLengthCm = 10.0;

        private int PolygonEdgeLengthFixups;

        // --- Room response for the currently open design (SPL page). ---
        // Results are in RoomResponseResults.
        private bool _calculatingRoomResponse;
        private string? RoomResponseCalculatedSnapshot;
        private CancellationTokenSource? _roomResponseCts;
        private bool _roomResponseFollowsCalculation;
        private int _roomResponseProgressRun;

        // --- Room sensitivity for the current design (SPL page). ---

        // The design state RoomSensitivityRawResult was computed against.
        private string? RoomSensitivityCalculatedSnapshot;
        private CancellationTokenSource? _roomSensitivityCts;

        private const int CurrentSharedStateVersion = 27;
        private const string SessionFileExtension = "sbd";
        private const string SessionSnapshotKey = "sbd-session";

        // Set when a session snapshot still has to be written.
        private bool _sessionSnapshotPending;

        // The last snapshot this client persisted, so an identical one isn't written again.
        private string? _lastSessionSnapshot;

        private bool ShowSidebarMenu;
        private bool ShowDesignMenu;
        private bool ShowRoomMenu;
        private bool ResultsExpandedOnMobile;
        // Null until the user has chosen whether the room response is shown.
        private bool? _roomResponseChosen;
        private bool ShowMiniStatsSettings;
        private bool MiniStatsPrefsSynced;
        private bool ThemeSynced;

        private double MaxDesignBaffleStepChamferCm
        {
            get
            {
                var (widthCm, heightCm) = BaffleStepDimensionsCm(CurrentProject);
                // MaxValue marks "no edge type chamfered yet".
                double maxAllowedChamferCm = double.MaxValue;
                // The chamfer is capped at half the width/height of each edge type it is applied to.
                if (BaffleStep.ChamferSideEdges) maxAllowedChamferCm = Math.Min(maxAllowedChamferCm, widthCm / 2.0);
                if (BaffleStep.ChamferTopBottomEdges) maxAllowedChamferCm = Math.Min(maxAllowedChamferCm, heightCm / 2.0);
                // Neither edge type is chamfered, so the cap falls back to half the smaller
                // dimension. For a 30 x 40 cm box: sides only gives 15, top/bottom only gives 20,
                // both give 15, neither gives 15.
                if (maxAllowedChamferCm == double.MaxValue)
                    maxAllowedChamferCm = Math.Min(widthCm, heightCm) / 2.0;
                // Non-positive box dimensions yield a cap of 0 rather than a negative one.
                return Math.Max(maxAllowedChamferCm, 0);
            }
        }

        private void OnBaffleStepChamferChanged()
        {
            // Keeps the chamfer within 0 and the current cap, so changing the chamfered edges or
            // the box size never leaves an oversized chamfer in place.
            BaffleStep.ChamferCm = Math.Clamp(BaffleStep.ChamferCm, 0, Math.Max(MaxDesignBaffleStepChamferCm, 0));
            OnParameterChanged();
        }

        private static (double WidthCm, double HeightCm) BaffleStepDimensionsCm(SpeakerProject design)
        {
            return (design.BoxGeometry.ExternalWidthCm, design.BoxGeometry.ExternalHeightCm);
        }

        /// <summary>
        /// Wraps <see cref="BuildBaffleStepFunction"/> in a cache (<c>_baffleStepCache</c>) keyed on the
        /// frequency and the shape/taper/correction/frame values the response is derived from.
        /// </summary>
        private Func<double, double>? BuildMemoisedBaffleStepFunction(SpeakerProject design, double driverSdCm2, string? way = null)
        {
            Func<double, double>? inner = BuildBaffleStepFunction(design, driverSdCm2, includeCorrection: true, way);
            if (inner == null) return null;
            var bs = design.BaffleStep;
            var (widthCm, heightCm) = BaffleStepDimensionsCm(design);
            // Matches the taper value BuildBaffleOnlyFunction and BuildFrameEdgeFunction use. With
            // taper off, every Sd maps to the same key of 0.
            double sd = bs.UseDriverTaper ? Math.Max(driverSdCm2, 0) : 0;
            bool correctionApplied = bs.CorrectionEnabled && bs.CorrectionApplied;
            // Packs impedance and attenuation into one key value. For example, 8 ohms and 6 dB
            // give 8 * 1000 + 6 = 8006. When the correction isn't applied, the value is 0, so
            // correction settings that have no effect on the response don't split the cache.
            double correctionKey = correctionApplied ? bs.CorrectionImpedanceOhms * 1000.0 + bs.CorrectionAttenuationDb : 0;
            double correctionHz = correctionApplied ? ResolvedBscFrequencyHz(design) : 0;
            return f =>
            {
                // Offsets keep the keys of each combination of chamfered edge types apart.
                double vEdge = bs.ChamferCm + (bs.ChamferSideEdges ? 0 : 1000) + (bs.ChamferTopBottomEdges ? 0 : 2000);
                var cacheKey = (widthCm, heightCm, vEdge, sd, correctionKey, correctionHz, f, FrameKey(design, way));
                // Stores the computed value on a miss. The key must include every input the inner
                // function reads, or a stale value is returned until the cache is next cleared.
                return _baffleStepCache.TryGetValue(cacheKey, out double cached) ? cached : _baffleStepCache[cacheKey] = inner(f);
            };
        }

        /// <summary>
        /// A frequency-only (dB) transfer function combining the optional baffle diffraction step
        /// (with its optional correction) and, when a way is given, that way's frame-edge response.
        /// Returns <c>null</c> when neither applies.
        /// </summary>
        private static Func<double, double>? BuildBaffleStepFunction(SpeakerProject design, double driverSdCm2, bool includeCorrection = true, string? way = null)
        {
            var baffle = BuildBaffleOnlyFunction(design, driverSdCm2, includeCorrection);
            var frame = way == null ? null : BuildFrameEdgeFunction(design, driverSdCm2, way);
            // A missing frame term returns the baffle term, which may itself be null.
            if (frame == null) return baffle; // includes the null-baffle, no-frame case
            if (baffle == null) return frame;
            // Both terms are in dB, so they add.
            return f => baffle(f) + frame(f);
        }

        // A timbre-only frame-edge response for a way.
        private static Func<double, double>? BuildFrameEdgeFunction(SpeakerProject design, double driverSdCm2, string way)
        {
            var (shape, size, flats, step) = design.BoxGeometry.FrameOf(way);
            // A way with no frame step or no frame size contributes no term.
            if (step <= 0 || size <= 0) return null;
            double taperSd = design.BaffleStep.UseDriverTaper ? Math.Max(driverSdCm2, 0) : 0;
            return f => AcousticsEngine.FrameEdgeResponseDb(f, shape, size, flats, step, taperSd);
        }

        // The frame term's geometry for a way (zero when the way has no frame step) --
        // part of the memoized step's cache key so a frame edit refreshes the memoized values.
        private static (double Size, double Flats, double Step, string Shape) FrameKey(SpeakerProject design, string? way)
        {
            if (way == null) return (0, 0, 0, "");
            var (shape, size, flats, step) = design.BoxGeometry.FrameOf(way);
            // Frameless ways share one zeroed key, so unrelated frame fields don't split the
            // cache.
            return step > 0 ? (size, flats, step, shape) : (0, 0, 0, "");
        }

        // The baffle-diffraction + optional correction term alone (no frame-edge term).
        private static Func<double, double>? BuildBaffleOnlyFunction(SpeakerProject design, double driverSdCm2, bool includeCorrection)
        {
            var bs = design.BaffleStep;
            if (!bs.Enabled) return null;
            double taperSd = bs.UseDriverTaper ? Math.Max(driverSdCm2, 0) : 0;
            var (widthCm, heightCm) = BaffleStepDimensionsCm(design);
            Func<double, double> step = f => AcousticsEngine.AdvancedBaffleStepResponseDb(f, widthCm, heightCm,
                bs.ChamferCm, taperSd, bs.ChamferSideEdges, bs.ChamferTopBottomEdges);
            if (!includeCorrection || !bs.CorrectionEnabled || !bs.CorrectionApplied) return step;
            var (resistorOhms, inductorMh) = AcousticsEngine.BaffleStepCorrectionComponents(
                ResolvedBscFrequencyHz(design), bs.CorrectionImpedanceOhms, bs.CorrectionAttenuationDb);
            // If the correction can't be sized, the uncorrected step response is returned.
            if (resistorOhms <= 0 || inductorMh <= 0) return step;
            double impedanceOhms = bs.CorrectionImpedanceOhms;
            return f => step(f) + AcousticsEngine.BaffleStepCorrectionDb(f, resistorOhms, inductorMh, impedanceOhms);
        }

        /// <summary>
        /// Model-estimated baffle-step frequency for a project, including chamfer and driver taper.
        /// </summary>
        private static double DesignBaffleStepTargetFrequencyHz(SpeakerProject design)
        {
            var bs = design.BaffleStep;
            var (widthCm, heightCm) = BaffleStepDimensionsCm(design);
            double taperSd = bs.UseDriverTaper ? Math.Max(design.Driver.Sd, 0) : 0;
            return AcousticsEngine.AdvancedBaffleStepFrequencyHz(widthCm, heightCm, bs.ChamferCm, taperSd,
                bs.ChamferSideEdges, bs.ChamferTopBottomEdges);
        }

        /// <summary>
        /// The baffle-step correction target frequency shown in the UI (rounded); a non-positive
        /// value falls back to the model estimate.
        /// </summary>
        private double BscTargetFrequencyDisplayHz
        {
            get => Math.Round(ResolvedBscFrequencyHz(CurrentProject));
            // Any non-positive entry is stored as 0, which ResolvedBscFrequencyHz treats as "use
            // the model estimate".
            set => BaffleStep.CorrectionTargetFrequencyHz = value > 0 ? value : 0;
        }

        private void ResetBscTargetFrequency()
        {
            // Zero means falling back to the model-estimated frequency.
            BaffleStep.CorrectionTargetFrequencyHz = 0;
            OnParameterChanged();
        }

        private static double ResolvedBscFrequencyHz(SpeakerProject design)
        {
            return design.BaffleStep.CorrectionTargetFrequencyHz > 0
                ? design.BaffleStep.CorrectionTargetFrequencyHz
                : DesignBaffleStepTargetFrequencyHz(design);
        }

        /// <summary>
        /// Raw (unchamfered) baffle-step transition frequency for a project's current width/height --
        /// separate from <see cref="DesignBaffleStepTargetFrequencyHz"/>, which folds chamfer and driver
        /// taper in.
        /// </summary>
        private static double DesignRawBaffleStepFrequencyHz(SpeakerProject design)
        {
            _ = design.BaffleStep;
            var (widthCm, heightCm) = BaffleStepDimensionsCm(design);
            return AcousticsEngine.BaffleStepFrequencyHz(widthCm, heightCm);
        }

        /// <summary>
        /// The baffle-step correction's resolved target frequency, its two component values and the
        /// uncorrected baffle-step response, or null when the correction is off or can't be sized.
        /// </summary>
        private (double TargetFrequencyHz, double ResistorOhms, double InductorMh, Func<double, double> CorrectionResponse)? DesignBaffleStepCorrection(SpeakerProject design)
        {
            var bs = design.BaffleStep;
            if (!bs.Enabled || !bs.CorrectionEnabled) return null;
            double targetFrequencyHz = ResolvedBscFrequencyHz(design);
            var (resistorOhms, inductorMh) = AcousticsEngine.BaffleStepCorrectionComponents(
                targetFrequencyHz, bs.CorrectionImpedanceOhms, bs.CorrectionAttenuationDb);
            // Returns null when either the target frequency or a component value comes out
            // non-positive.
            if (targetFrequencyHz <= 0 || resistorOhms <= 0 || inductorMh <= 0) return null;
            // With includeCorrection false and no way given, this is the bare baffle-step response
            // with no correction or frame term.
            return (targetFrequencyHz, resistorOhms, inductorMh, BuildBaffleStepFunction(design, design.Driver.Sd, includeCorrection: false));
        }

        /// <summary>
        /// The active project's simulation result.
        /// </summary>
        private SimulationResult? Result
        {
            get => CurrentProject.Result;
            set => CurrentProject.Result = value;
        }

        // Frequency range (Hz) used by the SPL calculation and chart, from Workspace.Results.

        private double SweepFMinHz
        {
            get => Workspace.Results.SweepFMinHz;
            set => Workspace.Results.SweepFMinHz = value;
        }

        private double SweepFMaxHz
        {
            get => Workspace.Results.SweepFMaxHz;
            set => Workspace.Results.SweepFMaxHz = value;
        }

        // SPL-tab chart smoothing fraction (1/<value>-octave), from Workspace.Results.
        private double SplSmoothingFractionOfOctave
        {
            get => Workspace.Results.SplSmoothingFractionOfOctave;
            set => Workspace.Results.SplSmoothingFractionOfOctave = value;
        }

        // Smoothing fraction the displayed result was smoothed with.
        private double ResultSmoothingFraction
        {
            get => CurrentProject.ResultSmoothingFraction;
            set => CurrentProject.ResultSmoothingFraction = value;
        }

        private int SweepPointCount => AcousticsEngine.SweepPointsFor(RoomGain);

        private bool HighResolutionSweepIsSlowHere => CurrentRoom.HighResolutionSweepIsSlow(SweepFMaxHz);

        // Whether a smoothing fraction can be resolved over the current sweep range and point count.
        private bool IsSmoothingOptionResolvable(double fraction)
            => AcousticsEngine.IsSmoothingResolvable(EffectiveSweepFMinHz, SweepFMaxHz,
                SweepPointCount, fraction);

        private bool NormalizeSmoothingForSweepRange()
        {
            // A fraction of 0 means smoothing is off and is always kept. Otherwise the first
            // resolvable option, in list order, replaces an unresolvable one. If none resolves,
            // smoothing is turned off. Returns true only when the fraction was changed.
            if (SplSmoothingFractionOfOctave == 0 || IsSmoothingOptionResolvable(SplSmoothingFractionOfOctave))
                return false;
            foreach (var (fraction, _) in SmoothingFractionOptions)
            {
                if (!IsSmoothingOptionResolvable(fraction)) continue;
                SplSmoothingFractionOfOctave = fraction;
                return true;
            }
            SplSmoothingFractionOfOctave = 0;
            return true;
        }

        // Operating power settings, from Workspace.Results.
        private string OperatingPowerMode
        {
            get => Workspace.Results.OperatingPowerMode;
            set => Workspace.Results.OperatingPowerMode = value;
        }

        private double OperatingPowerVoltageRms
        {
            get => Workspace.Results.OperatingPowerVoltageRms;
            set => Workspace.Results.OperatingPowerVoltageRms = value;
        }

        private double OperatingPowerWatts
        {
            get => Workspace.Results.OperatingPowerWatts;
            set => Workspace.Results.OperatingPowerWatts = value;
        }

        private double OperatingPowerPercent
        {
            get => Workspace.Results.OperatingPowerPercent;
            set => Workspace.Results.OperatingPowerPercent = value;
        }

        // Slider position (0-1000) per end of the log-scale frequency-range slider -- see
        // FreqSliderFloorHz/FreqSliderCeilHz/FreqSliderResolution.
        private int SweepFMinSliderPos
        {
            get => HzToSliderPos(SweepFMinHz);
            set => SweepFMinHz = SliderPosToHz(value);
        }

        private int SweepFMaxSliderPos
        {
            get => HzToSliderPos(SweepFMaxHz);
            set => SweepFMaxHz = SliderPosToHz(value);
        }

        private static int HzToSliderPos(double hz)
        {
            double clampedHz = Math.Clamp(hz, FreqSliderFloorHz, FreqSliderCeilHz);
            // Maps a frequency onto the log slider scale from 1 Hz to 20000 Hz (log10 span of
            // about 4.301). For example, 20 Hz gives 1.301 / 4.301 * 1000, which rounds to 302,
            // and 100 Hz gives 465. Out-of-range values are clamped to the ends first.
            return (int)Math.Round((Math.Log10(clampedHz) - Math.Log10(FreqSliderFloorHz))
                / (Math.Log10(FreqSliderCeilHz) - Math.Log10(FreqSliderFloorHz)) * FreqSliderResolution);
        }

        private static double SliderPosToHz(int pos)
        {
            // The inverse mapping: position 0 gives 1 Hz and 1000 gives 20000 Hz. Because
            // positions are whole numbers, a frequency set through the slider is quantized, and a
            // round trip may not return the exact original value.
            double fraction = Math.Clamp(pos, 0, FreqSliderResolution) / (double)FreqSliderResolution;
            return Math.Pow(10, Math.Log10(FreqSliderFloorHz) + fraction * (Math.Log10(FreqSliderCeilHz) - Math.Log10(FreqSliderFloorHz)));
        }

        private double FreqRangeMinPercent => SweepFMinSliderPos / (double)FreqSliderResolution * 100.0;

        /// <summary>
        /// The selected band's width as a percentage of the track, measured from the min handle to
        /// the max handle.
        /// </summary>
        private double FreqRangeWidthPercent => (SweepFMaxSliderPos - SweepFMinSliderPos) / (double)FreqSliderResolution * 100.0;

        /// <summary>
        /// The sweep never starts below the slider floor of 1 Hz, even if SweepFMinHz is lower or
        /// zero, since the scale is logarithmic.
        /// </summary>
        private double EffectiveSweepFMinHz => Math.Max(FreqSliderFloorHz, SweepFMinHz);

        private double? ComputeOperatingPowerWatts()
            => ComputeOperatingPowerWatts(CurrentProject);

        /// <summary>
        /// <paramref name="design"/>-parameterized counterpart to the parameterless overload above --
        /// pass the project actually being calculated.
        /// </summary>
        private double? ComputeOperatingPowerWatts(SpeakerProject design)
        {
            switch (OperatingPowerMode)
            {
                case "voltage":
                    // P = V² / Re. For example, 2.83 V into 8 ohms gives about 1.0 W. A
                    // non-positive Re yields null rather than a division by zero.
                    return design.Driver.Re > 0 ? OperatingPowerVoltageRms * OperatingPowerVoltageRms / design.Driver.Re : null;
                case "watts":
                    // A negative wattage is treated as 0.
                    return Math.Max(OperatingPowerWatts, 0);
                case "percent":
                    // The percentage is clamped to 0–1000 of Pe. For example, Pe 100 W at 50 gives
                    // 50 W.
                    return design.Driver.Pe * Math.Clamp(OperatingPowerPercent, 0, 1000) / 100.0;
                default:
                    // An unknown mode yields null.
                    return null;
            }
        }

        private Task<bool> RunCalculateAsync(bool roomOnly, int debounceMs = 0, SpeakerProject? design = null)
            => design == null ? RunForegroundCalculateAsync(roomOnly, debounceMs) : RunCalculateCoreAsync(roomOnly, debounceMs, design);

        private async Task OnCalculateClicked()
        {
            await RunCalculateAsync(roomOnly: false);
        }

        /// <summary>
        /// Foreground calculation entry point. Counts the run in
        /// <see cref="_foregroundCalculationsInFlight"/> so that CalculateMissingResultsAsync can yield
        /// to it, and re-renders when the last foreground run finishes with background work pending.
        /// </summary>
        private async Task<bool> RunForegroundCalculateAsync(bool roomOnly, int debounceMs)
        {
            _foregroundCalculationsInFlight++;
            try
            {
                return await RunCalculateCoreAsync(roomOnly, debounceMs, null);
            }
            finally
            {
                // Decrementing in finally keeps the counter from staying above zero after a
                // cancelled or failed run. A stuck count would make CalculateMissingResultsAsync
                // yield forever.
                _foregroundCalculationsInFlight--;
                // Resume queued background work as soon as the last foreground run finishes.
                if (_foregroundCalculationsInFlight == 0
                    && (_pendingMissingResultsCalculation || _pendingRoomResponse)
                    && !_disposed)
                {
                    StateHasChanged();
                }
            }
        }

        /// <summary>The shared calculation body -- see <see cref="RunForegroundCalculateAsync"/>.</summary>
        private async Task<bool> RunCalculateCoreAsync(bool roomOnly, int debounceMs, SpeakerProject? design)
        {
            // With auto-update off, debounced runs (the automatic ones) are skipped. They return
            // true so callers don't treat the skip as being superseded.
            if (!AutoUpdate && debounceMs > 0) return true;
            // The memoized baffle-step values are dropped at the start of every run, so the cache
            // never outlives the design state of one calculation.
            _baffleStepCache.Clear(); // fresh per-calculate; see _baffleStepCache
            _calculationCts?.Cancel();
            _calculationCts?.Dispose();
            // Cancelling and replacing the shared source means any run, foreground or background,
            // supersedes the one before it. The earlier run sees its token cancelled and returns
            // false. The new source is kept in a local so this run never reads a later run's
            // token.
            var cts = _calculationCts = new CancellationTokenSource();
            var token = cts.Token;
            var target = design ?? CurrentProject;

            // Simplified Mode doesn't simulate transmission lines.
            if (SimplifiedMode && target.Enclosure.Type == EnclosureType.TransmissionLine)
            {
                // This exits before a progress run is started, so there is nothing to finish.
                target.Result = null; // Clear any stale normal-mode response.
                StatusMessage = T("simplified_mode_no_tl");
                return true; // Not a failure -- just nothing to do in this mode.
            }

            int progressRun = 0;
            try
            {
                // A newer run cancels this delay, which ends in the OperationCanceledException
                // branch.
                if (debounceMs > 0) await Task.Delay(debounceMs, token);
                // Simplified Mode simulates a synthesized driver instead of the design's own.
                var driverForSimulation = SimplifiedMode
                    ? AcousticsEngine.SynthesizeSimplifiedDriver(target.Driver.Name, target.Driver.Fs, target.Driver.Qts, target.Driver.Vas)
                    : target.Driver;
                SyncBaffleWidthFromBox(target);
                var enclosureForSimulation = target.Enclosure;
                var roomGain = RoomGain;
                var rawCrossover = RoomCrossoverForDesign(target);
                var crossoverForSimulation = rawCrossover == null ? target.Crossover : null;
                var advancedPlacementForSimulation = EffectivePlacementFor(target);
                var toneShapingForSimulation = PassiveMultiwayCrossoverActiveFor(target) ? null : target.DriverToneShaping;
                // Normalizing before reading the fraction ensures the simulation is never asked
                // for smoothing the sweep range and point count can't resolve.
                NormalizeSmoothingForSweepRange();
                double smoothingForSimulation = SplSmoothingFractionOfOctave;
                int sweepPointsForSimulation = SweepPointCount;
                double fMinForSimulation = EffectiveSweepFMinHz;
                double fMaxForSimulation = SweepFMaxHz;
                double? operatingPowerWatts = ComputeOperatingPowerWatts(target);
                var directivityProfileForSimulation = BuildDirectivityProfile(target);
                var baffleStepForSimulation = BuildBaffleStepFunction(target, target.Driver.Sd, way: "driver");
                var roomCrossoverForSimulation = BuildRoomCrossoverFunction(rawCrossover);
                var (wantsTweeterHeight, wantsMidHeight) = WantsWayHeights(target, advancedPlacementForSimulation);
                double midZForSimulation = advancedPlacementForSimulation.MidrangeZCm;
                double tweeterZForSimulation = advancedPlacementForSimulation.TweeterZCm;

                // A foreground run shows its steps (main result, then any room-response sweeps
                // that follow it) in the progress panel.
                bool roomResponseStep = false;
                if (design == null)
                {
                    var steps = new List<CalculationProgress.Step> { new("main", T(roomGain.Enabled ? "progress_main_room" : "progress_main")) };
                    var roomResponse = RoomResponseSweepsToFollow();
                    if (roomResponse.Count > 0)
                    {
                        steps.AddRange(roomResponse.Select(RoomResponseStep));
                        _roomResponseProgressLabels = roomResponse;
                        roomResponseStep = true;
                    }

                    progressRun = _progress.Start(steps);
                }

                var result = await Task.Run(
                    () => SimulateWithWayHeights(() => Engine.Simulate(
                        driverForSimulation,
                        enclosureForSimulation,
                        roomGain,
                        crossoverForSimulation,
                        advancedPlacementForSimulation,
                        smoothingForSimulation,
                        2.83,
                        sweepPointsForSimulation,
                        fMinForSimulation,
                        fMaxForSimulation,
                        token,
                        toneShapingForSimulation,
                        operatingPowerWatts,
                        directivityProfileForSimulation,
                        baffleStepForSimulation,
                        roomCrossoverForSimulation),
                            roomGain, advancedPlacementForSimulation, wantsTweeterHeight, wantsMidHeight,
                            tweeterZForSimulation, midZForSimulation, fMinForSimulation, fMaxForSimulation,
                            sweepPointsForSimulation, directivityProfileForSimulation, smoothingForSimulation, token),
                    token);

                // A run cancelled after the simulation returned doesn't publish its result.
                token.ThrowIfCancellationRequested();
                // Step 0 is "main", so the first room-response step is index 1. The run number is
                // kept so the room-response work can report into the same progress run. Without
                // follow-up steps, the run finishes here.
                if (roomResponseStep) { _progress.BeginStep(progressRun, 1); _roomResponseProgressRun = progressRun; }
                else _progress.Finish(progressRun);
                // Results and render flags are written through InvokeAsync, so they change on the
                // component's dispatcher rather than on the Task.Run thread.
                await InvokeAsync(() =>
                {
                    target.Result = result;
                    target.ResultSmoothingFraction = smoothingForSimulation;
                    if (design == null)
                    {
                        // The room-response sweeps named in the progress panel run next, without their
                        // debounce, and so does a shown response left out of date (one speaker reuses this result).
                        if (roomResponseStep || (!SimplifiedMode && IsChartVisible("roomresponse") && RoomResponseIsStale))
                        { _roomResponseFollowsCalculation = true; _pendingRoomResponse = true; }
                        _pendingChartsRender = true;
                    }
                    // A background result is drawn when it belongs to the open design or a compared one.
                    else if (target == CurrentProject || target.CompareInResults) _pendingChartsRender = true;
                    StateHasChanged();
                });

                return true;
            }
            catch (OperationCanceledException)
            {
                // A false return also stops the current missing-results pass, which then leaves
                // the work pending.
                return false; // Superseded by a newer run.
            }
            catch (ObjectDisposedException)
            {
                return false; // The circuit was torn down mid-await -- nothing left to update.
            }
            catch (Exception ex)
            {
                _progress.Finish(progressRun);
                try
                {
                    await InvokeAsync(() =>
                    {
                        target.Result = null; // Drop any stale response so a failed run doesn't keep showing it.
                        StatusMessage = $"Simulation failed -- {ex.Message}";
                    });
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
                // A failed simulation still returns true. The missing-results pass then moves on
                // to the next project instead of treating the failure as a foreground takeover.
                return true;
            }
        }

        /// <summary>
        /// One-by-one calculation of whatever projects are still missing results.
        /// </summary>
        private async Task CalculateMissingResultsAsync()
        {
            // Re-entry guard: only one missing-results loop runs at a time.
            if (_calculatingMissingResults || _disposed) return;
            // Yield to an in-flight foreground calculation instead of racing it.
            if (_foregroundCalculationsInFlight > 0) return;
            _calculatingMissingResults = true;
            try
            {
                while (_pendingMissingResultsCalculation && !_disposed)
                {
                    // The flag is cleared before the pass, so a request arriving during the pass
                    // sets it again and the loop runs another pass.
                    _pendingMissingResultsCalculation = false;

                    if (!await CalculateMissingResultsPassAsync())
                    {
                        // A foreground calculation took over -- keep the work pending and try again later.
                        if (_disposed) break;
                        // The work stays pending, so a later call picks it up once the foreground
                        // run has finished.
                        _pendingMissingResultsCalculation = true;
                        StateHasChanged();
                        return;
                    }
                }
            }
            finally
            {
                _calculatingMissingResults = false;
                if (!_disposed) StateHasChanged();
            }
        }

        private async Task<bool> CalculateMissingResultsPassAsync()
        {
            // Open project first, then compared ones, then the rest, so visible results arrive
            // soonest.
            var missing = Projects
                .Where(p => p.Result == null)
                .OrderByDescending(p => p == CurrentProject) // the open project first, then the rest
                .ThenByDescending(p => p.CompareInResults) // compared projects before the rest
                .ToList();
            if (missing.Count == 0) return true;

            // Multiway designs are calculated over the full range.
            if (missing.Any(p => p.TwoWayCrossover.Enabled || p.ThreeWayCrossover.Enabled) && SweepFMaxHz < FullRangeSweepFMaxHz)
            {
                SweepFMaxHz = FullRangeSweepFMaxHz;
            }

            foreach (var project in missing)
            {
                if (_disposed) return true;
                // A foreground calculation started since this pass began -- hand control back to it.
                if (_foregroundCalculationsInFlight > 0) return false;
                // Skips projects removed from the list or given a result by another run since the
                // list was built.
                if (!Projects.Contains(project) || project.Result != null) continue;
                // A false result means this run was superseded, so the pass reports a takeover.
                if (!await RunCalculateAsync(roomOnly: false, design: project)) return false;
            }
            return true;
        }

        private void OnParameterChanged()
        {
            // Fire-and-forget: the returned task isn't awaited, so a later change cancels this run
            // through the shared token source.
            if (AutoUpdate) RunCalculateAsync(roomOnly: false);
        }

        private void OnEnclosureTypeChanged()
        {
            Touch();
            OnParameterChanged();
        }

        private void OnCrossoverEnabledChanged()
        {
            Touch();
            OnParameterChanged();
        }

        private void OnRoomGainEnabledChanged()
        {
            Touch();
            if (RoomGain.Enabled)
            {
                // Enabling room gain pulls existing positions and heights inside the room before
                // placement is recalculated.
                ClampEveryoneIntoFootprint();
                ClampHeightsIntoRoom();
            }
            if (RoomResponseShownByDefault)
            {
                // The room response is brought in by default only until the user has made a
                // choice, and only when there is a result to show it against.
                if (_roomResponseChosen == null && Result != null)
                {
                    _pendingChartsRender = true;
                    if (RoomResponseResults.Count == 0) _pendingRoomResponse = true;
                }
            }
            OnRoomPlacementParameterChanged();
        }

        private void OnSmoothingChanged()
        {
            // Without a result or with auto-update off there is nothing to re-smooth. The
            // displayed result keeps its previous fraction.
            if (!AutoUpdate || Result == null) return;

            // Re-smooth the result's curves from their raw fields.
            if (RoomSensitivityRawResult.HasValue)
                _pendingRoomSensChartRender = true;
            // The result is cloned so the stored raw series stay untouched. Each curve is
            // re-smoothed from its raw field, so repeated smoothing changes never compound.
            var smoothed = Result.Clone();
            smoothed.SplDbRelative = AcousticsEngine.ApplySplSmoothing(Result.FrequencyHz, Result.SplDbRelativeRaw, SplSmoothingFractionOfOctave);
            smoothed.SplDbAbsolute = AcousticsEngine.ApplySplSmoothing(Result.FrequencyHz, Result.SplDbAbsoluteRaw, SplSmoothingFractionOfOctave);
            // The crossover-passed response is smoothed off its own raw fields.
            if (Crossover.Enabled && Result.SplDbRelativeWithCrossoverRaw.Count > 0)
            {
                smoothed.SplDbRelativeWithCrossover = AcousticsEngine.ApplySplSmoothing(Result.FrequencyHz, Result.SplDbRelativeWithCrossoverRaw, SplSmoothingFractionOfOctave);
                smoothed.SplDbAbsoluteWithCrossover = AcousticsEngine.ApplySplSmoothing(Result.FrequencyHz, Result.SplDbAbsoluteWithCrossoverRaw, SplSmoothingFractionOfOctave);
            }
            if (Result.RoomHeightDeltaDbTweeterRaw.Count > 0)
                smoothed.RoomHeightDeltaDbTweeter = AcousticsEngine.ApplySplSmoothing(Result.FrequencyHz, Result.RoomHeightDeltaDbTweeterRaw, SplSmoothingFractionOfOctave);
            if (Result.RoomHeightDeltaDbMidrangeRaw.Count > 0)
                smoothed.RoomHeightDeltaDbMidrange = AcousticsEngine.ApplySplSmoothing(Result.FrequencyHz, Result.RoomHeightDeltaDbMidrangeRaw, SplSmoothingFractionOfOctave);
            Result = smoothed;
            ResultSmoothingFraction = SplSmoothingFractionOfOctave;
            // Only the smoothed curves changed, so the SPL chart can update in place instead of
            // doing a full chart render.
            _pendingChartsRenderSplOnly = true;
        }

        /// <summary>
        /// Fires whenever the two-way crossover's mode changes: seeds the networks when Network
        /// mode is entered, and clamps Order down to 2 in PassiveLc mode.
        /// </summary>
        private void OnTwoWayModeChanged()
        {
            // Networks are seeded before any order clamp, so the clamp sees the seeded state.
            if (TwoWayCrossover.Mode == CrossoverMode.Network) SeedTwoWayNetworks();
            // PassiveLc supports at most second order. A higher order is reduced to 2, and the
            // change goes through the two-way design handler; otherwise it is a plain parameter
            // change.
            if (TwoWayCrossover.Mode == CrossoverMode.PassiveLc && TwoWayCrossover.Order > 2)
            {
                TwoWayCrossover.Order = 2;
                OnTwoWayDesignChanged();
            }
            else
            {
                OnParameterChanged();
            }
        }

        /// <summary>
        /// Three-way counterpart to <see cref="OnTwoWayModeChanged"/>.
        /// </summary>
        private void OnThreeWayModeChanged()
        {
            if (ThreeWayCrossover.Mode == CrossoverMode.Network) SeedThreeWayNetworks();
            if (ThreeWayCrossover.Mode == CrossoverMode.PassiveLc && ThreeWayCrossover.Order > 2)
            {
                ThreeWayCrossover.Order = 2;
                OnThreeWayDesignChanged();
            }
            else
            {
                OnParameterChanged();
            }
        }
    }
}
