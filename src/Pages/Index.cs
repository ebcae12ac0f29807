/*
 * Supplies the results card with page state and actions through explicit IResultsCardHost members,
 * and builds the overlay curves and chart configurations it shows. Other projects tagged for
 * comparison are turned into free-field SPL and impedance traces on the current design's frequency
 * axis, using the same crossover, normalization and smoothing steps as their own results. Imported
 * measurements flagged as free-field get a predicted in-room curve, made by adding the simulated
 * raw-minus-free-field difference. The room response chart combines accumulated per-room results,
 * per-speaker curves and room-mode markers into one line config. Each render method builds its
 * config and hands it to the JavaScript chartInterop.renderChart function.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using IOPath = System.IO.Path;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : ComponentBase, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
{
    /// <summary>
    /// These explicit implementations forward to the page's own members, so the results card can
    /// reach them only through the interface.
    /// </summary>
    Task IResultsCardHost.OnRoomCompareChanged(RoomSetup room, ChangeEventArgs e) => OnRoomCompareChanged(room, e);

    void IResultsCardHost.OnRoomSensitivityShowRelativeChanged(ChangeEventArgs e) => OnRoomSensitivityShowRelativeChanged(e);

    void IResultsCardHost.OnSmoothingChanged() => OnSmoothingChanged();

    void IResultsCardHost.RemoveMeasurement(ImportedMeasurement measurement) => RemoveMeasurement(measurement);

    void IResultsCardHost.ResetFrequencyRange() => ResetFrequencyRange();

    string IResultsCardHost.RoomAxisLabelKey(string axis) => RoomAxisLabelKey(axis);

    bool IResultsCardHost.RoomResponseIsStale => RoomResponseIsStale;

    bool IResultsCardHost.RoomSensitivityIsStale => RoomSensitivityIsStale;

    (List<double>, List<double>, List<(string, List<double>)>)? IResultsCardHost.RoomSensitivityRawResult
    {
        // The setter lets the card replace or clear the page's cached room sensitivity result.
        get => RoomSensitivityRawResult;
        set => RoomSensitivityRawResult = value;
    }

    void IResultsCardHost.SetMeasurementOffset(ImportedMeasurement measurement, double offsetDb) => SetMeasurementOffset(measurement, offsetDb);

    (double, string)[] IResultsCardHost.SmoothingFractionOptions => SmoothingFractionOptions;

    int IResultsCardHost.SweepFMaxSliderPos
    {
        // Slider positions can be both read and written, so the card moves the page's sweep range
        // directly.
        get => SweepFMaxSliderPos;
        set => SweepFMaxSliderPos = value;
    }

    int IResultsCardHost.SweepFMinSliderPos
    {
        get => SweepFMinSliderPos;
        set => SweepFMinSliderPos = value;
    }

    (List<double>, List<double>, List<double>, List<double>)? IResultsCardHost.ThreeWayMolCurves => ThreeWayMolCurves;

    void IResultsCardHost.ToggleChartVisibility(string key) => ToggleChartVisibility(key);

    void IResultsCardHost.ToggleSplDisplayMode() => ToggleSplDisplayMode();

    void IResultsCardHost.ToggleSplRoom() => ToggleSplRoom();

    (List<double>, List<double>, List<double>)? IResultsCardHost.TwoWayMolCurves => TwoWayMolCurves;

    double? IResultsCardHost.ComputeOperatingPowerWatts() => ComputeOperatingPowerWatts();

    /// <summary>
    /// Exposes the page's private in-progress flag as read-only.
    /// </summary>
    bool IResultsCardHost.IsCalculatingRoomResponse => _calculatingRoomResponse;

    /// <summary>
    /// True once at least one room response result has been accumulated.
    /// </summary>
    bool IResultsCardHost.HasRoomResponseResults => RoomResponseResults.Count > 0;

    /// <summary>
    /// The name is recomputed by ExportName() on every read.
    /// </summary>
    string IEnclosureCardHost.ExportName => ExportName();

    Task IResultsCardHost.ExportFrd() => ExportFrd();

    Task IResultsCardHost.ExportZma() => ExportZma();

    Task IResultsCardHost.ExportCsv() => ExportCsv();

    string IResultsCardHost.ChartFileName(string canvasId) => ChartFileName(canvasId);

    // Cross-project comparison (overlay curves on the results charts)
    private List<(string Name, string Color, SpeakerProject Design, SimulationResult Result)> ComparedDesigns()
    {
        // Colors come from list.Count rather than i, so only drawn designs use up palette slots:
        // with project 0 current, project 1 tagged but uncalculated and project 2 tagged and
        // calculated, project 2 gets palette[0].
        var list = new List<(string, string, SpeakerProject, SimulationResult)>();
        for (int i = 0; i < Projects.Count; i++)
        {
            if (i == CurrentProjectIndex) continue;
            var p = Projects[i];
            if (!p.CompareInResults) continue;
            var r = p.Result;
            if (r is null) continue;
            list.Add((ProjectDisplayName(p, i), ComparedDesignPalette[list.Count % ComparedDesignPalette.Length], p, r));
        }
        return list;
    }

    /// <summary>
    /// Uses the same filter as ComparedDesigns without building the list; the two must stay in step
    /// or labels and overlays disagree.
    /// </summary>
    private bool AnyComparedDesignDrawn
    {
        get
        {
            for (int i = 0; i < Projects.Count; i++)
            {
                if (i == CurrentProjectIndex) continue;
                var p = Projects[i];
                if (p.CompareInResults && p.Result is not null) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The current design is named in the legend only when at least one compared trace is drawn;
    /// otherwise the generic label stays.
    /// </summary>
    private string SoleSeriesLabel(string genericLabel) => AnyComparedDesignDrawn ? ProjectDisplayName(CurrentProject, CurrentProjectIndex) : genericLabel;

    /// <summary>
    /// With overlays this gives "&lt;design name&gt; — &lt;generic label&gt;".
    /// </summary>
    private string PrefixedSeriesLabel(string genericLabel) => AnyComparedDesignDrawn ? ProjectDisplayName(CurrentProject, CurrentProjectIndex) + " — " + genericLabel : genericLabel;

    /// <summary>
    /// True when a tagged design has no Result, so it is selected for comparison but draws nothing.
    /// </summary>
    private bool AnyComparedDesignUncalculated
    {
        get
        {
            for (int i = 0; i < Projects.Count; i++)
            {
                if (i == CurrentProjectIndex) continue;
                var p = Projects[i];
                if (p.CompareInResults && p.Result is null) return true;
            }
            return false;
        }
    }

    /// <summary>Free-field SPL (dB) for a non-selected design's result.</summary>
    private IReadOnlyList<double> DesignFreeFieldSplForChartDb(SpeakerProject design, SimulationResult result, bool absolute)
    {
        // With withWays false the list holds only the system curve, which is always at index 0.
        return DesignFreeFieldCurvesForChartDb(design, result, absolute, withWays: false)[0].Data;
    }

    /// <summary>Free-field SPL curves for a non-selected design: the whole-system curve plus, when requested for multi-way systems, one curve per way. In relative mode multi-way curves are shifted by the system curve's maximum; all curves have the room crossover removed, the design's own crossover applied for single-way designs, and the design's smoothing.</summary>
    private List<(string Label, string Color, IReadOnlyList<double> Data)> DesignFreeFieldCurvesForChartDb(SpeakerProject design, SimulationResult result, bool absolute, bool withWays)
    {
        var series = new List<(string Label, string Color, IReadOnlyList<double> Data)>();
        // Stays 0 in absolute mode and for single-way designs; only relative multi-way curves are
        // shifted.
        double shiftDb = 0;
        IReadOnlyList<double> heroDb;
        if (design.ThreeWayCrossover.Enabled || design.TwoWayCrossover.Enabled)
        {
            IReadOnlyList<double> wayDb;
            if (design.ThreeWayCrossover.Enabled)
            {
                // Placement is left out, so the comparison shows the design's free-field response.
                var (wWoofer, wMid, wTweeter, wSys) = ComputeThreeWayCurves(result, design.Midrange, design.Tweeter, ResolvedThreeWay(design), design.Enclosure, includePlacement: false);
                wayDb = wSys;
                if (withWays)
                {
                    series.Add(("threeway_series_woofer", "#9b59b6", wWoofer));
                    series.Add(("threeway_series_mid", "#f5a623", wMid));
                    series.Add(("threeway_series_tweeter", "#e74c3c", wTweeter));
                }
            }
            else
            {
                var (wWoofer, wTweeter, wSys) = ComputeTwoWayCurves(result, design.Tweeter, ResolvedTwoWay(design), design.Enclosure, includePlacement: false);
                wayDb = wSys;
                if (withWays)
                {
                    series.Add(("twoway_series_woofer", "#9b59b6", wWoofer));
                    series.Add(("twoway_series_tweeter", "#e74c3c", wTweeter));
                }
            }
            // The system curve's peak is moved to 0 dB: a maximum of 3.2 lowers every curve, way
            // curves included, by 3.2 dB. An empty curve leaves the shift at 0.
            if (!absolute && wayDb.Count > 0) shiftDb = wayDb.Max();
            heroDb = wayDb;
        }
        else
        {
            // In absolute mode listener distance attenuation is subtracted point by point; points
            // past the end of the attenuation list subtract 0.
            heroDb = absolute
                ? result.SplDbAbsoluteFreeField.Select((db, i) => db - (i < result.ListenerDistanceAttenuationDb.Count ? result.ListenerDistanceAttenuationDb[i] : 0)).ToList()
                : result.SplDbRelativeFreeField;
        }
        // Same room-crossover removal, own-crossover and normalization handling as the
        // design's own results page, so a comparison trace reads with the same shape.
        var roomCrossover = RoomCrossoverForDesign(design);
        // Multi-way designs skip the single crossover in design.Crossover.
        bool addOwnCrossover = !design.ThreeWayCrossover.Enabled && !design.TwoWayCrossover.Enabled && design.Crossover.Enabled;
        // The system curve is inserted ahead of the way curves after they are added, which keeps
        // it at index 0 for DesignFreeFieldSplForChartDb.
        series.Insert(0, ("chart_spl_freefield", "#4f8cff", heroDb));
        for (int i = 0; i < series.Count; i++)
        {
            var (label, color, data) = series[i];
            // The per-point rewrite runs only when some adjustment applies; otherwise the data
            // passes straight to smoothing.
            if (roomCrossover is not null || addOwnCrossover || shiftDb != 0)
            {
                // Each value is paired by index with result.FrequencyHz, so the curve and the
                // frequency list must have the same length.
                data = data.Select((v, idx)
                    => v - shiftDb
                    - AcousticsEngine.SpeakerRoomCrossoverGainDb(roomCrossover, result.FrequencyHz[idx])
                    + (addOwnCrossover ? AcousticsEngine.CrossoverGainDb(result.FrequencyHz[idx], design.Crossover) : 0)).ToList();
            }
            // Every curve is smoothed with the compared design's own fraction, not the page's.
            series[i] = (label, color, AcousticsEngine.ApplySplSmoothing(result.FrequencyHz, data, design.ResultSmoothingFraction));
        }
        return series;
    }

    /// <summary>Impedance (ohms) to chart for a non-selected design: the whole-system impedance when that design runs a two- or three-way crossover, otherwise the impedance already cached on <paramref name="result"/>.</summary>
    private static IReadOnlyList<double> DesignImpedanceOhms(SpeakerProject design, SimulationResult result)
    {
        // Three-way is tried first; if it is enabled but yields null, the two-way check and then
        // the cached impedance follow.
        if (design.ThreeWayCrossover.Enabled && AcousticsEngine.SystemImpedanceOhmsThreeWay(result, design.Midrange, design.Tweeter, design.ThreeWayCrossover, result.FrequencyHz, AcousticsEngine.EffectiveBoxVolumeLiters(design.Enclosure)) is { } threeWay)
        {
            return threeWay.Item4;
        }
        if (design.TwoWayCrossover.Enabled && AcousticsEngine.SystemImpedanceOhms(result, design.Tweeter, design.TwoWayCrossover, result.FrequencyHz) is { } twoWay)
        {
            return twoWay.Item3;
        }
        return result.ImpedanceOhms;
    }

    /// <summary>
    /// Each compared design keeps its own frequency axis in the series.
    /// </summary>
    private void AddComparedDesignImpedanceSeries(List<(string Label, string Color, IReadOnlyList<double> FrequencyHz, IReadOnlyList<double> ValuesDb)> series)
    {
        foreach (var compared in ComparedDesigns())
        {
            series.Add((compared.Name, compared.Color, compared.Result.FrequencyHz, DesignImpedanceOhms(compared.Design, compared.Result)));
        }
    }

    /// <summary>Non-selected rooms tagged for comparison (<see cref="RoomSetup.CompareInResults"/>), with their indices.</summary>
    private List<(RoomSetup Room, int RoomIndex)> ComparedRoomCandidates()
    {
        // The current room is always excluded, even when it is tagged.
        var list = new List<(RoomSetup, int)>();
        for (int i = 0; i < Rooms.Count; i++)
        {
            if (i == CurrentRoomIndex || !Rooms[i].CompareInResults) continue;
            list.Add((Rooms[i], i));
        }
        return list;
    }

    /// <summary>Color for an overlaid room: the shared palette indexed past the colors already taken by compared designs.</summary>
    private string ComparedRoomColor(int ordinal) => ComparedDesignPalette[(ComparedDesigns().Count + ordinal) % ComparedDesignPalette.Length];

    /// <summary>
    /// One trace per compared design, colored and named as in ComparedDesigns.
    /// </summary>
    private void AddComparedDesignSplSeries(List<(string Label, string Color, IReadOnlyList<double> FrequencyHz, IReadOnlyList<double> ValuesDb)> series, bool absolute)
    {
        foreach (var compared in ComparedDesigns())
        {
            series.Add((compared.Name, compared.Color, compared.Result.FrequencyHz, DesignFreeFieldSplForChartDb(compared.Design, compared.Result, absolute)));
        }
    }

    /// <summary>For each visible measurement flagged for free-field prediction, adds a lighter predicted-curve overlay: the measured level plus its offset plus the simulated raw-minus-free-field difference, over the measurement's valid frequency range. Only drawn when the chart's frequency axis matches the current result's.</summary>
    private void AddFreeFieldPredictionOverlays(List<(string Label, string Color, IReadOnlyList<double> FrequencyHz, IReadOnlyList<double> ValuesDb)> series, IReadOnlyList<double> chartFreqs, double smoothingFraction)
    {
        // Needs at least two simulated points to draw anything.
        var freq = Result?.FrequencyHz;
        if (Result is null || freq is null || freq.Count < 2) return;
        // The chart axis counts as matching only when its count and both endpoints equal the
        // result's; otherwise no prediction is drawn.
        if (chartFreqs is null || chartFreqs.Count != freq.Count || chartFreqs[0] != freq[0] || chartFreqs[^1] != freq[^1]) return;
        var rawDb = Result.SplDbAbsoluteRaw;
        var freeFieldDb = Result.SplDbAbsoluteFreeField;
        if (rawDb.Count != freq.Count || freeFieldDb.Count != freq.Count) return;
        var deltaDb = new double[freq.Count];
        // Per-point difference between raw and free-field simulation, e.g. raw 88 dB and
        // free-field 85 dB give +3 dB.
        for (int i = 0; i < deltaDb.Length; i++) deltaDb[i] = rawDb[i] - freeFieldDb[i];
        // The difference uses the page-wide smoothing fraction, where 0 means unsmoothed; the
        // measurement levels use the smoothingFraction argument.
        IReadOnlyList<double> smoothedDeltaDb = SplSmoothingFractionOfOctave == 0 ? deltaDb : AcousticsEngine.ApplySplSmoothing(freq, deltaDb, SplSmoothingFractionOfOctave);
        if (smoothedDeltaDb.Count != freq.Count) return;
        foreach (var m in ImportedMeasurements)
        {
            if (!m.Visible || !m.UseAsFreeField || m.FrequencyHz.Count < 2) continue;
            var levels = MeasurementLevelsForChart(m, smoothingFraction);
            if (levels.Count != m.FrequencyHz.Count) continue;
            // The valid range starts at the larger of ValidAboveHz and the first measured point:
            // ValidAboveHz 200 with data from 20 Hz starts at 200 Hz.
            double validFromHz = Math.Max(m.ValidAboveHz, m.FrequencyHz[0]);
            double validToHz = m.FrequencyHz[^1];
            var s = new List<double>(freq.Count);
            var db = new List<double>(freq.Count);
            for (int i = 0; i < freq.Count; i++)
            {
                double f = freq[i];
                // Frequencies outside the measured range are dropped, not extrapolated.
                if (f < validFromHz || f > validToHz) continue;
                double level = MeasurementLevelAt(m, levels, f);
                double deltaAtF = smoothedDeltaDb[i];
                if (double.IsFinite(level) && double.IsFinite(deltaAtF))
                {
                    s.Add(f);
                    // Example: measured 80 dB, offset −2 dB and delta +3 dB give a predicted 81
                    // dB.
                    db.Add(level + m.OffsetDb + deltaAtF);
                }
            }
            // Needs at least two points; the color is the measurement's own, moved 45% toward
            // white.
            if (s.Count >= 2) series.Add((T("measure_import_predicted_label", m.Label), LightenHexColor(m.Color, 0.45), s, db));
        }
    }

    private static string LightenHexColor(string hex, double amount)
    {
        // Only the #rrggbb form is handled; any other input, or unparsable hex digits, is returned
        // unchanged.
        if (string.IsNullOrWhiteSpace(hex) || hex.Length != 7 || hex[0] != '#') return hex;
        if (!int.TryParse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int r)
            || !int.TryParse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int g)
            || !int.TryParse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int b)) return hex;
        amount = Math.Clamp(amount, 0, 1);
        // Each channel moves toward 255 by the clamped fraction: 0x40 (64) at 0.45 becomes 64 +
        // 191 × 0.45 ≈ 150 (0x96).
        r = (int)Math.Round(r + (255 - r) * amount);
        g = (int)Math.Round(g + (255 - g) * amount);
        b = (int)Math.Round(b + (255 - b) * amount);
        return $"#{r:x2}{g:x2}{b:x2}";
    }

    /// <summary>
    /// True when any visible measurement is flagged for free-field prediction.
    /// </summary>
    private bool AnyFreeFieldPredictionActive => ImportedMeasurements.Any(m => m.Visible && m.UseAsFreeField);

    /// <summary>
    /// Interpolates linearly in dB against log10 frequency: 80 dB at 100 Hz and 90 dB at 1000 Hz
    /// give about 85 dB at 316 Hz. Non-positive frequencies, non-finite levels or coincident
    /// frequencies return db0, and atHz outside the pair extrapolates.
    /// </summary>
    private static double InterpolateDbAtLogF(double f0, double db0, double f1, double db1, double atHz)
    {
        if (!(f0 > 0) || !(f1 > 0) || !double.IsFinite(db0) || !double.IsFinite(db1)) return db0;
        double x0 = Math.Log10(f0);
        double x1 = Math.Log10(f1);
        double span = x1 - x0;
        if (Math.Abs(span) < 1e-12) return db0;
        double t = (Math.Log10(atHz) - x0) / span;
        return db0 + t * (db1 - db0);
    }

    /// <summary>
    /// Rebuilds only the SPL charts. The mini chart is drawn whenever its config exists, even when
    /// the main SPL chart is hidden.
    /// </summary>
    private async Task RenderSplOnlyCharts()
    {
        if (Result is null) return;

        var (splConfig, splMiniConfig) = BuildSplChartConfigs();
        // F3 is passed alongside the config for the chart script.
        if (IsChartVisible("spl")) await JS.InvokeVoidAsync("chartInterop.renderChart", "splChart", splConfig, new { F3 = Result.F3 });
        if (splMiniConfig is not null) await JS.InvokeVoidAsync("chartInterop.renderChart", "miniChart", splMiniConfig);
    }


    // ===== Room Response chart (accumulated listening-position quilt, per active room) =====
    private object? BuildRoomResponseChartConfig()
    {
        // Returns null if there are no results or any result has an empty frequency axis.
        if (RoomResponseResults.Count == 0 || RoomResponseResults.Any(r => r.FrequencyHz.Count == 0)) return null;

        double smoothingFractionOfOctave = SplSmoothingFractionOfOctave;
        // The current room is matched by reference; if it has no accumulated result yet, no chart
        // is built.
        int displayedIndex = RoomResponseResults.FindIndex(r => ReferenceEquals(r.Room, CurrentRoom));
        if (displayedIndex < 0) return null;

        var series = new List<(string Label, string Color, IReadOnlyList<double> FrequencyHz, IReadOnlyList<double> ValuesDb)>();
        int comparedIndex = 0;
        for (int i = 0; i < RoomResponseResults.Count; i++)
        {
            var roomResult = RoomResponseResults[i];
            bool isCurrentRoom = i == displayedIndex;
            // A single result gets the generic total label; with several, each is named after its
            // room.
            string label = RoomResponseResults.Count > 1 ? RoomDisplayName(roomResult.Room, roomResult.RoomIndex) : T("results_room_response_total");
            // The current room is drawn gray. The other rooms take colors after those used by
            // compared designs, counting only non-current rooms. Results flagged RawAddLevels are
            // not smoothed.
            series.Add((
                label,
                isCurrentRoom ? "#7f8c8d" : ComparedRoomColor(comparedIndex++),
                roomResult.FrequencyHz,
                roomResult.RawAddLevels ? roomResult.Levels : AcousticsEngine.ApplySplSmoothing(roomResult.FrequencyHz, roomResult.Levels, smoothingFractionOfOctave)));
        }

        var systemSpeakerLabels = new List<string>();
        var displayedResult = RoomResponseResults[displayedIndex];
        // Per-speaker curves are added only when the displayed room has more than one speaker; the
        // count check inside the loop condition yields none for a single speaker.
        for (int speaker = 0; speaker < displayedResult.SystemSpeakerLevels.Count && displayedResult.SystemSpeakerLevels.Count > 1; speaker++)
        {
            var speakerResult = displayedResult.SystemSpeakerLevels[speaker];
            var (designation, rows) = speakerResult;
            // Labels are one-based, e.g. "1. " followed by the designation, and are also passed to
            // LineConfig as the speaker label list.
            string speakerLabel = $"{speaker + 1}. {designation}";
            systemSpeakerLabels.Add(speakerLabel);
            series.Add((
                speakerLabel,
                SystemSpeakerColors[speaker % SystemSpeakerColors.Length],
                displayedResult.FrequencyHz,
                AcousticsEngine.ApplySplSmoothing(displayedResult.FrequencyHz, rows, smoothingFractionOfOctave)));
        }

        // Measurement and prediction overlays are drawn on the displayed room's frequency axis.
        if (MeasurementOverlaysOnRoomChart)
        {
            AddMeasurementOverlays(series, displayedResult.FrequencyHz, smoothingFractionOfOctave);
            AddFreeFieldPredictionOverlays(series, displayedResult.FrequencyHz, smoothingFractionOfOctave);
        }

        // Pairs each mode frequency with its axis; Zip stops at the shorter list, and without a
        // Result there are no markers.
        var modePoints = Result != null
            ? Result.RoomModeFrequenciesHz.Zip(Result.RoomModeAxes, (hz, axis) => (hz, axis)).ToArray()
            : [];

        return ChartBuilder.LineConfig(
            T("chart_spl_title_absolute"),
            modePoints,
            systemSpeakerLabels,
            series.ToArray());
    }

    private async Task RenderRoomResponseChart()
    {
        // Nothing is rendered in simplified mode or when the chart is hidden.
        if (SimplifiedMode || !IsChartVisible("roomresponse")) return;
        var config = BuildRoomResponseChartConfig();
        // A null config skips the interop call.
        if (config is not null) await JS.InvokeVoidAsync("chartInterop.renderChart", "roomResponseChart", config);
    }

    private async Task RenderRoomSensitivityChart()
    {
        // Follows the same visibility and null-config rules as the room response chart.
        if (SimplifiedMode || !IsChartVisible("roomsens")) return;
        var config = BuildRoomSensitivityChartConfig();
        if (config is not null) await JS.InvokeVoidAsync("chartInterop.renderChart", "roomSensChart", config);
    }
}
