/*
 * Part of the Index page component that turns session state into and out of shared-link strings
 * and runs two calculators. The Thiele-Small calculator is prefilled from the driver role in
 * DriverSearchRole, solved by Solver over the Calc* fields, and written back to that role.
 * RunCalculator has to run before ApplyCalculatorToSelectedRole, which does nothing while
 * CalcResult is null. The sealed-box calculator and the vented suggestions work from the main
 * Driver and BoxVas. The rest handles menus, collapsible sections, design-step navigation,
 * translation and chart visibility, and mostly asks for chart renders by setting flags such as
 * _pendingChartsRender rather than drawing directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Photino.NET;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index
{
    // Shared links carry the session as gzip-compressed, URL-safe base64 without padding.
    private static string EncodeSharedSessionState(SharedSessionState state)
    {
        string json = SerializeSharedSessionState(state);
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        using var output = new MemoryStream();
        // leaveOpen is true so output can still be read after the gzip stream is disposed. The
        // inner using block closes the gzip stream before ToArray, so the compressed data is
        // complete when the bytes are read.
        using (var gzip = new GZipStream(output, CompressionLevel.SmallestSize, true))
        {
            gzip.Write(bytes, 0, bytes.Length);
        }
        // Swapping '+' and '/' for '-' and '_' and trimming '=' makes the text fit in a URL;
        // DecodeSharedSessionState reverses these three steps.
        return Convert.ToBase64String(output.ToArray()).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    private static SharedSessionState DecodeSharedSessionState(string encoded)
    {
        // Any failure, such as a null or malformed string, data that is not gzip, or a
        // deserialization error, ends in the catch and returns null, so callers must handle null.
        try
        {
            string base64 = encoded.Replace('-', '+').Replace('_', '/');
            // Restores the trimmed padding. A 22-character string gives (4 - 2) % 4 = 2, so "=="
            // is added; a 24-character string gives (4 - 0) % 4 = 0, so nothing is added.
            int padding = (4 - base64.Length % 4) % 4;
            base64 += new string('=', padding);
            using var input = new MemoryStream(Convert.FromBase64String(base64));
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            gzip.CopyTo(output);
            return DeserializeSharedSessionState(Encoding.UTF8.GetString(output.ToArray()));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The Vas the simulation uses: the main driver's, times the drivers per box (kept in 1–4 on every change).</summary>
    private double BoxVas => Driver.Vas * Enclosure.DriversPerBox;

    /// <summary>
    /// Each vented suggestion is null when the engine gives none for the main driver's Qts, the
    /// box's Vas and Fs.
    /// </summary>
    private (double, double, double)? VentKeele => AcousticsEngine.VentedSuggestionKeele(Driver.Qts, BoxVas, Driver.Fs);

    private (double, double, double)? VentMargolis => AcousticsEngine.VentedSuggestionSmallMargolis(Driver.Qts, BoxVas, Driver.Fs);

    /// <summary>
    /// Takes the same three inputs as the Keele and Margolis suggestions but returns a pair instead
    /// of a triple.
    /// </summary>
    private (double, double)? VentOhman => AcousticsEngine.VentedSuggestionOhman(Driver.Qts, BoxVas, Driver.Fs);

    private void ToggleCalculator()
    {
        ShowCalculator = !ShowCalculator;
    }

    /// <summary>
    /// Copies the selected role's parameters into the calculator inputs and maps every non-positive
    /// value to null so the solver treats it as unknown. CalcMms, CalcCms, CalcRms and CalcBl are
    /// not touched here.
    /// </summary>
    private void PrefillCalculatorFromSelectedRole()
    {
        switch (DriverSearchRole)
        {
            case "tweeter":
                CalcFs = Tweeter.Fs > 0 ? Tweeter.Fs : null;
                // For tweeter and midrange, Qts is computed from Qes and Qms instead of being read
                // from the role.
                CalcQts = DeriveQtsFromQesQms(Tweeter.Qes, Tweeter.Qms);
                CalcQes = Tweeter.Qes > 0 ? Tweeter.Qes : null;
                CalcQms = Tweeter.Qms > 0 ? Tweeter.Qms : null;
                CalcVas = Tweeter.Vas > 0 ? Tweeter.Vas : null;
                CalcRe = Tweeter.Re > 0 ? Tweeter.Re : null;
                CalcSd = Tweeter.Sd > 0 ? Tweeter.Sd : null;
                break;
            case "mid":
                CalcFs = Midrange.Fs > 0 ? Midrange.Fs : null;
                CalcQts = DeriveQtsFromQesQms(Midrange.Qes, Midrange.Qms);
                CalcQes = Midrange.Qes > 0 ? Midrange.Qes : null;
                CalcQms = Midrange.Qms > 0 ? Midrange.Qms : null;
                CalcVas = Midrange.Vas > 0 ? Midrange.Vas : null;
                CalcRe = Midrange.Re > 0 ? Midrange.Re : null;
                CalcSd = Midrange.Sd > 0 ? Midrange.Sd : null;
                break;
            default:
                CalcFs = Driver.Fs > 0 ? Driver.Fs : null;
                CalcQts = Driver.Qts > 0 ? Driver.Qts : null;
                CalcQes = Driver.Qes > 0 ? Driver.Qes : null;
                CalcQms = Driver.Qms > 0 ? Driver.Qms : null;
                CalcVas = Driver.Vas > 0 ? Driver.Vas : null;
                CalcRe = Driver.Re > 0 ? Driver.Re : null;
                CalcSd = Driver.Sd > 0 ? Driver.Sd : null;
                break;
        }
        // Clearing CalcResult blocks ApplyCalculatorToSelectedRole until RunCalculator runs again.
        CalcResult = null;
        CalcStatus = "";
    }

    /// <summary>
    /// Combines the two Q values in parallel. For example, Qes 0.4 and Qms 4 give 1.6 / 4.4 ≈
    /// 0.364. A null or non-positive input makes the lifted comparison false, so the result is
    /// null.
    /// </summary>
    private static double? DeriveQtsFromQesQms(double? qes, double? qms)
    {
        if (qes > 0 && qms > 0)
        {
            return qes.Value * qms.Value / (qes.Value + qms.Value);
        }
        return null;
    }

    private void RunCalculator()
    {
        // All eleven variables are passed, and null marks the ones the solver may derive.
        var inputs = new Dictionary<TsSolver.Var, double?>
        {
            [TsSolver.Var.Fs] = CalcFs,
            [TsSolver.Var.Qts] = CalcQts,
            [TsSolver.Var.Qes] = CalcQes,
            [TsSolver.Var.Qms] = CalcQms,
            [TsSolver.Var.Vas] = CalcVas,
            [TsSolver.Var.Re] = CalcRe,
            [TsSolver.Var.Sd] = CalcSd,
            [TsSolver.Var.Mms] = CalcMms,
            [TsSolver.Var.Cms] = CalcCms,
            [TsSolver.Var.Rms] = CalcRms,
            [TsSolver.Var.Bl] = CalcBl,
        };
        CalcResult = Solver.Solve(inputs);

        // Only variables present in the result's Values overwrite their Calc* field; any missing
        // key leaves the user's input as it was.
        if (CalcResult.Values.TryGetValue(TsSolver.Var.Fs, out var fs)) CalcFs = fs;
        if (CalcResult.Values.TryGetValue(TsSolver.Var.Qts, out var qts)) CalcQts = qts;
        if (CalcResult.Values.TryGetValue(TsSolver.Var.Qes, out var qes)) CalcQes = qes;
        if (CalcResult.Values.TryGetValue(TsSolver.Var.Qms, out var qms)) CalcQms = qms;
        if (CalcResult.Values.TryGetValue(TsSolver.Var.Vas, out var vas)) CalcVas = vas;
        if (CalcResult.Values.TryGetValue(TsSolver.Var.Re, out var re)) CalcRe = re;
        if (CalcResult.Values.TryGetValue(TsSolver.Var.Sd, out var sd)) CalcSd = sd;
        if (CalcResult.Values.TryGetValue(TsSolver.Var.Mms, out var mms)) CalcMms = mms;
        if (CalcResult.Values.TryGetValue(TsSolver.Var.Cms, out var cms)) CalcCms = cms;
        if (CalcResult.Values.TryGetValue(TsSolver.Var.Rms, out var rms)) CalcRms = rms;
        if (CalcResult.Values.TryGetValue(TsSolver.Var.Bl, out var bl)) CalcBl = bl;

        // Counts only the derived variables, not the ones that were given.
        CalcStatus = CalcResult.Derived.Count > 0
            ? T("calc_status_solved", CalcResult.Derived.Count)
            : T("calc_status_nothing");
    }

    /// <summary>
    /// Writes back only the calculator fields that have a value. The tweeter and midrange branches
    /// do not set Qts, and no branch writes Mms, Cms, Rms or Bl to the role.
    /// </summary>
    private void ApplyCalculatorToSelectedRole()
    {
        if (CalcResult == null)
        {
            return;
        }

        switch (DriverSearchRole)
        {
            case "tweeter":
                if (CalcFs.HasValue) Tweeter.Fs = CalcFs.Value;
                if (CalcQes.HasValue) Tweeter.Qes = CalcQes.Value;
                if (CalcQms.HasValue) Tweeter.Qms = CalcQms.Value;
                if (CalcVas.HasValue) Tweeter.Vas = CalcVas.Value;
                if (CalcRe.HasValue) Tweeter.Re = CalcRe.Value;
                if (CalcSd.HasValue) Tweeter.Sd = CalcSd.Value;
                OnParameterChanged();
                break;
            case "mid":
                if (CalcFs.HasValue) Midrange.Fs = CalcFs.Value;
                if (CalcQes.HasValue) Midrange.Qes = CalcQes.Value;
                if (CalcQms.HasValue) Midrange.Qms = CalcQms.Value;
                if (CalcVas.HasValue) Midrange.Vas = CalcVas.Value;
                if (CalcRe.HasValue) Midrange.Re = CalcRe.Value;
                if (CalcSd.HasValue) Midrange.Sd = CalcSd.Value;
                OnParameterChanged();
                break;
            default:
                if (CalcFs.HasValue) Driver.Fs = CalcFs.Value;
                if (CalcQts.HasValue) Driver.Qts = CalcQts.Value;
                if (CalcQes.HasValue) Driver.Qes = CalcQes.Value;
                if (CalcQms.HasValue) Driver.Qms = CalcQms.Value;
                if (CalcVas.HasValue) Driver.Vas = CalcVas.Value;
                if (CalcRe.HasValue) Driver.Re = CalcRe.Value;
                if (CalcSd.HasValue) Driver.Sd = CalcSd.Value;
                // RunBoxCalculator reads Driver.Qts, Fs and Vas, so it must run after they are
                // assigned to keep the sealed-box suggestion in step with the new parameters.
                RunBoxCalculator();
                OnParameterChanged();
                break;
        }

        StatusMessage = T("status_applied_calc");
        ShowCalculator = false;
    }

    private void ToggleBoxCalculator()
    {
        ShowBoxCalculator = !ShowBoxCalculator;
    }

    private void ToggleShelfFilters()
    {
        ShowShelfFilters = !ShowShelfFilters;
    }

    private void ToggleLinkwitzTransform()
    {
        ShowLinkwitzTransform = !ShowLinkwitzTransform;
    }

    /// <summary>
    /// Uses BoxVas, so the suggested volume grows with DriversPerBox. When the engine finds no
    /// volume for BoxCalcTargetQtc, both outputs are cleared and the status shows Qts formatted as
    /// "0.##" (0.7234 becomes "0.72").
    /// </summary>
    private void RunBoxCalculator()
    {
        var ideal = AcousticsEngine.IdealSealedBoxVolume(Driver.Qts, BoxVas, Driver.Fs, BoxCalcTargetQtc);
        if (!ideal.HasValue)
        {
            BoxCalcSuggestedVb = null;
            BoxCalcFc = null;
            BoxCalcStatus = T("boxcalc_status_unreachable", Driver.Qts.ToString("0.##"));
            return;
        }
        // Item1 is the suggested volume and Item2 the resulting Fc.
        BoxCalcSuggestedVb = ideal.Value.Item1;
        BoxCalcFc = ideal.Value.Item2;
        BoxCalcStatus = "";
    }

    /// <summary>
    /// Does nothing until RunBoxCalculator has produced a volume. The volume is rounded to one
    /// decimal, so 23.46 L is stored as 23.5.
    /// </summary>
    private void ApplyBoxCalculatorToEnclosure()
    {
        if (!BoxCalcSuggestedVb.HasValue)
        {
            return;
        }
        Enclosure.BoxVolumeLiters = Math.Round(BoxCalcSuggestedVb.Value, 1);
        StatusMessage = T("status_applied_boxcalc");
        ShowBoxCalculator = false;
        OnParameterChanged();
    }

    private void ToggleVentedSuggestions()
    {
        ShowVentedSuggestions = !ShowVentedSuggestions;
    }

    /// <summary>
    /// Both values are rounded to one decimal. Unlike the box calculator, this leaves its panel
    /// open.
    /// </summary>
    private void ApplyVentedSuggestion(double vbLiters, double fbHz)
    {
        Enclosure.BoxVolumeLiters = Math.Round(vbLiters, 1);
        Enclosure.TuningFrequencyHz = Math.Round(fbHz, 1);
        StatusMessage = T("status_applied_ventcalc");
        OnParameterChanged();
    }

    /// <summary>
    /// Keeps the response model's baffle width equal to the box geometry's external width.
    /// </summary>
    private static void SyncBaffleWidthFromBox(SpeakerProject design)
    {
        design.Enclosure.BaffleWidthCm = design.BoxGeometry.ExternalWidthCm;
    }

    /// <summary>
    /// Falls back to the bare enum name when there is no result or no value for v. Otherwise Fs
    /// 28.12345 reads "Fs = 28.123 Hz"; unitless variables such as the Q values get no trailing
    /// space.
    /// </summary>
    private string DescribeCalcVar(TsSolver.Var v)
    {
        if (CalcResult == null || !CalcResult.Values.TryGetValue(v, out var value))
        {
            return v.ToString();
        }
        string unit = v switch
        {
            TsSolver.Var.Fs => "Hz",
            TsSolver.Var.Vas => "L",
            TsSolver.Var.Re => "Ω",
            TsSolver.Var.Sd => "cm²",
            TsSolver.Var.Mms => "g",
            TsSolver.Var.Cms => "mm/N",
            TsSolver.Var.Rms => "kg/s",
            TsSolver.Var.Bl => "T·m",
            _ => "",
        };
        return $"{v} = {value:0.###}{(unit.Length > 0 ? " " + unit : "")}";
    }

    /// <summary>
    /// This flag and the other view flags below are read from and written to Workspace.Results, not
    /// stored on the page.
    /// </summary>
    private bool AutoUpdate
    {
        get => Workspace.Results.AutoUpdate;
        set => Workspace.Results.AutoUpdate = value;
    }

    private bool SimplifiedMode
    {
        get => Workspace.Results.SimplifiedMode;
        set => Workspace.Results.SimplifiedMode = value;
    }

    private bool ResultsCleanView
    {
        get => Workspace.Results.ResultsCleanView;
        set => Workspace.Results.ResultsCleanView = value;
    }

    /// <summary>
    /// Reads the flag before CloseAllMenus resets it. Opening one menu closes the others, so at
    /// most one of the three is open; toggling an open menu leaves all of them closed.
    /// </summary>
    private void ToggleSidebarMenu()
    {
        bool open = !ShowSidebarMenu;
        CloseAllMenus();
        ShowSidebarMenu = open;
    }

    private void ToggleDesignMenu()
    {
        bool open = !ShowDesignMenu;
        CloseAllMenus();
        ShowDesignMenu = open;
    }

    private void ToggleRoomMenu()
    {
        bool open = !ShowRoomMenu;
        CloseAllMenus();
        ShowRoomMenu = open;
    }

    private void CloseAllMenus()
    {
        ShowSidebarMenu = false;
        ShowDesignMenu = false;
        ShowRoomMenu = false;
    }

    /// <summary>
    /// Each menu action runs first and then closes every menu.
    /// </summary>
    private void AddProjectFromMenu()
    {
        AddProject();
        CloseAllMenus();
    }

    private void DuplicateProjectFromMenu()
    {
        DuplicateCurrentProject();
        CloseAllMenus();
    }

    private void RemoveProjectFromMenu()
    {
        RemoveCurrentProject();
        CloseAllMenus();
    }

    private void AddRoomFromMenu()
    {
        AddRoom();
        CloseAllMenus();
    }

    private void DuplicateRoomFromMenu()
    {
        DuplicateCurrentRoom();
        CloseAllMenus();
    }

    private void RemoveRoomFromMenu()
    {
        RemoveCurrentRoom();
        CloseAllMenus();
    }

    /// <summary>
    /// Room response counts as shown when any of the three room-gain options is on.
    /// </summary>
    private bool RoomResponseShownByDefault => RoomGain.Enabled || RoomGain.SimpleRoomGain || RoomGain.SimpleBoundaryGain;

    /// <summary>
    /// Remove returns false when the key is absent, so membership flips. The save runs without
    /// being awaited, and SaveMiniStatsPrefs catches its own errors.
    /// </summary>
    private void ToggleMiniStat(string key)
    {
        if (!MiniStatsVisible.Remove(key))
        {
            MiniStatsVisible.Add(key);
        }
        _ = SaveMiniStatsPrefs();
    }

    private async Task OnMiniGraphChanged()
    {
        await SaveMiniStatsPrefs();
        // Charts are redrawn only when a simulation result exists.
        if (Result != null)
        {
            await RenderCharts();
        }
    }

    /// <summary>
    /// Saves the visible stat keys and the selected mini graph as JSON through JS interop. Every
    /// exception is swallowed, so a failed save changes nothing on the page.
    /// </summary>
    private async Task SaveMiniStatsPrefs()
    {
        try
        {
            string json = JsonSerializer.Serialize(new MiniStatsPrefs
            {
                Visible = MiniStatsVisible.ToList(),
                Graph = MiniGraphSelection,
            });
            await JS.InvokeVoidAsync("miniStatsInterop.setPrefs", json);
        }
        catch
        {
        }
    }

    private bool SplChartShowAbsolute
    {
        get => Workspace.Results.SplChartShowAbsolute;
        set => Workspace.Results.SplChartShowAbsolute = value;
    }

    private void ToggleSplRoom()
    {
        Workspace.Results.SplChartShowRoom = !Workspace.Results.SplChartShowRoom;
        if (Result != null)
        {
            // The flag is set only when a result exists, so there is something to draw.
            _pendingChartsRender = true;
        }
    }

    private bool RoomAddsToSpeaker => CurrentRoom.CalculationMode() != RoomCalculationMode.None;

    private void ToggleSplDisplayMode()
    {
        SplChartShowAbsolute = !SplChartShowAbsolute;
        if (Result != null)
        {
            _pendingChartsRender = true;
        }
    }

    /// <summary>
    /// Passes the current language and format arguments to Translations.Get.
    /// </summary>
    private string T(string key, params object[] args) => Translations.Get(Lang, key, args);

    private void SetLanguage(string lang)
    {
        Lang = lang;
        Touch();
        if (Result != null)
        {
            _pendingChartsRender = true;
        }
    }

    private async Task SetTheme(string theme)
    {
        Theme = theme;
        Touch();
        // Only JSException is ignored; the theme stays set on the page, and any other exception
        // still propagates.
        try
        {
            await JS.InvokeVoidAsync("themeInterop.setTheme", theme);
        }
        catch (JSException)
        {
        }
    }

    private bool IsCollapsed(string key) => CollapsedSections.Contains(key);

    /// <summary>
    /// Remove returns false when the key is absent, so one call flips the section between collapsed
    /// and expanded.
    /// </summary>
    private void ToggleSection(string key)
    {
        if (!CollapsedSections.Remove(key))
        {
            CollapsedSections.Add(key);
        }
    }

    /// <summary>
    /// Scrolls to the element with id "section-" plus the key. There is no catch here, so an
    /// interop failure reaches the caller.
    /// </summary>
    private async Task GoToSection(string key)
    {
        ActiveSection = key;
        ResultsExpandedOnMobile = false;
        await JS.InvokeVoidAsync("scrollInterop.scrollToId", "section-" + key);
    }

    /// <summary>
    /// Step numbers start at 1: the first key in DesignStepKeys gives 1, and an unknown key gives
    /// null.
    /// </summary>
    private static int? DesignStepNumber(string sectionKey)
    {
        int index = Array.IndexOf(DesignStepKeys, sectionKey);
        return index >= 0 ? index + 1 : null;
    }

    /// <summary>
    /// direction is added to the index: -1 from the first step or +1 from the last returns null, as
    /// does a key not in DesignStepKeys.
    /// </summary>
    private static string AdjacentDesignStep(string sectionKey, int direction)
    {
        int index = Array.IndexOf(DesignStepKeys, sectionKey);
        if (index < 0)
        {
            return null;
        }
        int next = index + direction;
        if (next < 0 || next >= DesignStepKeys.Length)
        {
            return null;
        }
        return DesignStepKeys[next];
    }

    private string DesignStepLabel(string sectionKey) => T("nav_" + sectionKey);

    private async Task ShowResults()
    {
        ResultsExpandedOnMobile = true;
        // Asks for the room-sensitivity chart to be drawn, since the results panel is now
        // expanded.
        _pendingRoomSensChartRender = true;
        await JS.InvokeVoidAsync("scrollInterop.scrollToId", "section-results");
    }

    /// <summary>
    /// The room-response chart uses the user's explicit choice when there is one, otherwise
    /// RoomResponseShownByDefault; every other chart is visible unless its key is in HiddenCharts.
    /// </summary>
    private bool IsChartVisible(string key)
    {
        if (key != "roomresponse")
        {
            return !HiddenCharts.Contains(key);
        }
        return _roomResponseChosen ?? RoomResponseShownByDefault;
    }

    /// <summary>
    /// Any axis other than "W" or "H" falls back to the length label.
    /// </summary>
    private static string RoomAxisLabelKey(string axis) => axis switch
    {
        "L" => "roommode_axis_length",
        "W" => "roommode_axis_width",
        "H" => "roommode_axis_height",
        _ => "roommode_axis_length",
    };

    private void ToggleChartVisibility(string key)
    {
        // The new visibility is computed before anything changes. For room response it is stored
        // as an explicit choice, so from then on the room-gain default no longer decides.
        bool visible = !IsChartVisible(key);
        if (key == "roomresponse")
        {
            _roomResponseChosen = visible;
        }
        else if (!HiddenCharts.Remove(key))
        {
            HiddenCharts.Add(key);
        }

        if (visible && Result != null)
        {
            _pendingChartsRender = true;
            // When room response becomes visible and no results have been computed yet, their
            // calculation is requested as well as the render.
            if (key == "roomresponse" && RoomResponseResults.Count == 0)
            {
                _pendingRoomResponse = true;
            }
        }
    }
}
