/*
 * Partial of the Index page that exposes its workspace state and private handlers to the card
 * components, keeps the sweep frequency window valid, and decides when box-geometry edits need a
 * recompute. Each property here stores nothing itself and reads and writes through Workspace or
 * one of its card sub-objects, so the cards and the page share a single copy of that state. The
 * explicit interface members only forward to private page methods, so a card sees just its
 * interface. SimulateWithWayHeights runs a simulation and a room-gain height calculation side by
 * side and attaches the height deltas to the simulation result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : ComponentBase, IDisposable, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost,
    IRoomCardHost, IResultsCardHost
{
    /// <summary>
    /// Forwards to Workspace in the same way as the rest of the properties down to
    /// ShowLinkwitzTransform, so setting it changes what every reader of Workspace sees.
    /// </summary>
    private string StatusMessage { get => Workspace.StatusMessage; set => Workspace.StatusMessage = value; }

    // --- Driver & crossover calculator (see PrefillCalculator()/ApplyCalculatorToSelectedRole()) ---
    private bool ShowCalculator { get => Workspace.DriverCard.ShowCalculator; set => Workspace.DriverCard.ShowCalculator = value; }
    /// <summary>
    /// The calculator inputs are nullable, so an absent value can be told apart from zero.
    /// </summary>
    private double? CalcFs { get => Workspace.DriverCard.CalcFs; set => Workspace.DriverCard.CalcFs = value; }
    private double? CalcQts { get => Workspace.DriverCard.CalcQts; set => Workspace.DriverCard.CalcQts = value; }
    private double? CalcQes { get => Workspace.DriverCard.CalcQes; set => Workspace.DriverCard.CalcQes = value; }
    private double? CalcQms { get => Workspace.DriverCard.CalcQms; set => Workspace.DriverCard.CalcQms = value; }
    private double? CalcVas { get => Workspace.DriverCard.CalcVas; set => Workspace.DriverCard.CalcVas = value; }
    private double? CalcRe { get => Workspace.DriverCard.CalcRe; set => Workspace.DriverCard.CalcRe = value; }
    private double? CalcSd { get => Workspace.DriverCard.CalcSd; set => Workspace.DriverCard.CalcSd = value; }
    private double? CalcMms { get => Workspace.DriverCard.CalcMms; set => Workspace.DriverCard.CalcMms = value; }
    private double? CalcCms { get => Workspace.DriverCard.CalcCms; set => Workspace.DriverCard.CalcCms = value; }
    private double? CalcRms { get => Workspace.DriverCard.CalcRms; set => Workspace.DriverCard.CalcRms = value; }
    private double? CalcBl { get => Workspace.DriverCard.CalcBl; set => Workspace.DriverCard.CalcBl = value; }
    /// <summary>
    /// The solver result is kept beside the inputs in the driver card state, so it stays available
    /// to anything that reads that state later.
    /// </summary>
    private TsSolver.Result? CalcResult { get => Workspace.DriverCard.CalcResult; set => Workspace.DriverCard.CalcResult = value; }
    private string CalcStatus { get => Workspace.DriverCard.CalcStatus; set => Workspace.DriverCard.CalcStatus = value; }

    // --- Driver preset library ---
    private List<PresetSummary> PresetSummaries { get => Workspace.DriverCard.PresetSummaries; set => Workspace.DriverCard.PresetSummaries = value; }
    private string NewPresetName { get => Workspace.DriverCard.NewPresetName; set => Workspace.DriverCard.NewPresetName = value; }
    private string NewPresetManufacturer { get => Workspace.DriverCard.NewPresetManufacturer; set => Workspace.DriverCard.NewPresetManufacturer = value; }
    private string NewPresetDriverType { get => Workspace.DriverCard.NewPresetDriverType; set => Workspace.DriverCard.NewPresetDriverType = value; }
    private double? NewPresetSizeIn { get => Workspace.DriverCard.NewPresetSizeIn; set => Workspace.DriverCard.NewPresetSizeIn = value; }
    private bool ShowDriverFields { get => Workspace.DriverCard.ShowDriverFields; set => Workspace.DriverCard.ShowDriverFields = value; }
    private bool ShowDriverSearch { get => Workspace.DriverCard.ShowDriverSearch; set => Workspace.DriverCard.ShowDriverSearch = value; }
    private string DriverSearchRole { get => Workspace.DriverCard.DriverSearchRole; set => Workspace.DriverCard.DriverSearchRole = value; }
    /// <summary>
    /// From here down to ShowVentedSuggestions the properties forward to EnclosureCard rather than
    /// DriverCard.
    /// </summary>
    private bool ShowBoxCalculator { get => Workspace.EnclosureCard.ShowBoxCalculator; set => Workspace.EnclosureCard.ShowBoxCalculator = value; }
    private double BoxCalcTargetQtc { get => Workspace.EnclosureCard.BoxCalcTargetQtc; set => Workspace.EnclosureCard.BoxCalcTargetQtc = value; }
    private double? BoxCalcSuggestedVb { get => Workspace.EnclosureCard.BoxCalcSuggestedVb; set => Workspace.EnclosureCard.BoxCalcSuggestedVb = value; }
    private double? BoxCalcFc { get => Workspace.EnclosureCard.BoxCalcFc; set => Workspace.EnclosureCard.BoxCalcFc = value; }
    private string BoxCalcStatus { get => Workspace.EnclosureCard.BoxCalcStatus; set => Workspace.EnclosureCard.BoxCalcStatus = value; }
    private bool ShowVentedSuggestions { get => Workspace.EnclosureCard.ShowVentedSuggestions; set => Workspace.EnclosureCard.ShowVentedSuggestions = value; }

    // --- Advanced crossover cards (shelf filters / Linkwitz transform), expand/collapse state ---
    private bool ShowShelfFilters { get => Workspace.CrossoverCard.ShowShelfFilters; set => Workspace.CrossoverCard.ShowShelfFilters = value; }
    private bool ShowLinkwitzTransform { get => Workspace.CrossoverCard.ShowLinkwitzTransform; set => Workspace.CrossoverCard.ShowLinkwitzTransform = value; }

    /// <summary>
    /// Sends a card's event through this component's own IHandleEvent path, so ComponentBase treats
    /// it as a page event and re-renders the page after the callback.
    /// </summary>
    Task ICardHost.HandleCardEventAsync(EventCallbackWorkItem callback, object? arg) => ((IHandleEvent)this).HandleEventAsync(callback, arg);
    /// <summary>
    /// The remaining ICardHost members forward unchanged to private page methods of the same name.
    /// </summary>
    void ICardHost.OnParameterChanged() => OnParameterChanged();
    void ICardHost.Touch() => Touch();
    bool ICardHost.IsCollapsed(string key) => IsCollapsed(key);
    void ICardHost.ToggleSection(string key) => ToggleSection(key);
    Task ICardHost.GoToSection(string key) => GoToSection(key);
    string ICardHost.AdjacentDesignStep(string sectionKey, int direction) => AdjacentDesignStep(sectionKey, direction);
    string ICardHost.DesignStepLabel(string sectionKey) => DesignStepLabel(sectionKey);

    /// <summary>
    /// Both bounds are first clamped into 0 to 20000 Hz. If the window then spans less than 10 Hz,
    /// it is rebuilt to exactly 10 Hz wide.
    /// </summary>
    private void OnFreqRangeChanged()
    {
        SweepFMinHz = Math.Clamp(SweepFMinHz, 0.0, 20000.0);
        SweepFMaxHz = Math.Clamp(SweepFMaxHz, 0.0, 20000.0);
        if (SweepFMaxHz < SweepFMinHz + 10.0) // keep at least 10 Hz of window so the knobs/chart stay usable
        {
            // For example, min 100 and max 50 become max 110 and min 100. With min 19995, the cap
            // gives max 20000 and min is pulled down to 19990. Setting min from max afterwards is
            // what keeps the 10 Hz width when the cap bites.
            SweepFMaxHz = Math.Min(20000.0, SweepFMinHz + 10.0);
            SweepFMinHz = SweepFMaxHz - 10.0;
        }
        // Runs after the bounds are settled and before OnParameterChanged, so whatever the
        // recompute triggers already sees the final range and smoothing.
        NormalizeSmoothingForSweepRange();
        OnParameterChanged();
    }

    /// <summary>
    /// The reset sets the lower bound to 10 Hz, the window the gap check keeps, and the upper bound
    /// to 500 Hz, then follows the same smoothing and recompute steps as OnFreqRangeChanged.
    /// </summary>
    private void ResetFrequencyRange() { SweepFMinHz = 10.0; SweepFMaxHz = 500.0; NormalizeSmoothingForSweepRange(); OnParameterChanged(); }

    /// <summary>
    /// Recompute only when an input the model reads actually moved: the baffle-step correction is on, the driver
    /// heights are taken from the enclosure, or the rendered per-way box frames changed since the last call.
    /// </summary>
    private void RedrawIfBoxGeometryFeedsTheModel()
    {
        // With baffle-step correction on, the box geometry feeds the model, so this alone is
        // enough to force a recompute.
        var bscShift = BaffleStep.Enabled;
        // Only FromEnclosure counts here, while WantsWayHeights treats every mode except Shared as
        // coming from the enclosure.
        var wayHeightsFromEnclosure = Placement.DriverHeightMode == DriverHeightMode.FromEnclosure;
        // Set on every call, so the charts are redrawn even when none of the conditions below
        // triggers a recompute.
        _pendingChartsRender = true;
        // Only mark the room-sensitivity chart dirty if a sweep has already been computed.
        if (RoomSensitivityRawResult is not null)
        {
            // Stays false while no room-sensitivity sweep exists, so there is no attempt to redraw
            // a chart without data.
            _pendingRoomSensChartRender = true;
        }
        // The signature joins the four frame values of the driver, midrange and tweeter ways, so a
        // change in any of them shows up as a string difference.
        var signature = FrameSignature(CurrentProject);
        var frameChanged = signature != _lastFrameSignature;
        // The signature is stored on every call, so a given frame change triggers a recompute
        // once. A later call with the same frames counts as unchanged.
        _lastFrameSignature = signature;
        // A recompute follows if any one of the three conditions holds. Otherwise only the
        // chart-render flags set above take effect.
        if (bscShift || wayHeightsFromEnclosure || frameChanged)
        {
            OnParameterChanged();
        }
    }

    // Per-way box frames.
    private static string FrameSignature(SpeakerProject design) =>
        string.Join("|", new[] { "driver", "midrange", "tweeter" }.Select(w => design.BoxGeometry.FrameOf(w))
            .Select(f => $"{f.Item1}:{f.Item2}:{f.Item3}:{f.Item4}"));

    /// <summary>
    /// Any DriverHeightMode other than Shared gives the ways their own heights.
    /// </summary>
    private static (bool Tweeter, bool Midrange) WantsWayHeights(SpeakerProject design, RoomAdvancedPlacementConfig placement)
    {
        // Any mode other than Shared counts here, which is broader than the FromEnclosure-only
        // check in RedrawIfBoxGeometryFeedsTheModel.
        var fromEnclosure = placement.DriverHeightMode != DriverHeightMode.Shared;
        // The tweeter needs its own height when either the two-way or the three-way crossover is
        // on, and the midrange only with the three-way. For example, FromEnclosure with only the
        // two-way enabled gives (true, false), and Shared always gives (false, false).
        return (
            Tweeter: fromEnclosure && (design.TwoWayCrossover.Enabled || design.ThreeWayCrossover.Enabled),
            Midrange: fromEnclosure && design.ThreeWayCrossover.Enabled
        );
    }

    /// <summary>
    /// Runs the ordinary simulate while concurrently computing the room-gain deltas for the requested way-driver
    /// heights, then attaches the raw and smoothed deltas to the simulation result.
    /// </summary>
    private static SimulationResult SimulateWithWayHeights(Func<SimulationResult> simulate, RoomGainConfig roomGain,
        RoomAdvancedPlacementConfig placement, bool tweeter, bool midrange, double tweeterZCm, double midrangeZCm,
        double fMin, double fMax, int points, DirectivityProfile directivity, double smoothing, System.Threading.CancellationToken token)
    {
        // Heights are added tweeter first and midrange second. The index walk below reads the
        // deltas in that same order.
        var heights = new List<double>();
        if (tweeter) heights.Add(tweeterZCm);
        if (midrange) heights.Add(midrangeZCm);
        // With no height requested, the simulation runs alone, and the result's height-delta
        // fields are left as simulate() produced them.
        if (heights.Count == 0) return simulate(); // no way heights requested

        SimulationResult? sim = null;
        List<List<double>>? deltas = null;
        // The simulation and the height deltas are computed side by side under the same
        // cancellation token. Both lambdas write captured locals, which are read only after
        // RunConcurrently returns.
        AcousticsEngine.RunConcurrently(token,
            () => { sim = simulate(); },
            () => deltas = AcousticsEngine.DriverHeightRoomGainDeltasDb(roomGain, placement, heights,
                AcousticsEngine.SweepFrequencies(fMin, fMax, points), directivity, token));
        // Tweeter takes deltas[0] and advances the index. Midrange then reads deltas[1] when the
        // tweeter was also requested, or deltas[0] when it was requested alone.
        var index = 0;
        if (tweeter)
        {
            sim!.RoomHeightDeltaDbTweeterRaw = deltas![index++];
            // The raw deltas are kept next to the smoothed copy, so smoothing can be redone later
            // without recomputing room gain. The smoothing runs over the simulation's own
            // frequency axis.
            sim.RoomHeightDeltaDbTweeter = AcousticsEngine.ApplySplSmoothing(sim.FrequencyHz, sim.RoomHeightDeltaDbTweeterRaw, smoothing);
        }
        if (midrange)
        {
            sim!.RoomHeightDeltaDbMidrangeRaw = deltas![index];
            // Midrange is smoothed with the same fraction as the tweeter, so both delta curves are
            // comparable.
            sim.RoomHeightDeltaDbMidrange = AcousticsEngine.ApplySplSmoothing(sim.FrequencyHz, sim.RoomHeightDeltaDbMidrangeRaw, smoothing);
        }
        // The same result object returned by simulate() is handed back with the delta fields
        // filled in.
        return sim!;
    }

    // --- Crossover & tuning ---
    bool ICrossoverCardHost.AutoTwoWayTweeterInverted() => AutoTwoWayTweeterInverted();
    (bool Mid, bool Tweeter) ICrossoverCardHost.AutoThreeWayPolarity() => AutoThreeWayPolarity();
    /// <summary>
    /// The crossover members from here down forward unchanged to private page methods or
    /// properties.
    /// </summary>
    void ICrossoverCardHost.OnCrossoverEnabledChanged() => OnCrossoverEnabledChanged();
    void ICrossoverCardHost.OnTwoWayModeChanged() => OnTwoWayModeChanged();
    void ICrossoverCardHost.OnThreeWayModeChanged() => OnThreeWayModeChanged();
    void ICrossoverCardHost.OnUseCustomComponentsToggled() => OnUseCustomComponentsToggled();
    void ICrossoverCardHost.OnThreeWayUseCustomComponentsToggled() => OnThreeWayUseCustomComponentsToggled();
    void ICrossoverCardHost.OnTwoWayDesignChanged() => OnTwoWayDesignChanged();
    void ICrossoverCardHost.OnThreeWayDesignChanged() => OnThreeWayDesignChanged();
    bool ICrossoverCardHost.PassiveMultiwayCrossoverActive => PassiveMultiwayCrossoverActive;
    bool ICrossoverCardHost.SelectedDesignHasRoomCrossover => SelectedDesignHasRoomCrossover;
    double? ICrossoverCardHost.DerivedTwoWayOffsetCm => DerivedTwoWayOffsetCm;
    double? ICrossoverCardHost.DerivedThreeWayMidOffsetCm => DerivedThreeWayMidOffsetCm;
    double? ICrossoverCardHost.DerivedThreeWayTweeterOffsetCm => DerivedThreeWayTweeterOffsetCm;
    string ICrossoverCardHost.FormatOffsetCm(double? valueCm) => FormatOffsetCm(valueCm);
    string ICrossoverCardHost.OffsetDerivationNote(params double?[] derivedCm) => OffsetDerivationNote(derivedCm);
    void ICrossoverCardHost.AddEqBand(List<EqBand> bands) => AddEqBand(bands);
    void ICrossoverCardHost.RemoveEqBand(List<EqBand> bands, EqBand band) => RemoveEqBand(bands, band);
    void ICrossoverCardHost.ToggleShelfFilters() => ToggleShelfFilters();
    void ICrossoverCardHost.ToggleLinkwitzTransform() => ToggleLinkwitzTransform();
    MarkupString? ICrossoverCardHost.BuildTwoWayCrossoverSchematicMarkup() => BuildTwoWayCrossoverSchematicMarkup();
    MarkupString? ICrossoverCardHost.BuildThreeWayCrossoverSchematicMarkup() => BuildThreeWayCrossoverSchematicMarkup();
    MarkupString? ICrossoverCardHost.BuildNetworkSchematicMarkup() => BuildNetworkSchematicMarkup();
    /// <summary>
    /// Resolved from CurrentProject on each read, so the crossover card always sees the frequency
    /// for the currently selected design.
    /// </summary>
    double ICrossoverCardHost.DesignBaffleStepHz => ResolvedBscFrequencyHz(CurrentProject);
    string ICrossoverCardHost.SchematicDesignator(string role) => SchematicDesignator(role);

    // --- Room acoustics ---
    void IRoomCardHost.OnRoomGainEnabledChanged() => OnRoomGainEnabledChanged();
    /// <summary>
    /// The room card's change notifications forward one-to-one to the page's room handlers.
    /// </summary>
    void IRoomCardHost.OnRoomPlacementParameterChanged() => OnRoomPlacementParameterChanged();
    void IRoomCardHost.OnSlotCrossoverChanged() => OnSlotCrossoverChanged();
    void IRoomCardHost.OnRoomHeightChanged() => OnRoomHeightChanged();
    void IRoomCardHost.OnHeightFieldChanged() => OnHeightFieldChanged();
    void IRoomCardHost.OnSpeakerCountChanged() => OnSpeakerCountChanged();
    void IRoomCardHost.OnSpeakerPositionChanged() => OnSpeakerPositionChanged();
    void IRoomCardHost.OnListenerPositionChanged() => OnListenerPositionChanged();
    /// <summary>
    /// The one-based index, axis character and raw change event pass through untouched, so any
    /// parsing of the coordinate happens in the page handler.
    /// </summary>
    void IRoomCardHost.OnExtraSpeakerCoordChanged(int oneBasedIndex, char axis, Microsoft.AspNetCore.Components.ChangeEventArgs e) => OnExtraSpeakerCoordChanged(oneBasedIndex, axis, e);
    void IRoomCardHost.OnRoomFootprintSnapChanged() => OnRoomFootprintSnapChanged();
    void IRoomCardHost.ResetRoomFootprintToLShape() => ResetRoomFootprintToLShape();
    void IRoomCardHost.ResetRoomFootprintToRectangle() => ResetRoomFootprintToRectangle();
    void IRoomCardHost.ResetRoomFootprintView() => ResetRoomFootprintView();
    void IRoomCardHost.OnPolygonEdgeLengthChanged(int edgeIndex, Microsoft.AspNetCore.Components.ChangeEventArgs e) => OnPolygonEdgeLengthChanged(edgeIndex, e);
    Task IRoomCardHost.RunRoomSensitivityCalculator() => RunRoomSensitivityCalculator();
    (double? MidZCm, double? TweeterZCm) IRoomCardHost.DerivedWayHeightsCm(SpeakerProject design, RoomSetup? room) => DerivedWayHeightsCm(design, room, null);
    /// <summary>
    /// A read-only pass-through of the page's count of polygon edge-length fixups.
    /// </summary>
    int IRoomCardHost.PolygonEdgeLengthFixups => PolygonEdgeLengthFixups;
    void IRoomCardHost.OnRoomFootprintEdited() => OnRoomFootprintEdited();
    /// <summary>
    /// These three properties forward both get and set, so the room card can write snap mode and
    /// rectangle size back into page state.
    /// </summary>
    bool IRoomCardHost.RoomFootprintSnapToRightAngles { get => RoomFootprintSnapToRightAngles; set => RoomFootprintSnapToRightAngles = value; }
    double IRoomCardHost.RoomRectangleWidthCm { get => RoomRectangleWidthCm; set => RoomRectangleWidthCm = value; }
    double IRoomCardHost.RoomRectangleLengthCm { get => RoomRectangleLengthCm; set => RoomRectangleLengthCm = value; }

    // --- Results card ---
    bool IResultsCardHost.AnyComparedDesignUncalculated => AnyComparedDesignUncalculated;
    /// <summary>
    /// The results card reads these flags and range percentages straight from the page, so they
    /// follow the page's current state.
    /// </summary>
    bool IResultsCardHost.AnyFreeFieldPredictionActive => AnyFreeFieldPredictionActive;
    void IResultsCardHost.AutoAlignMeasurement(SpeakerBoxDesigner.Services.ImportedMeasurement measurement) => AutoAlignMeasurement(measurement);
    MarkupString IResultsCardHost.BuildIsobaricChartMarkup() => BuildIsobaricChartMarkup();
    MarkupString IResultsCardHost.BuildPolarChartMarkup() => BuildPolarChartMarkup();
    void IResultsCardHost.ClearMeasurements() => ClearMeasurements();
    IReadOnlyList<double> IResultsCardHost.DesignFreeFieldSplForChartDb(SpeakerBoxDesigner.Models.SpeakerProject design, SpeakerBoxDesigner.Models.SimulationResult result, bool absolute) => DesignFreeFieldSplForChartDb(design, result, absolute);
    double IResultsCardHost.FreqRangeMinPercent => FreqRangeMinPercent;
    double IResultsCardHost.FreqRangeWidthPercent => FreqRangeWidthPercent;
    int IResultsCardHost.FreqSliderResolution => FreqSliderResolution;
    bool IResultsCardHost.IsChartVisible(string key) => IsChartVisible(key);
    bool IResultsCardHost.IsSmoothingOptionResolvable(double fraction) => IsSmoothingOptionResolvable(fraction);
    double IResultsCardHost.MaxMeasurementOffsetDb => MaxMeasurementOffsetDb;
    bool IResultsCardHost.MeasurementOverlaysNeedAbsolute => MeasurementOverlaysNeedAbsolute;
    Task IResultsCardHost.OnCalculateClicked() => OnCalculateClicked();
    void IResultsCardHost.OnCompareInResultsChanged(SpeakerBoxDesigner.Models.SpeakerProject design, Microsoft.AspNetCore.Components.ChangeEventArgs e) => OnCompareInResultsChanged(design, e);
    /// <summary>
    /// Lets the results card use the same clamp, minimum-window and smoothing steps as the page's
    /// own range inputs.
    /// </summary>
    void IResultsCardHost.OnFreqRangeChanged() => OnFreqRangeChanged();
    Task IResultsCardHost.OnMeasurementFilesSelected(Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs e) => OnMeasurementFilesSelected(e);
    void IResultsCardHost.OnMeasurementOffsetChanged(SpeakerBoxDesigner.Services.ImportedMeasurement measurement, Microsoft.AspNetCore.Components.ChangeEventArgs e) => OnMeasurementOffsetChanged(measurement, e);
    void IResultsCardHost.OnMeasurementOverlayTargetChanged(bool roomChart, Microsoft.AspNetCore.Components.ChangeEventArgs e) => OnMeasurementOverlayTargetChanged(roomChart, e);
    void IResultsCardHost.OnMeasurementUseAsFreeFieldChanged(SpeakerBoxDesigner.Services.ImportedMeasurement measurement, Microsoft.AspNetCore.Components.ChangeEventArgs e) => OnMeasurementUseAsFreeFieldChanged(measurement, e);
    void IResultsCardHost.OnMeasurementValidAboveChanged(SpeakerBoxDesigner.Services.ImportedMeasurement measurement, Microsoft.AspNetCore.Components.ChangeEventArgs e) => OnMeasurementValidAboveChanged(measurement, e);
    void IResultsCardHost.OnMeasurementVisibilityChanged(SpeakerBoxDesigner.Services.ImportedMeasurement measurement, Microsoft.AspNetCore.Components.ChangeEventArgs e) => OnMeasurementVisibilityChanged(measurement, e);

    /// <summary>
    /// The driver card changes the crossover mode through the page, so the page handler runs for
    /// every switch.
    /// </summary>
    void IDriverCardHost.SetCrossoverMode(bool enableTwoWay, bool enableThreeWay) => SetCrossoverMode(enableTwoWay, enableThreeWay);
    Task IDriverCardHost.LoadPresetIntoSelectedRole(string name) => LoadPresetIntoSelectedRole(name);
    void IDriverCardHost.SavePreset() => SavePreset();
    void IDriverCardHost.DeletePreset() => DeletePreset();
    void IDriverCardHost.ToggleCalculator() => ToggleCalculator();
    void IDriverCardHost.PrefillCalculatorFromSelectedRole() => PrefillCalculatorFromSelectedRole();
    void IDriverCardHost.RunCalculator() => RunCalculator();
    void IDriverCardHost.ApplyCalculatorToSelectedRole() => ApplyCalculatorToSelectedRole();
    string IDriverCardHost.DescribeCalcVar(SpeakerBoxDesigner.Services.TsSolver.Var v) => DescribeCalcVar(v);

    // --- Enclosure ---
    void IEnclosureCardHost.OnEnclosureTypeChanged() => OnEnclosureTypeChanged();
    /// <summary>
    /// The enclosure card's change handlers, calculator actions and vented-box suggestions forward
    /// to the page.
    /// </summary>
    void IEnclosureCardHost.OnDriversPerBoxChanged() => OnDriversPerBoxChanged();
    /// <summary>
    /// The enclosure card calls this after a geometry edit. Whether a full recompute follows is
    /// decided by the frame-signature and mode checks above.
    /// </summary>
    void IEnclosureCardHost.RedrawIfBoxGeometryFeedsTheModel() => RedrawIfBoxGeometryFeedsTheModel();
    void IEnclosureCardHost.ToggleBoxCalculator() => ToggleBoxCalculator();
    void IEnclosureCardHost.RunBoxCalculator() => RunBoxCalculator();
    void IEnclosureCardHost.ApplyBoxCalculatorToEnclosure() => ApplyBoxCalculatorToEnclosure();
    void IEnclosureCardHost.ToggleVentedSuggestions() => ToggleVentedSuggestions();
    (double VbLiters, double FbHz, double F3Hz)? IEnclosureCardHost.VentKeele => VentKeele;
    (double VbLiters, double FbHz, double F3Hz)? IEnclosureCardHost.VentMargolis => VentMargolis;
    (double VbLiters, double FbHz)? IEnclosureCardHost.VentOhman => VentOhman;
    /// <summary>
    /// The chosen Vb and Fb from one of the suggestion tuples go to the page, which applies them to
    /// the enclosure.
    /// </summary>
    void IEnclosureCardHost.ApplyVentedSuggestion(double vbLiters, double fbHz) => ApplyVentedSuggestion(vbLiters, fbHz);
    double IEnclosureCardHost.MaxDesignBaffleStepChamferCm => MaxDesignBaffleStepChamferCm;
    void IEnclosureCardHost.OnBaffleStepChamferChanged() => OnBaffleStepChamferChanged();
    /// <summary>
    /// Forwards both get and set, so the enclosure card's edits to the displayed BSC target
    /// frequency land in page state.
    /// </summary>
    double IEnclosureCardHost.BscTargetFrequencyDisplayHz { get => BscTargetFrequencyDisplayHz; set => BscTargetFrequencyDisplayHz = value; }
    void IEnclosureCardHost.ResetBscTargetFrequency() => ResetBscTargetFrequency();
    (double TargetFrequencyHz, double ResistorOhms, double InductorMh, Func<double, double> CorrectionResponse)? IEnclosureCardHost.DesignBaffleStepCorrection(SpeakerProject design) => DesignBaffleStepCorrection(design);
    /// <summary>
    /// The target frequency and the raw baffle-step frequency are separate page computations, both
    /// taken per design.
    /// </summary>
    double IEnclosureCardHost.DesignBaffleStepTargetFrequencyHz(SpeakerProject design) => DesignBaffleStepTargetFrequencyHz(design);
    double IEnclosureCardHost.DesignRawBaffleStepFrequencyHz(SpeakerProject design) => DesignRawBaffleStepFrequencyHz(design);
}
