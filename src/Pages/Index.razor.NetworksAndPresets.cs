/*
 * Seeds editable passive crossover networks from the engine's computed designs, and loads, saves
 * and deletes driver presets for whichever role DriverSearchRole names ("tweeter", "mid", or
 * anything else for the woofer). It also exposes the injected services and shortcut properties
 * into the workspace's current project and room. A loaded preset is copied into the current
 * project's Driver, Tweeter or Midrange. Touch then logs activity, and OnParameterChanged or
 * RunCalculateAsync recomputes the results. Every shortcut reads through Workspace on each access,
 * so changing CurrentProjectIndex or CurrentRoomIndex changes what all of them refer to.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : ComponentBase, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
{
    /// <summary>
    /// Fills the woofer and tweeter networks from the engine's passive design so the user starts
    /// from a working ladder. The design is asked for on a clone with Mode forced to PassiveLc, so
    /// the live config's mode is never changed here.
    /// </summary>
    private void SeedTwoWayNetworks()
    {
        TwoWayCrossoverConfig xo = TwoWayCrossover;
        // Seeding is all-or-nothing: if either network already has any element, neither is
        // touched, so user edits are never replaced.
        if (xo.WooferNetwork.Elements.Count > 0 || xo.TweeterNetwork.Elements.Count > 0) return;
        TwoWayCrossoverConfig passive = xo.Clone();
        passive.Mode = CrossoverMode.PassiveLc;
        (double? wooferSeries, double? wooferShunt, double? tweeterSeries, double? tweeterShunt, (double, double)? wooferPad, (double, double)? tweeterPad)? designed =
            AcousticsEngine.EffectivePassiveComponents(passive, Tweeter.ImpedanceOhms);
        // When the engine returns no design, both networks stay empty, so a later call will try to
        // seed them again.
        if (designed is not { } parts) return;
        var (wooferSeries, wooferShunt, tweeterSeries, tweeterShunt, wooferPad, tweeterPad) = parts;
        // The woofer gets a low-pass ladder (series inductor, shunt capacitor), and the tweeter
        // gets the mirrored high-pass (series capacitor, shunt inductor); each carries its own
        // pad.
        xo.WooferNetwork = AcousticsEngine.LadderAsNetwork(wooferSeries, PartKind.Inductor, wooferShunt, PartKind.Capacitor, wooferPad);
        xo.TweeterNetwork = AcousticsEngine.LadderAsNetwork(tweeterSeries, PartKind.Capacitor, tweeterShunt, PartKind.Inductor, tweeterPad);
    }

    private void SeedThreeWayNetworks()
    {
        ThreeWayCrossoverConfig xo = ThreeWayCrossover;
        if (xo.WooferNetwork.Elements.Count > 0 || xo.MidNetwork.Elements.Count > 0 || xo.TweeterNetwork.Elements.Count > 0) return;
        ThreeWayCrossoverConfig passive = xo.Clone();
        passive.Mode = CrossoverMode.PassiveLc;
        (double? wooferSeries, double? wooferShunt, double? midSeries, double? midShunt, double? l2Series, double? l2Shunt, double? tweeterSeries, double? tweeterShunt,
            (double, double)? wooferPad, (double, double)? midPad, (double, double)? tweeterPad)? designed =
            AcousticsEngine.EffectivePassiveThreeWayComponents(passive, Midrange.ImpedanceOhms, Tweeter.ImpedanceOhms);
        // With no design, all three networks stay empty, the same as in the two-way case.
        if (designed is not { } parts) return;
        var (wooferSeries, wooferShunt, midSeries, midShunt, l2Series, l2Shunt, tweeterSeries, tweeterShunt, wooferPad, midPad, tweeterPad) = parts;
        xo.WooferNetwork = AcousticsEngine.LadderAsNetwork(wooferSeries, PartKind.Inductor, wooferShunt, PartKind.Capacitor, wooferPad);
        // The midrange band-pass is built as two concatenated ladders: a
        // capacitor-series/inductor-shunt section without a pad, then an
        // inductor-series/capacitor-shunt section from the l2 values. Only the second section is
        // given midPad.
        PassiveNetwork mid = AcousticsEngine.LadderAsNetwork(midSeries, PartKind.Capacitor, midShunt, PartKind.Inductor, null);
        mid.Elements.AddRange(AcousticsEngine.LadderAsNetwork(l2Series, PartKind.Inductor, l2Shunt, PartKind.Capacitor, midPad).Elements);
        xo.MidNetwork = mid;
        xo.TweeterNetwork = AcousticsEngine.LadderAsNetwork(tweeterSeries, PartKind.Capacitor, tweeterShunt, PartKind.Inductor, tweeterPad);
    }

    /// <summary>
    /// Decides one part's value and included flag. With overwrite, a design value replaces the
    /// current one, rounded; with no design, the value is kept but marked excluded. Without
    /// overwrite, only an empty slot is filled. Example: value null, designed 1.23456, decimals 2
    /// gives (1.23, true); value 2.2 gives (2.2, include) unchanged.
    /// </summary>
    private static (double? Value, bool Included) SeededPart(double? value, bool include, double? designed, int decimals, bool overwrite)
    {
        if (overwrite) return designed is { } d ? (Math.Round(d, decimals), true) : (value, false);
        if (value is null && designed is { } d2) return (Math.Round(d2, decimals), true);
        return (value, include);
    }

    /// <summary>
    /// Works like SeededPart for an L-pad pair, always rounded to 2 decimals. Only a null series
    /// value counts as empty, so series null, shunt 4.0 with design (3.456, 7.891) yields (3.46,
    /// 7.89, true) and replaces the shunt.
    /// </summary>
    private static (double? Series, double? Shunt, bool Included) SeededPad(double? series, double? shunt, bool include, (double Series, double Shunt)? designed, bool overwrite)
    {
        if (overwrite) return designed is { } d ? (Math.Round(d.Series, 2), Math.Round(d.Shunt, 2), true) : (series, shunt, false);
        if (series is null && designed is { } d2) return (Math.Round(d2.Series, 2), Math.Round(d2.Shunt, 2), true);
        return (series, shunt, include);
    }

    /// <summary>
    /// Copies one preset's driver data field by field into the existing Tweeter config, so settings
    /// not listed here stay as they were. A blank name returns silently; an unknown name only sets
    /// a status.
    /// </summary>
    private void LoadTweeterPreset(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        DesignPreset? loaded = Presets.Load(name);
        if (loaded is null) { StatusMessage = T("status_preset_not_found"); return; }
        Driver d = loaded.Driver;

        // Wipe any prior measured curve / impedance first: those flow into every
        // downstream model (SPL, cone excursion, power compression, THD) and look
        // like leftover preset state bleeding across unrelated selections.
        Tweeter.MeasuredResponse = null;
        Tweeter.MeasuredImpedance = null;

        Tweeter.Name = d.Name;
        // Fs is copied as is. The Thiele/Small fields below become null when not positive, so an
        // unpublished value shows as missing instead of 0. PowerHandlingWatts is the exception: it
        // keeps its previous value when Pe is not positive.
        Tweeter.Fs = d.Fs;
        // Round the nominal impedance for cleaner downstream numbers / displays
        Tweeter.ImpedanceOhms = d.RoundedNominalImpedanceOhms();
        // Strip decimal noise such as 155.99120451939094 W from the power rating.
        if (d.Pe > 0) Tweeter.PowerHandlingWatts = Math.Round(d.Pe, 0);
        // Rounding differs per field, for example Re 6.4321 becomes 6.43 while Le keeps three
        // decimals.
        Tweeter.Re = d.Re > 0 ? Math.Round(d.Re, 2) : null;
        Tweeter.Le = d.Le > 0 ? Math.Round(d.Le, 3) : null;
        Tweeter.Qes = d.Qes > 0 ? Math.Round(d.Qes, 3) : null;
        Tweeter.Qms = d.Qms > 0 ? Math.Round(d.Qms, 3) : null;
        Tweeter.Sd = d.Sd > 0 ? Math.Round(d.Sd, 2) : null;
        Tweeter.Vas = d.Vas > 0 ? Math.Round(d.Vas, 3) : null;
        Tweeter.Bl = d.Bl is > 0 ? Math.Round(d.Bl.Value, 3) : null;
        Tweeter.Cms = d.Cms is > 0 ? Math.Round(d.Cms.Value, 4) : null;       // null shows the "not published" hint rather than a bogus 0.0000
        Tweeter.Mms = d.Mms is > 0 ? Math.Round(d.Mms.Value, 3) : null;
        // An Xmax flagged as assumed is dropped even when positive, so only published excursion
        // limits reach the models.
        Tweeter.Xmax = d.Xmax is > 0 && !d.XmaxAssumed ? Math.Round(d.Xmax, 2) : null;        // unknown Xmax must not leak from the previous driver
        Tweeter.SizeIn = loaded.SizeIn;
        Tweeter.CutoutDiameterCm = d.CutoutDiameterCm is > 0 ? d.CutoutDiameterCm : null;
        Tweeter.MountingDepthCm = d.MountingDepthCm is > 0 ? d.MountingDepthCm : null;
        Tweeter.FlangeDiameterCm = d.FlangeDiameterCm is > 0 ? d.FlangeDiameterCm : null;
        SelectedTweeterPresetName = name;
        // The save-form metadata is overwritten from the loaded preset, so a following SavePreset
        // reuses its manufacturer, type and size.
        NewPresetManufacturer = loaded.Manufacturer ?? "";
        NewPresetDriverType = loaded.DriverType ?? "";
        NewPresetSizeIn = loaded.SizeIn;

        // Only auto-estimate sensitivity if preset lacks it.
        if (d.SensitivityDb is double presetSpl)
        {
            Tweeter.SensitivityDb = Math.Round(presetSpl, 1);
            StatusMessage = "";
        }
        else if (AcousticsEngine.EstimateSensitivityDb(d.Fs, d.Vas, d.Qes, d.Re, 2.83) is double estimated)
        {
            // Estimated from Fs, Vas, Qes and Re at a 2.83 V drive, the usual reference of 1 W
            // into 8 ohms, then rounded to 0.1 dB.
            Tweeter.SensitivityDb = Math.Round(estimated, 1);
            StatusMessage = "";
        }
        else
        {
            // Neither a preset value nor an estimate is available, so the previous SensitivityDb
            // stays and the status message names the driver.
            StatusMessage = T("status_applied_tweeter_preset_no_sensitivity", Tweeter.Name);
        }
        Workspace.DriverCard.FlashLoaded("tweeter");
        // Touch only logs activity; OnParameterChanged is what makes the new tweeter values reach
        // the results.
        Touch();
        OnParameterChanged();
    }

    /// <summary>
    /// Mirrors LoadTweeterPreset for the Midrange config, with the "mid" flash key and its own
    /// missing-sensitivity message.
    /// </summary>
    private void LoadMidrangePreset(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        DesignPreset? loaded = Presets.Load(name);
        if (loaded is null) { StatusMessage = T("status_preset_not_found"); return; }
        Driver d = loaded.Driver;

        Midrange.MeasuredResponse = null;
        Midrange.MeasuredImpedance = null;
        Midrange.Name = d.Name;
        Midrange.Fs = d.Fs;
        Midrange.ImpedanceOhms = d.RoundedNominalImpedanceOhms();
        if (d.Pe > 0) Midrange.PowerHandlingWatts = Math.Round(d.Pe, 0);
        Midrange.Re = d.Re > 0 ? Math.Round(d.Re, 2) : null;
        Midrange.Le = d.Le > 0 ? Math.Round(d.Le, 3) : null;
        Midrange.Qes = d.Qes > 0 ? Math.Round(d.Qes, 3) : null;
        Midrange.Qms = d.Qms > 0 ? Math.Round(d.Qms, 3) : null;
        Midrange.Sd = d.Sd > 0 ? Math.Round(d.Sd, 2) : null;
        Midrange.Vas = d.Vas > 0 ? Math.Round(d.Vas, 3) : null;
        Midrange.Bl = d.Bl is > 0 ? Math.Round(d.Bl.Value, 3) : null;
        Midrange.Cms = d.Cms is > 0 ? Math.Round(d.Cms.Value, 4) : null;
        Midrange.Mms = d.Mms is > 0 ? Math.Round(d.Mms.Value, 3) : null;
        Midrange.Xmax = d.Xmax is > 0 && !d.XmaxAssumed ? Math.Round(d.Xmax, 2) : null;
        Midrange.SizeIn = loaded.SizeIn;
        Midrange.CutoutDiameterCm = d.CutoutDiameterCm is > 0 ? d.CutoutDiameterCm : null;
        Midrange.MountingDepthCm = d.MountingDepthCm is > 0 ? d.MountingDepthCm : null;
        Midrange.FlangeDiameterCm = d.FlangeDiameterCm is > 0 ? d.FlangeDiameterCm : null;
        SelectedMidrangePresetName = name;
        NewPresetManufacturer = loaded.Manufacturer ?? "";
        NewPresetDriverType = loaded.DriverType ?? "";
        NewPresetSizeIn = loaded.SizeIn;

        if (d.SensitivityDb is double presetSpl)
        {
            Midrange.SensitivityDb = Math.Round(presetSpl, 1);
            StatusMessage = "";
        }
        else if (AcousticsEngine.EstimateSensitivityDb(d.Fs, d.Vas, d.Qes, d.Re, 2.83) is double estimated)
        {
            Midrange.SensitivityDb = Math.Round(estimated, 1);
            StatusMessage = "";
        }
        else
        {
            StatusMessage = T("status_applied_midrange_preset_no_sensitivity", Midrange.Name);
        }
        Workspace.DriverCard.FlashLoaded("mid");
        Touch();
        OnParameterChanged();
    }

    private string? SelectedPresetName
    {
        // Each preset selection lives on the current project, so switching projects also switches
        // the selections shown.
        get => CurrentProject.SelectedPresetName;
        set => CurrentProject.SelectedPresetName = value;
    }

    private string? SelectedTweeterPresetName
    {
        get => CurrentProject.SelectedTweeterPresetName;
        set => CurrentProject.SelectedTweeterPresetName = value;
    }

    private string? SelectedMidrangePresetName
    {
        get => CurrentProject.SelectedMidrangePresetName;
        set => CurrentProject.SelectedMidrangePresetName = value;
    }
    /// <summary>
    /// Stores a snapshot of the whole design, with clones of the current project and room configs
    /// plus the form metadata. Blank manufacturer or type are stored as null, and only the
    /// manufacturer is trimmed.
    /// </summary>
    private void SavePreset()
    {
        if (string.IsNullOrWhiteSpace(NewPresetName))
        {
            StatusMessage = T("status_enter_name_to_save");
            return;
        }
        DesignPreset preset = new()
        {
            Name = NewPresetName,
            Driver = Driver.Clone(),
            Enclosure = Enclosure.Clone(),
            RoomGain = RoomGain.Clone(),
            AdvancedPlacement = EffectivePlacement,
            Crossover = Crossover.Clone(),
            Tweeter = Tweeter.Clone(),
            TwoWayCrossover = TwoWayCrossover.Clone(),
            Midrange = Midrange.Clone(),
            ThreeWayCrossover = ThreeWayCrossover.Clone(),
            Manufacturer = string.IsNullOrWhiteSpace(NewPresetManufacturer) ? null : NewPresetManufacturer.Trim(),
            DriverType = string.IsNullOrWhiteSpace(NewPresetDriverType) ? null : NewPresetDriverType,
            SizeIn = NewPresetSizeIn
        };
        Presets.Save(preset);
        // The summaries are re-read after saving so the dropdowns list the new name.
        PresetSummaries = Presets.ListPresetSummaries();
        // Save is role-aware: each driver tab picks from its own dropdown, so a
        // woofer preset must not turn up in the tweeter/mid selection.
        switch (DriverSearchRole)
        {
            case "tweeter": SelectedTweeterPresetName = NewPresetName; break;
            case "mid": SelectedMidrangePresetName = NewPresetName; break;
            default: SelectedPresetName = NewPresetName; break;
        }
        StatusMessage = T("status_saved_preset", NewPresetName);
        Touch();
    }

    /// <summary>
    /// Makes the name the woofer selection first, because LoadPreset reads only SelectedPresetName.
    /// </summary>
    private async Task LoadPresetByName(string name) { SelectedPresetName = name; await LoadPreset(); }

    /// <summary>
    /// Only the woofer path is asynchronous and runs a full calculation; the tweeter and mid
    /// loaders return after OnParameterChanged.
    /// </summary>
    private async Task LoadPresetIntoSelectedRole(string name)
    {
        switch (DriverSearchRole)
        {
            case "tweeter":
                LoadTweeterPreset(name);
                break;
            case "mid":
                LoadMidrangePreset(name);
                break;
            default:
                await LoadPresetByName(name);
                break;
        }
    }

    /// <summary>
    /// Loads a preset as the woofer. Unlike the tweeter and mid loaders, it replaces the Driver
    /// object wholesale with the preset's driver and then recalculates.
    /// </summary>
    private async Task LoadPreset()
    {
        if (string.IsNullOrWhiteSpace(SelectedPresetName)) { StatusMessage = T("status_select_preset_first"); return; }
        DesignPreset? loaded = Presets.Load(SelectedPresetName);
        if (loaded is null) { StatusMessage = T("status_preset_not_found"); return; }
        Driver = loaded.Driver;
        // The preset-level size is applied to the loaded driver.
        Driver.SizeIn = loaded.SizeIn;
        // Update metadata fields from the preset
        NewPresetManufacturer = loaded.Manufacturer ?? "";
        NewPresetDriverType = loaded.DriverType ?? "";
        NewPresetSizeIn = loaded.SizeIn;
        Touch();
        // Reset per-calculator state so numbers from the previous driver don't
        // bleed into this run. Without this the result block stays from the
        // earlier search and looks like stale data even though the values were
        // replaced.
        ResetCalculatorsForNewDriver();
        StatusMessage = "";
        await RunCalculateAsync(false, 0);
        Workspace.DriverCard.FlashLoaded("woofer");
    }

    private void ResetCalculatorsForNewDriver()
    {
        // Clears all eleven solver inputs in one chained assignment, plus the solver result and
        // status.
        CalcFs = CalcQts = CalcQes = CalcQms = CalcVas = CalcRe = CalcSd = CalcMms = CalcCms = CalcRms = CalcBl = null;
        CalcResult = null;
        CalcStatus = "";
        BoxCalcSuggestedVb = null;
        BoxCalcFc = null;
        BoxCalcStatus = "";
    }

    /// <summary>
    /// Picks the name from the active role's own selection so the file deleted is the one that role
    /// shows.
    /// </summary>
    private void DeletePreset()
    {
        // Role-aware, matching LoadPresetIntoSelectedRole — and the tweeter/mid
        // preview badges show the role's own selection: deleting via the woofer
        // selection while a tweeter/mid preset was previewed would delete the
        // wrong file and leave the shown selection pointing at it.
        string? name = DriverSearchRole switch
        {
            "tweeter" => SelectedTweeterPresetName,
            "mid" => SelectedMidrangePresetName,
            _ => SelectedPresetName
        };
        // With no selection for the active role, nothing is deleted and only a status is set.
        if (string.IsNullOrWhiteSpace(name)) { StatusMessage = T("status_select_preset_first"); return; }
        Presets.Delete(name);
        PresetSummaries = Presets.ListPresetSummaries();
        StatusMessage = T("status_deleted_preset", name);
        // The selection is cleared to an empty string rather than null. IsNullOrWhiteSpace treats
        // both alike, so a later load or delete asks for a selection first.
        switch (DriverSearchRole)
        {
            case "tweeter": SelectedTweeterPresetName = ""; break;
            case "mid": SelectedMidrangePresetName = ""; break;
            default: SelectedPresetName = ""; break;
        }
    }

    // --- DI ---
    [Inject] private AcousticsEngine Engine { get; set; } = default!;
    /// <summary>
    /// The default! initialisers only silence nullable warnings; the real instances are set by the
    /// component's dependency injection before use.
    /// </summary>
    [Inject] private PresetService Presets { get; set; } = default!;
    [Inject] private SharedLinkService SharedLinks { get; set; } = default!;
    [Inject] private TsSolver Solver { get; set; } = default!;
    [Inject] private DesignWorkspace Workspace { get; set; } = default!;
    [Inject] private UsageStatsService UsageStats { get; set; } = default!;
    [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private DesktopMode Desktop { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>Records session activity for the usage statistics.</summary>
    private void Touch() => UsageStats.LogActivity(SessionId, ClientIp);

    /// <summary>
    /// These shortcuts hold no state of their own. Setters replace the object on the current
    /// project, so any reference taken earlier keeps pointing at the old object.
    /// </summary>
    private List<SpeakerProject> Projects => Workspace.Projects;
    private int CurrentProjectIndex { get => Workspace.CurrentProjectIndex; set => Workspace.CurrentProjectIndex = value; }
    private SpeakerProject CurrentProject => Workspace.CurrentProject;
    private Driver Driver { get => CurrentProject.Driver; set => CurrentProject.Driver = value; }
    private EnclosureConfig Enclosure { get => CurrentProject.Enclosure; set => CurrentProject.Enclosure = value; }
    private CrossoverConfig Crossover { get => CurrentProject.Crossover; set => CurrentProject.Crossover = value; }
    private DriverToneShapingConfig DriverToneShaping { get => CurrentProject.DriverToneShaping; set => CurrentProject.DriverToneShaping = value; }
    private TweeterConfig Tweeter { get => CurrentProject.Tweeter; set => CurrentProject.Tweeter = value; }
    private TwoWayCrossoverConfig TwoWayCrossover { get => CurrentProject.TwoWayCrossover; set => CurrentProject.TwoWayCrossover = value; }
    private MidrangeConfig Midrange { get => CurrentProject.Midrange; set => CurrentProject.Midrange = value; }
    private ThreeWayCrossoverConfig ThreeWayCrossover { get => CurrentProject.ThreeWayCrossover; set => CurrentProject.ThreeWayCrossover = value; }

    /// <summary>
    /// Room shortcuts follow CurrentRoomIndex the same way. RoomGain and the placement properties
    /// are read-only views into the current room.
    /// </summary>
    private List<RoomSetup> Rooms { get => Workspace.Rooms; set => Workspace.Rooms = value; }
    private int CurrentRoomIndex { get => Workspace.CurrentRoomIndex; set => Workspace.CurrentRoomIndex = value; }
    private RoomSetup CurrentRoom => Workspace.CurrentRoom;
    private RoomGainConfig RoomGain => CurrentRoom.RoomGain;
    private RoomAdvancedPlacementConfig AdvancedPlacement => CurrentRoom.Placement;

    /// <summary>
    /// Placement and AdvancedPlacement both return the same CurrentRoom.Placement object.
    /// </summary>
    private RoomAdvancedPlacementConfig Placement => CurrentRoom.Placement;
    private ListeningPositionVariationConfig Variation => CurrentRoom.Variation;
    private BoxGeometryConfig BoxGeometry => CurrentProject.BoxGeometry;
    private BaffleStepConfig BaffleStep => CurrentProject.BaffleStep;
}
