using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : ComponentBase, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
{
    private string ProjectDisplayName(SpeakerProject project, int index) =>
        Services.DesignWorkspace.ProjectDisplayName(project, index, Lang);

    private void SwitchToProject(int index)
    {
        // Reselecting the active design is a no-op, so it doesn't cancel running calculations or
        // discard room results.
        if (index < 0 || index >= Projects.Count || index == CurrentProjectIndex)
        {
            return;
        }

        CurrentProjectIndex = index;
        OnCurrentDesignChanged();
        Touch();
    }

    // After the active speaker design changes (switch, add, duplicate, or remove), everything
    // derived from the previously active design must be refreshed immediately rather than on the
    // next incidentally triggered calculation.
    private void OnCurrentDesignChanged()
    {
        // Both pending calculations belong to the previous design; letting them finish could
        // publish its results under the new one.
        _calculationCts?.Cancel();
        _roomResponseCts?.Cancel();
        RoomResponseResults = [];
        RoomResponseCalculatedSnapshot = null;
        _pendingRoomResponse = true;
        if (TwoWayCrossover.Enabled || ThreeWayCrossover.Enabled)
        {
            // With a crossover active, the sweep's upper limit is raised to at least 20 kHz. It is
            // never lowered here.
            double minSweepHz = 20_000d;
            if (SweepFMaxHz < minSweepHz)
            {
                SweepFMaxHz = minSweepHz;
            }
        }

        StatusMessage = "";
        Workspace.Tools.ReseedCalculatorsFromCurrentDesign(CurrentProject);
        _pendingChartsRender = true;

        // A new, invalid or previously failed project needs its own in-memory result.
        _pendingMissingResultsCalculation = true;
    }

    // Toggling whether a room takes part in the cross-room comparison only needs its response
    // results; OnParameterChanged() redraws the comparison overlay from those.
    private async Task OnRoomCompareChanged(RoomSetup room, ChangeEventArgs e)
    {
        // Room responses are computed first when none exist, so the comparison has data before the
        // flag takes effect.
        if (RoomResponseResults.Count == 0)
        {
            await RunRoomResponseAsync();
        }
        // A null or non-boolean value reads as unchecked.
        room.CompareInCharts = e.Value is true;
        OnParameterChanged();
    }

    // Checkbox toggles would otherwise have to recalculate the whole selected design just to
    // redraw the overlay. Keep the already computed speaker results and update only chart state.
    private void OnCompareInResultsChanged(SpeakerProject design, ChangeEventArgs e)
    {
        design.CompareInResults = e.Value is true;
        _pendingChartsRender = true;
        // A calculation is requested only when a design is switched on and has no result.
        // Switching it off just redraws.
        if (design.CompareInResults && design.Result is null)
        {
            _pendingMissingResultsCalculation = true;
        }
    }

    // A room's label is its per-room name; a room that hasn't been given one yet just shows its
    // position ("room N").
    private string RoomDisplayName(RoomSetup room, int index) =>
        Services.DesignWorkspace.RoomDisplayName(room, index, Lang);

    private void OnRoomSelected(ChangeEventArgs e)
    {
        // Values that aren't invariant-culture integers are ignored.
        if (int.TryParse(e.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
        {
            SwitchToRoom(index);
        }
    }

    // Switching rooms changes which model the already calculated design results describe, so the
    // design results are stale — clear them rather than showing the previous room's numbers under
    // the new room's heading.
    private void SwitchToRoom(int index)
    {
        if (index < 0 || index >= Rooms.Count || index == CurrentRoomIndex)
        {
            return;
        }

        // The room changes before the results are cleared, and every design's result is dropped,
        // not only the active one's.
        CurrentRoomIndex = index;
        RoomResponseResults = [];
        RoomResponseCalculatedSnapshot = null;
        _pendingRoomResponse = true;
        // Results are per active room. Do not keep a calculation for the previous room running.
        _calculationCts?.Cancel();
        _roomResponseCts?.Cancel();
        foreach (SpeakerProject project in Projects)
        {
            project.Result = null;
        }
        RoomSensitivityRawResult = null;
        StatusMessage = "";
        _pendingMissingResultsCalculation = true;
        OnParameterChanged();
    }

    private void OnCurrentRoomNameChanged(ChangeEventArgs e)
    {
        CurrentRoom.Name = e.Value?.ToString() ?? "";
        Touch();
    }

    // A new room starts from the same defaults as a freshly launched app, not a copy of the
    // current room — copying is what Duplicate is for.
    private void AddRoom()
    {
        // At most 8 rooms; further adds are silently ignored.
        if (Rooms.Count >= 8)
        {
            return;
        }
        Rooms.Add(new RoomSetup());
        // Runs before switching, so the new room has design assignments when its results are
        // recalculated.
        EnsureSpeakerDesignsAssigned();
        Touch();
        SwitchToRoom(Rooms.Count - 1);
    }

    private void DuplicateCurrentRoom()
    {
        if (Rooms.Count >= 8)
        {
            return;
        }
        RoomSetup copy = CurrentRoom.Clone();
        copy.Name = T("design_copy_name", RoomDisplayName(CurrentRoom, CurrentRoomIndex));
        Rooms.Add(copy);
        EnsureSpeakerDesignsAssigned();
        Touch();
        SwitchToRoom(Rooms.Count - 1);
    }

    private void RemoveCurrentRoom()
    {
        if (Rooms.Count <= 1)
        {
            return;
        }
        _calculationCts?.Cancel();
        _roomResponseCts?.Cancel();
        RoomResponseResults = [];
        RoomResponseCalculatedSnapshot = null;
        _pendingRoomResponse = true;

        int removedIndex = CurrentRoomIndex;
        Rooms.RemoveAt(removedIndex);
        // Selects the room that moved into the removed slot, or the previous one when the last was
        // removed. Removing index 2 of 3 gives index 1. SwitchToRoom isn't used because it returns
        // early when the index is unchanged, so its clearing steps are repeated here.
        CurrentRoomIndex = Math.Clamp(removedIndex, 0, Rooms.Count - 1);
        foreach (SpeakerProject project in Projects)
        {
            project.Result = null;
        }
        RoomSensitivityRawResult = null;
        StatusMessage = "";
        _pendingMissingResultsCalculation = true;
        OnParameterChanged();
    }

    private void OnProjectSelected(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
        {
            SwitchToProject(index);
        }
    }

    private void OnCurrentProjectNameChanged(ChangeEventArgs e)
    {
        CurrentProject.Name = e.Value?.ToString() ?? "";
    }

    private void AddProject()
    {
        // At most 8 designs. Appending shifts no existing index, so no remap is needed.
        if (Projects.Count >= 8)
        {
            return;
        }

        Projects.Add(new SpeakerProject());
        SwitchToProject(Projects.Count - 1);
    }

    private void DuplicateCurrentProject()
    {
        if (Projects.Count >= 8)
        {
            return;
        }

        SpeakerProject copy = CurrentProject.Clone();
        copy.Name = T("design_copy_name", ProjectDisplayName(CurrentProject, CurrentProjectIndex));
        // The copy goes right after its source. List.Insert shifts every later design up by one,
        // so the remap must run before switching.
        int insertIndex = CurrentProjectIndex + 1;
        Projects.Insert(insertIndex, copy);
        RemapSpeakerDesignsAfterInsertion(insertIndex);
        SwitchToProject(insertIndex);
    }

    private void RemoveCurrentProject()
    {
        // The last remaining design is replaced by a fresh one, not removed, so the list is never
        // empty.
        if (Projects.Count <= 1)
        {
            Projects[0] = new SpeakerProject();
            CurrentProjectIndex = 0;
        }
        else
        {
            // The clamp keeps a stale index from throwing in RemoveAt.
            int removedIndex = Math.Clamp(CurrentProjectIndex, 0, Projects.Count - 1);
            Projects.RemoveAt(removedIndex);
            CurrentProjectIndex = Math.Clamp(CurrentProjectIndex, 0, Projects.Count - 1);
            // Removal shifts later designs down by one; the remap follows, so room assignments
            // keep pointing at the same designs.
            RemapSpeakerDesignsAfterRemoval(removedIndex);
        }

        // When the removed design was the only one referenced, assignments are refilled before
        // recalculation.
        EnsureSpeakerDesignsAssigned();
        OnCurrentDesignChanged();
        Touch();
    }

    private IReadOnlyList<double> ExportSplDb(SpeakerProject design, SimulationResult result)
    {
        // FRD/CSV carry the free-field response.
        IReadOnlyList<double> db = DesignFreeFieldSplForChartDb(
            design,
            result,
            absolute: true);
        // Falls back to the raw free-field curve when the derived curve doesn't match the
        // frequency grid, so exported columns stay aligned.
        return db.Count == result.FrequencyHz.Count ? db : result.SplDbAbsoluteFreeField;
    }

    private static IReadOnlyList<double> ExportImpedanceOhms(SpeakerProject design, SimulationResult result)
    {
        IReadOnlyList<double> ohms = DesignImpedanceOhms(design, result);
        // Same length guard as the SPL export; a mismatched derived curve is replaced by the raw
        // impedance.
        return ohms.Count == result.FrequencyHz.Count ? ohms : result.ImpedanceOhms;
    }

    // The phase exported to FRD/CSV is the radiated (sound) phase, matching the SPL chart the
    // export mirrors: the driver phase plus the shaping phase and any crossover phase, wrapped
    // to ±180°.
    private List<double> ExportSplPhaseDeg(SpeakerProject design, SimulationResult result)
    {
        List<double> frequency = result.FrequencyHz;
        List<double> rad;
        if (design.ThreeWayCrossover.Enabled)
        {
            // Mirrors the chart: three crossed drivers combined with their offsets and polarities.
            ThreeWayInputs crossover = ResolvedThreeWay(design);
            (List<double> woofer, List<double> mid, List<double> tweeter, _) = ComputeThreeWayCurves(
                result,
                design.Midrange,
                design.Tweeter,
                crossover,
                design.Enclosure,
                includePlacement: false);
            (List<double> wooferPhase, List<double> midPhase, List<double> tweeterPhase) = ThreeWayPhases(
                result,
                design.Midrange,
                design.Tweeter,
                crossover,
                design.Enclosure);
            (bool invertMid, bool invertTweeter) = ResolveThreeWayPolarity(
                result,
                design.Midrange,
                design.Tweeter,
                crossover,
                design.Enclosure);
            rad = AcousticsEngine.CombineWaysPhaseRad(
                frequency,
                (0d, woofer, wooferPhase),
                (
                    crossover.Crossover.MidOffsetCm,
                    mid,
                    AcousticsEngine.Reversed(midPhase, invertMid)
                ),
                (
                    crossover.Crossover.TweeterOffsetCm,
                    tweeter,
                    AcousticsEngine.Reversed(tweeterPhase, invertTweeter)
                ));
        }
        else if (design.TwoWayCrossover.Enabled)
        {
            // Mirrors the two-way SPL chart: driver and tweeter combined with the tweeter's
            // offset and polarity.
            TwoWayInputs crossover = ResolvedTwoWay(design);
            (List<double> driver, List<double> tweeter, _) = ComputeTwoWayCurves(
                result,
                design.Tweeter,
                crossover,
                design.Enclosure,
                includePlacement: false);
            (List<double> driverPhase, List<double> tweeterPhase) = TwoWayPhases(
                result,
                design.Tweeter,
                crossover);
            bool invertTweeter = ResolveTwoWayTweeterInverted(
                result, design.Tweeter, crossover, design.Enclosure);
            rad = AcousticsEngine.CombineWaysPhaseRad(
                frequency,
                (0d, driver, driverPhase),
                (
                    crossover.Crossover.DriverOffsetCm,
                    tweeter,
                    AcousticsEngine.Reversed(tweeterPhase, invertTweeter)
                ));
        }
        else
        {
            // A user-specified crossover filter is minimum-phase by construction: account its
            // phase instead of exporting a zero-phase magnitude shelf.
            List<double>? own = design.Crossover.Enabled
                ? AcousticsEngine.MinimumPhaseRad(
                    f => AcousticsEngine.CrossoverGainDb(f, design.Crossover),
                    frequency)
                : null;
            // Driver or shaping phase lists shorter than the frequency grid contribute zero for
            // the missing points.
            rad = frequency
                .Select((_, i) =>
                    (i < result.SplPhaseDeg.Count
                        ? result.SplPhaseDeg[i] * Math.PI / 180d
                        : 0d) +
                    (i < result.SplShapingPhaseDeg.Count
                        ? result.SplShapingPhaseDeg[i] * Math.PI / 180d
                        : 0d) +
                    (own == null ? 0d : own[i]))
                .ToList();
        }

        // An applied room speaker crossover filter is simulated as a minimum-phase pre-amp gain,
        // so its phase is in the shaping phase. The exported level leaves its gain out
        // (DesignFreeFieldSplForChartDb), so the phase takes it out too, after the way combination.
        SpeakerRoomCrossoverConfig? roomCrossover = RoomCrossoverForDesign(design);
        if (roomCrossover != null)
        {
            List<double> roomPhase = AcousticsEngine.MinimumPhaseRad(
                f => AcousticsEngine.SpeakerRoomCrossoverGainDb(
                    roomCrossover,
                    f),
                frequency);
            for (int i = 0; i < rad.Count; i++)
            {
                rad[i] -= roomPhase[i];
            }
        }

        return rad
            .Select(value =>
            {
                double deg = value * 180d / Math.PI;
                // Wraps to the nearest turn. For example 190° becomes 190 − 360·1 = −170°, and
                // 530° becomes 530 − 360·1 = 170°.
                double wrapped = deg - 360d * Math.Round(deg / 360d);
                return wrapped;
            })
            .ToList();
    }

    // The impedance phase is only well defined as the single driver's cable current; passive
    // crossover networks change the cable current away from the cone velocity, so two-way and
    // three-way exports omit the impedance phase rather than dumping an unrelated speaker phase.
    private static bool ExportHasImpedancePhase(SpeakerProject design) =>
        !design.TwoWayCrossover.Enabled && !design.ThreeWayCrossover.Enabled;

    // Every export is named after the speaker design it represents, not the room.
    private string ExportName() =>
        ProjectDisplayName(CurrentProject, CurrentProjectIndex);

    private async Task ExportFrd()
    {
        SimulationResult? result = Result;
        if (result == null)
        {
            return;
        }
        SpeakerProject design = CurrentProject;
        string text = ResultExport.Frd(
            $"{ExportName()} - {T("export_title_spl", "2.83")}",
            result.FrequencyHz,
            ExportSplDb(design, result),
            ExportSplPhaseDeg(design, result));
        await SaveTextAsync(
            ResultExport.FileName(ExportName(), "spl", "frd"),
            text);
    }

    private async Task ExportZma()
    {
        SimulationResult? result = Result;
        if (result == null)
        {
            return;
        }
        SpeakerProject design = CurrentProject;
        string text = ResultExport.Zma(
            $"{ExportName()} - {T("export_title_impedance")}",
            result.FrequencyHz,
            ExportImpedanceOhms(design, result),
            ExportHasImpedancePhase(design) ? result.ImpedancePhaseDeg : null);
        await SaveTextAsync(
            ResultExport.FileName(ExportName(), "impedance", "zma"),
            text);
    }

    private async Task ExportCsv()
    {
        SimulationResult? result = Result;
        if (result == null)
        {
            return;
        }
        SpeakerProject design = CurrentProject;
        var columns = new List<(string Name, IReadOnlyList<double> Values)>
        {
            ("frequency_hz", result.FrequencyHz),
            ("spl_db", ExportSplDb(design, result)),
            ("spl_phase_deg", ExportSplPhaseDeg(design, result)),
            ("impedance_ohm", ExportImpedanceOhms(design, result))
        };
        // The impedance phase column is omitted rather than left empty for crossover designs.
        if (ExportHasImpedancePhase(design))
        {
            columns.Add(("impedance_phase_deg", result.ImpedancePhaseDeg));
        }

        columns.Add(("group_delay_ms", result.GroupDelayMs));
        columns.Add(("cone_excursion_mm", result.ConeExcursionMmAtRatedPower));
        // A passive radiator is checked before the sealed test, so it gets its radiator column
        // instead of a port velocity.
        if (design.Enclosure.IsPassiveRadiator)
        {
            columns.Add(("radiator_excursion_mm", result.PassiveRadiatorExcursionMmAtRatedPower));
        }
        else if (design.Enclosure.Type != EnclosureType.Sealed)
        {
            columns.Add((
                design.Enclosure.Type == EnclosureType.TransmissionLine
                    ? "line_velocity_m_s"
                    : "port_velocity_m_s",
                result.PortVelocityMsAtRatedPower));
            // Front and rear columns are added only when the rear velocity covers the whole grid,
            // keeping every CSV column the same length.
            if (result.RearPortVelocityMsAtRatedPower.Count == result.FrequencyHz.Count)
            {
                columns.Add(("front_port_velocity_m_s", result.FrontPortVelocityMsAtRatedPower));
                columns.Add(("rear_port_velocity_m_s", result.RearPortVelocityMsAtRatedPower));
            }
        }

        columns.Add(("max_output_db", result.MolMaxSplDb));
        string text = ResultExport.Csv(columns);
        await SaveTextAsync(
            ResultExport.FileName(ExportName(), "curves", "csv"),
            text,
            "text/csv");
    }

    // Strips a trailing "Chart" from the canvas id and returns the export file name for that
    // chart without its ".png" extension.
    private string ChartFileName(string canvasId)
    {
        string name = ExportName();
        string baseName = canvasId.EndsWith("Chart", StringComparison.Ordinal)
            ? canvasId[..^"Chart".Length]
            : canvasId;
        string file = ResultExport.FileName(name, baseName, "png");
        // Cuts the last four characters, which are ".png" when FileName ends with the extension it
        // is given. "splChart" becomes "spl" before FileName is called.
        return file[..^".png".Length];
    }

    private async Task SaveTextAsync(
        string fileName,
        string text,
        string mimeType = "text/plain")
    {
        try
        {
            await JS.InvokeVoidAsync("downloadInterop.saveText", fileName, text, mimeType);
            // The session counts as changed only after the download call returns without a
            // JavaScript error.
            Touch();
        }
        catch (JSException)
        {
            // A failed download must not crash the app.
        }
    }

    // Undo/redo. The whole shared session state is kept as serialized snapshots; a step is
    // recorded only when the snapshot differs from the current baseline, and once the stack is
    // at capacity the oldest step is dropped.
    private bool CanUndo => _undoSteps.Count > 0 && !_restoringHistory;

    private bool CanRedo => _redoSteps.Count > 0 && !_restoringHistory;

    // Returns whether a new undo step was actually recorded.
    private bool RecordHistory(string current)
    {
        if (_restoringHistory || current == _historyBaseline)
        {
            return false;
        }
        // The first snapshot only becomes the baseline and returns false; there is no earlier
        // state to undo to.
        bool hadBaseline = _historyBaseline is not null;
        if (hadBaseline)
        {
            _undoSteps.Add(_historyBaseline!);
            // Capacity is enforced on every push, so the list never holds more than MaxUndoSteps
            // entries.
            if (_undoSteps.Count > MaxUndoSteps)
            {
                _undoSteps.RemoveAt(0);
            }
            _redoSteps.Clear();
        }
        _historyBaseline = current;
        return hadBaseline;
    }

    private Task Undo() => RestoreHistoryStep(_undoSteps, _redoSteps);

    private Task Redo() => RestoreHistoryStep(_redoSteps, _undoSteps);

    private async Task RestoreHistoryStep(List<string> from, List<string> to)
    {
        if (from.Count == 0 || _restoringHistory)
        {
            return;
        }
        string current;
        try
        {
            current = SerializeSharedSessionState(CaptureSharedSessionState());
        }
        catch
        {
            return;
        }
        // Any edit not yet recorded is pushed as its own undo step first, so it is not lost when
        // the restored state replaces it.
        RecordHistory(current);
        // RecordHistory clears the redo list when the current state differs from the baseline.
        // When redoing after an unrecorded edit, that can empty the list being restored from, so
        // it is checked again.
        if (from.Count == 0)
        {
            return;
        }

        SharedSessionState? target = DeserializeSharedSessionState(from[^1]);
        if (target is null)
        {
            return;
        }

        // While set, RecordHistory ignores snapshots and CanUndo/CanRedo report false, which
        // covers the awaited recalculation below.
        _restoringHistory = true;
        try
        {
            from.RemoveAt(from.Count - 1);
            to.Add(current);
            ApplySharedSessionState(target);
            // Recalculate the restored state; designs still without results are calculated
            // afterwards.
            await RunCalculateAsync(roomOnly: false);
            // The baseline is recaptured from the applied and recalculated state (the calculation
            // syncs the baffle width from the box) rather than taken from the stored snapshot, so
            // the next RecordHistory compares against exactly what is now shown.
            _historyBaseline = SerializeSharedSessionState(CaptureSharedSessionState());
            if (Projects.Any(project => project.Result is null))
            {
                _pendingMissingResultsCalculation = true;
            }
            Touch();
        }
        finally
        {
            _restoringHistory = false;
        }
        StateHasChanged();
    }

    private List<ImportedMeasurement> ImportedMeasurements => Workspace.Results.ImportedMeasurements;

    private string MeasurementImportStatus
    {
        get => Workspace.Results.MeasurementImportStatus;
        set => Workspace.Results.MeasurementImportStatus = value;
    }

    private bool MeasurementOverlaysOnRoomChart
    {
        get => Workspace.Results.MeasurementOverlaysOnRoomChart;
        set => Workspace.Results.MeasurementOverlaysOnRoomChart = value;
    }

    private bool MeasurementOverlaysOnSpeakerChart
    {
        get => Workspace.Results.MeasurementOverlaysOnSpeakerChart;
        set => Workspace.Results.MeasurementOverlaysOnSpeakerChart = value;
    }

    private void OnMeasurementOverlayTargetChanged(bool roomChart, ChangeEventArgs e)
    {
        bool enabled = e.Value is true;
        if (roomChart)
        {
            MeasurementOverlaysOnRoomChart = enabled;
        }
        else
        {
            MeasurementOverlaysOnSpeakerChart = enabled;
        }
        _pendingChartsRender = true;
    }

    private bool MeasurementOverlaysNeedAbsolute
    {
        get
        {
            bool roomRelative = MeasurementOverlaysOnRoomChart
                && !SimplifiedMode
                && IsChartVisible("roomresponse");
            bool speakerRelative = MeasurementOverlaysOnSpeakerChart
                && !SimplifiedMode
                && IsChartVisible("spl")
                && SplChartShowAbsolute;
            // Absolute levels are needed only when no visible chart shows the overlays relative to
            // the design.
            return !roomRelative && !speakerRelative;
        }
    }

    // Several measurement files may be imported at once. Each parsed sweep is labelled from its
    // file name and tinted from the chart palette. Files are validated one at a time so a single
    // unusable import reports its own message without discarding the files that parsed cleanly.
    private async Task OnMeasurementFilesSelected(InputFileChangeEventArgs e)
    {
        List<string> messages = [];
        IReadOnlyList<IBrowserFile> incoming;
        try
        {
            // The count limit is enforced per file below; any failure here is reported as too many
            // files.
            incoming = e.GetMultipleFiles(maximumFileCount: int.MaxValue);
        }
        catch (Exception)
        {
            MeasurementImportStatus = T("measure_import_too_many", 8);
            return;
        }
        foreach (IBrowserFile file in incoming)
        {
            // The limit of 8 counts measurements imported earlier. The first file over the limit
            // stops the loop, so later files are skipped with a single message.
            if (ImportedMeasurements.Count >= 8)
            {
                messages.Add(T("measure_import_too_many", 8));
                break;
            }
            if (file.Size > MaxMeasurementFileBytes)
            {
                messages.Add(T("measure_import_too_big", file.Name));
                continue;
            }
            if (MeasurementImport.IsImpedanceFileName(file.Name))
            {
                messages.Add(T("measure_import_impedance", file.Name));
                continue;
            }
            MeasurementImport.Result result;
            try
            {
                using Stream stream = file.OpenReadStream(maxAllowedSize: MaxMeasurementFileBytes);
                // Capacity is bounded by the size limit so the cast to int can't overflow.
                using var buffer = new MemoryStream(
                    (int)Math.Min(file.Size, MaxMeasurementFileBytes));
                await stream.CopyToAsync(buffer);
                byte[] bytes = buffer.ToArray();
                result = MeasurementImport.LooksLikeRewBinary(bytes)
                    ? MeasurementImport.ParseRewBinary(bytes)
                    : MeasurementImport.Parse(Encoding.UTF8.GetString(bytes));
            }
            catch (Exception)
            {
                messages.Add(T("measure_import_unreadable", file.Name));
                continue;
            }
            // A sweep needs at least two points to draw a curve.
            if (result.FrequencyHz.Count < 2)
            {
                messages.Add(T("measure_import_no_points", file.Name));
                continue;
            }
            ImportedMeasurements.Add(new ImportedMeasurement
            {
                Label = MeasurementImport.LabelFromFileName(file.Name),
                Color = MeasurementImport.ColorForIndex(ImportedMeasurements.Count),
                FrequencyHz = result.FrequencyHz,
                LevelDb = result.LevelDb
            });
            messages.Add(T("measure_import_ok", file.Name, result.FrequencyHz.Count));
        }
        // Messages for accepted and rejected files are reported together, separated by two spaces.
        MeasurementImportStatus = string.Join("  ", messages);
        _pendingChartsRender = true;
        StateHasChanged();
    }

    private void OnMeasurementVisibilityChanged(ImportedMeasurement measurement, ChangeEventArgs e)
    {
        measurement.Visible = e.Value is true;
        _pendingChartsRender = true;
    }

    // A value that doesn't parse (the old value wins) or that gets clamped is counted, so the
    // user sees that the number wasn't applied as typed.
    private int MeasurementOffsetFixups
    {
        get => Workspace.Results.MeasurementOffsetFixups;
        set => Workspace.Results.MeasurementOffsetFixups = value;
    }

    private void OnMeasurementOffsetChanged(ImportedMeasurement measurement, ChangeEventArgs e)
    {
        if (!double.TryParse(
                e.Value?.ToString() ?? "",
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double offsetDb))
        {
            MeasurementOffsetFixups++;
            return;
        }
        SetMeasurementOffset(measurement, offsetDb);
        // Compared after clamping. An out-of-range value, or a non-finite one replaced by 0,
        // counts as a fixup. For example −80 becomes −60.
        if (measurement.OffsetDb != offsetDb)
        {
            MeasurementOffsetFixups++;
        }
    }

    private void SetMeasurementOffset(ImportedMeasurement measurement, double offsetDb)
    {
        // NaN and infinities become 0 dB before clamping, so the stored offset is always finite.
        measurement.OffsetDb = Math.Clamp(
            double.IsFinite(offsetDb) ? offsetDb : 0d,
            -60d,
            MaxMeasurementOffsetDb);
        _pendingChartsRender = true;
    }
}
