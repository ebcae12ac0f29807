/*
 * Code-behind for a room simulation card. Its handlers parse text entries with the invariant
 * culture and write them into the room setup (placement, polygon footprint, gain settings) or the
 * current project. Each then calls the matching host callback so the host can recalculate. A
 * measured directivity pattern can be imported from a set of per-angle response files, and every
 * rejected file adds a message to one status line. Whether the advanced options are unfolded lives
 * in Workspace.RoomCard and is read from browser storage once, after a render, through JS interop.
 */
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Models;
using MeasuredDirectivityImport = SpeakerBoxDesigner.Services.MeasuredDirectivityImport;
using MeasurementImport = SpeakerBoxDesigner.Services.MeasurementImport;

namespace SpeakerBoxDesigner.Shared;

// Room simulation card: loudspeakers in a (polygonal) room, direct and reflected sound.
public partial class RoomCard : CardBase<IRoomCardHost>
{
    /// <summary>
    /// Per-file size limit, used both to skip larger files before reading and as the cap passed to
    /// OpenReadStream.
    /// </summary>
    private const long MaxDirectivityFileBytes = 16 * 1024 * 1024;
    /// <summary>
    /// GetMultipleFiles throws when more files than this are selected; the catch below turns that
    /// into a status message.
    /// </summary>
    private const int MaxDirectivityFiles = 200;

    private bool _showGeometry;
    /// <summary>
    /// Counts rejected corner edits; OnCornerChanged only ever increments it.
    /// </summary>
    private int _cornerFixups;
    /// <summary>
    /// True while the most recent corner edit was rejected; a successful edit clears it.
    /// </summary>
    private bool _cornerEditRefused;
    /// <summary>
    /// The RoomGainConfig instance for which the user chose Simple mode, compared by reference in
    /// Mode.
    /// </summary>
    private RoomGainConfig? _simpleChosenFor;

    private MeasuredDirectivity? CurrentDirectivity => Workspace.CurrentProject.MeasuredDirectivity;

    /// <summary>
    /// Uses the first and last entries of FrequencyHz, so the pattern must hold at least one
    /// frequency.
    /// </summary>
    private string DirectivitySummary(MeasuredDirectivity pattern) =>
        T("directivity_loaded", pattern.Source, pattern.HorizontalAnglesMeasured, pattern.VerticalAnglesMeasured,
            FormatHz(pattern.FrequencyHz[0]), FormatHz(pattern.FrequencyHz[^1]));

    /// <summary>
    /// Examples: 950 gives "950 Hz", 2500 gives "2.5 kHz", 1000 gives "1 kHz", and 12300 gives "12
    /// kHz" because decimals are dropped from 10 kHz up.
    /// </summary>
    private static string FormatHz(double hz) => hz >= 1000.0
        ? (hz / 1000.0).ToString(hz >= 10000.0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " kHz"
        : hz.ToString("0", CultureInfo.InvariantCulture) + " Hz";

    /// <summary>Imports a measured pattern: one response file per angle, the angle taken from the file name.</summary>
    private async Task OnDirectivityFilesSelected(InputFileChangeEventArgs e)
    {
        IReadOnlyList<IBrowserFile> files;
        try
        {
            // Throws when the selection exceeds MaxDirectivityFiles, in which case nothing is
            // imported.
            files = e.GetMultipleFiles(MaxDirectivityFiles);
        }
        catch (Exception)
        {
            _directivityStatus = T("directivity_too_many", MaxDirectivityFiles);
            return;
        }

        var curves = new List<MeasuredDirectivityImport.AngleCurve>();
        var problems = new List<string>();
        foreach (IBrowserFile file in files)
        {
            // The angle comes only from the file name; a file without one is skipped and noted,
            // and its contents are never read.
            if (MeasuredDirectivityImport.AngleFromFileName(file.Name) is not { } angle)
            {
                problems.Add(T("directivity_no_angle", file.Name));
                continue;
            }
            // Checked before opening so an oversized file is skipped without reading any bytes.
            if (file.Size > MaxDirectivityFileBytes)
            {
                problems.Add(T("measure_import_too_big", file.Name));
                continue;
            }
            try
            {
                using Stream stream = file.OpenReadStream(MaxDirectivityFileBytes);
                // Initial capacity is the file size, capped at the same limit.
                using var buffer = new MemoryStream((int)Math.Min(file.Size, MaxDirectivityFileBytes));
                await stream.CopyToAsync(buffer);
                byte[] bytes = buffer.ToArray();
                // The binary check runs first; any other content is decoded as UTF-8 text.
                MeasurementImport.Result parsed = MeasurementImport.LooksLikeRewBinary(bytes)
                    ? MeasurementImport.ParseRewBinary(bytes)
                    : MeasurementImport.Parse(Encoding.UTF8.GetString(bytes));
                // A curve with fewer than two points is rejected as a problem and not passed to
                // Build.
                if (parsed.FrequencyHz.Count < 2)
                {
                    problems.Add(T("measure_import_no_points", file.Name));
                    continue;
                }
                curves.Add(new MeasuredDirectivityImport.AngleCurve(angle.Item1, angle.Item2, parsed.FrequencyHz, parsed.LevelDb));
            }
            catch (Exception)
            {
                // Any read or parse failure affects only this file; the loop continues with the
                // rest.
                problems.Add(T("measure_import_unreadable", file.Name));
            }
        }

        MeasuredDirectivity? pattern;
        string error;
        // With no usable curve, Build is not called and the same "directivity_" key lookup below
        // reports too few angles.
        if (curves.Count > 0)
        {
            (pattern, error) = MeasuredDirectivityImport.Build(curves, SourceName(files));
        }
        else
        {
            pattern = null;
            error = "too_few_angles";
        }
        if (pattern == null)
        {
            // The reason for the failure goes first, followed by the per-file problems.
            problems.Insert(0, T("directivity_" + error));
            _directivityStatus = string.Join(" ", problems);
            return;
        }
        // On success the pattern replaces any earlier one, and the per-file problems still appear
        // as the status.
        Workspace.CurrentProject.MeasuredDirectivity = pattern;
        _directivityStatus = string.Join(" ", problems);
        Host.OnParameterChanged();
    }

    /// <summary>Common start of the file names, without trailing separators and a plane suffix.</summary>
    private static string SourceName(IReadOnlyList<IBrowserFile> files)
    {
        // Example: "Woofer hor 0.txt" and "Woofer hor 30.txt" share "Woofer hor ", trimmed to
        // "Woofer hor", and the " hor" suffix then leaves "Woofer".
        List<string> names = files.Select(f => Path.GetFileNameWithoutExtension(f.Name)).ToList();
        // No files gives an empty name.
        if (names.Count == 0) return "";
        string prefix = names[0];
        foreach (string name in names.Skip(1))
        {
            int common = 0;
            while (common < prefix.Length && common < name.Length && prefix[common] == name[common]) common++;
            // The prefix can only shrink, so after the loop it is common to every name.
            prefix = prefix.Substring(0, common);
        }
        prefix = prefix.TrimEnd(' ', '_', '-', ',', '.', '+');
        // Planes are tried in this order and each can strip at most once, so "x_horizontal" is
        // removed by the "horizontal" entry, not by "hor".
        foreach (string plane in new[] { "hor", "ver", "horizontal", "vertical" })
        {
            if (prefix.EndsWith(" " + plane, StringComparison.OrdinalIgnoreCase)
                || prefix.EndsWith("_" + plane, StringComparison.OrdinalIgnoreCase))
            {
                prefix = prefix.Substring(0, prefix.Length - (plane.Length + 1)).TrimEnd(' ', '_', '-', ',');
            }
        }
        // If nothing is shared, the first file's name is used instead of an empty source.
        return prefix.Length > 0 ? prefix : names[0];
    }

    private void RemoveDirectivity()
    {
        Workspace.CurrentProject.MeasuredDirectivity = null;
        // The status is cleared too, so messages from an earlier import do not outlive the
        // pattern.
        _directivityStatus = "";
        Host.OnParameterChanged();
    }

    [Parameter, EditorRequired] public RoomSetup Room { get; set; } = default!;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    private RoomAdvancedPlacementConfig Placement => Room.Placement;
    private RoomCardState State => Workspace.RoomCard;

    /// <summary>
    /// Reads the remembered preference for the advanced options once and unfolds them when it was set.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag lives in the workspace state, not in this component, so storage is queried once
        // even if the card is re-created; JS interop is called only after a render.
        if (State.AdvancedPrefRead) return;
        State.AdvancedPrefRead = true;
        try
        {
            // Only the stored value "1" unfolds the options; any other value or a missing entry
            // leaves them as they are.
            if (await JS.InvokeAsync<string>("uiPrefsInterop.get", AdvancedPrefKey) == "1")
            {
                State.ShowAdvanced = true;
                StateHasChanged();
            }
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException)
        {
            // Private browsing without the storage is harmless: the toggle still works, it just doesn't stick.
        }
    }

    private const string AdvancedPrefKey = "advanced-room";

    private async Task OnAdvancedToggled()
    {
        try
        {
            // Stores whatever State.ShowAdvanced holds when called, as "1" or "0", under the same
            // key read after render.
            await JS.InvokeVoidAsync("uiPrefsInterop.set", AdvancedPrefKey, State.ShowAdvanced ? "1" : "0");
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException)
        {
        }
    }

    /// <summary>What is configured inside the folded "Advanced Options" while the basic view hides them.</summary>
    private string AdvancedInUseNote()
    {
        // Nothing to report while the advanced options are visible.
        if (State.ShowAdvanced)
        {
            return "";
        }
        RoomAdvanced.InUse used = RoomAdvanced.For(Room, Design);
        // Returns empty when no advanced setting is in use, so no note is shown.
        if (!used.Any) return "";
        var items = new List<string>();
        if (used.WayHeights) items.Add(T("room_advanced_item_way_heights"));
        // Singular and plural message keys are chosen by count, here and for crossovers.
        if (used.Delays > 0) items.Add(T(used.Delays == 1 ? "room_advanced_item_delay_one" : "room_advanced_item_delays", used.Delays));
        if (used.Crossovers > 0) items.Add(T(used.Crossovers == 1 ? "room_advanced_item_crossover_one" : "room_advanced_item_crossovers", used.Crossovers));
        if (used.MeasuredPattern) items.Add(T("room_advanced_item_pattern"));
        return T("room_advanced_in_use", string.Join(", ", items));
    }

    private PolygonRoomFootprint Polygon => Room.RoomGain.Polygon;

    /// <summary>The project used for a loudspeaker the user picked; follows the active design until a different index is selected.</summary>
    private string SpeakerDesignSelectValue(int oneBasedIndex) =>
        Workspace.ResolvedDesignIndexForSpeakerSlot(oneBasedIndex, Room).ToString(CultureInfo.InvariantCulture);

    /// <summary>The project used for a loudspeaker; follows the active design until another one is chosen.</summary>
    private void OnSpeakerDesignChanged(int oneBasedIndex, ChangeEventArgs e)
    {
        // An unparseable or out-of-range entry falls back to the slot's currently resolved index.
        // For example, "3" with two projects stores the resolved index instead.
        int next = int.TryParse(e.Value?.ToString(), out int parsed)
            && parsed >= 0 && parsed < Workspace.Projects.Count
            ? parsed : Workspace.ResolvedDesignIndexForSpeakerSlot(oneBasedIndex, Room);

        Placement.SetSpeakerDesignIndex(oneBasedIndex, next);
        Host.OnRoomPlacementParameterChanged();
    }

    /// <summary>Local delay of a loudspeaker; a bad entry counts as "not set".</summary>
    private void OnSpeakerDelayChanged(int oneBasedIndex, ChangeEventArgs e)
    {
        // An unparseable delay is stored as 0 ms.
        double value = double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed : 0.0;
        Placement.SetSpeakerDelayMs(oneBasedIndex, value);
        Host.OnRoomPlacementParameterChanged();
    }

    /// <summary>Local crossover of a loudspeaker: on or off.</summary>
    private void OnSpeakerCrossoverEnabledChanged(int oneBasedIndex, ChangeEventArgs e)
    {
        SpeakerRoomCrossoverConfig xo = Placement.SpeakerCrossoverFor(oneBasedIndex);
        // Anything other than a boxed true turns the crossover off.
        xo.Enabled = e.Value is bool v && v;
        Host.OnSlotCrossoverChanged();
    }

    /// <summary>Frequency of the local crossover region; entries are clamped to the supported range.</summary>
    private void OnSpeakerCrossoverFrequencyChanged(int oneBasedIndex, bool highPass, ChangeEventArgs e)
    {
        // NaN, infinities and unparseable text become 0 Hz; finite values are clamped, so 25000
        // becomes 20000 and -5 becomes 0.
        double hz = double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p) && double.IsFinite(p)
            ? Math.Clamp(p, 0.0, 20000.0) : 0.0;
        SpeakerRoomCrossoverConfig xo = Placement.SpeakerCrossoverFor(oneBasedIndex);
        if (highPass) xo.HighPassHz = hz; else xo.LowPassHz = hz;
        Host.OnSlotCrossoverChanged();
    }

    /// <summary>Steepness of the local crossover; only the common attenuation values are offered.</summary>
    private void OnSpeakerCrossoverSlopeChanged(int oneBasedIndex, bool highPass, ChangeEventArgs e)
    {
        int[] options = RoomSetupExtensions.CrossoverSlopeOptions;
        // Integer division rounds toward zero to a multiple of 6 (20 gives 18, -7 gives -6), then
        // the first and last CrossoverSlopeOptions entries bound the result; unparseable text
        // gives 12.
        int db = int.TryParse(e.Value?.ToString(), out int parsed)
            ? Math.Clamp(parsed / 6 * 6, options[0], options[^1])
            : 12;
        SpeakerRoomCrossoverConfig xo = Placement.SpeakerCrossoverFor(oneBasedIndex);
        if (highPass) xo.HighPassSlopeDbPerOctave = db; else xo.LowPassSlopeDbPerOctave = db;
        Host.OnSlotCrossoverChanged();
    }

    private void OnSpeakerAimingChanged(SpeakerAiming aiming)
    {
        // Re-selecting the current aiming does nothing, so the project is not touched.
        if (Placement.Aiming == aiming) return;
        Placement.Aiming = aiming;
        Host.Touch();
        Host.OnRoomPlacementParameterChanged();
    }

    /// <summary>Wall name for an edge of the footprint.</summary>
    private string RoomEdgeLabel(int index) => RoomSetupExtensions.EdgeRole(Room, index) switch
    {
        "front" => T("room_front_wall"),
        "back" => T("room_back_wall"),
        "left" => T("room_left_wall"),
        "right" => T("room_right_wall"),
        _ => T("roomshape_edge_label", index + 1),
    };

    /// <summary>A typo far outside the room never becomes the corner: out of range counts as unparseable.</summary>
    private const double MaxCornerCoordinateCm = 10000.0;

    private void OnCornerChanged(int index, bool isX, ChangeEventArgs e)
    {
        // Any corner edit resets the refused-removal marker.
        _cornerRemoveRefused = -1; // the count no longer holds if a corner already changed
        // TryMoveCorner is the validating write: it mirrors the other input handlers, so the editor's
        // own bounds are in one place instead of duplicated comparisons here.
        if (index >= 0 && index < Polygon.Vertices.Count)
        {
            var current = Polygon.Vertices[index];
            if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {
                // The edited coordinate is rounded to whole centimetres and the other coordinate
                // is kept.
                double x = isX ? Math.Round(parsed) : current.XCm;
                double y = isX ? current.YCm : Math.Round(parsed);
                // TryMoveCorner receives MaxCornerCoordinateCm as its bound, so a value beyond it
                // is refused like unparseable text.
                if (Polygon.TryMoveCorner(index, x, y, MaxCornerCoordinateCm))
                {
                    _cornerEditRefused = false;
                    Host.OnRoomFootprintEdited();
                    return;
                }
            }
        }
        // Reached for a bad index, unparseable text or a refused move; the footprint is unchanged
        // and the host is not notified.
        _cornerFixups++;
        _cornerEditRefused = true;
    }

    private void OnInsertCorner(int index)
    {
        _cornerRemoveRefused = -1;
        // The host is notified only when a corner was actually inserted.
        if (Polygon.TryInsertCornerAfter(index))
        {
            Host.OnRoomFootprintEdited();
        }
    }

    private void OnRemoveCorner(int index)
    {
        if (Polygon.TryRemoveCorner(index))
        {
            _cornerRemoveRefused = -1;
            Host.OnRoomFootprintEdited();
        }
        else
        {
            // Remembers which corner could not be removed; the next successful removal, insertion
            // or corner edit resets it to -1.
            _cornerRemoveRefused = index;
        }
    }

    private void OnPolygonEdgeReflectivityChanged(int edgeIndex, ChangeEventArgs e)
    {
        // Accepts NumberStyles.Any, unlike the other numeric inputs, and ignores indexes outside
        // the reflectivity list.
        if (double.TryParse(e.Value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double p)
            && edgeIndex >= 0 && edgeIndex < Polygon.WallReflectivityPercent.Count)
        {
            // Reflectivity is a percentage clamped to 0..100.
            Polygon.WallReflectivityPercent[edgeIndex] = Math.Clamp(p, 0.0, 100.0);
            Host.Touch();
            Host.OnRoomPlacementParameterChanged();
        }
    }

    /// <summary>
    /// Whole centimetres, formatted with the invariant culture.
    /// </summary>
    private static string CmText(double cm) => Math.Round(cm).ToString(CultureInfo.InvariantCulture);

    private void OnSimpleCmChanged(ChangeEventArgs e, Action<double> set)
    {
        // The setter runs only for a finite parsed value; anything else leaves the setting and the
        // host untouched.
        if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p) && double.IsFinite(p))
        {
            set(p);
            Host.Touch();
            Host.OnRoomPlacementParameterChanged();
        }
    }

    /// <summary>The calculation mode shown; a switched-off room stays "simple" while that was the user's choice for it.</summary>
    private RoomCalculationMode Mode =>
        RoomSetupExtensions.CalculationMode(Room) == RoomCalculationMode.None && ReferenceEquals(_simpleChosenFor, Room.RoomGain)
            ? RoomCalculationMode.Simple
            : RoomSetupExtensions.CalculationMode(Room);

    private void OnModeChanged(RoomCalculationMode mode)
    {
        RoomSetupExtensions.SetCalculationMode(Room, mode);
        // Choosing any other mode forgets the Simple choice.
        _simpleChosenFor = mode == RoomCalculationMode.Simple ? Room.RoomGain : null;
        Host.OnRoomGainEnabledChanged();
    }

    /// <summary>
    /// Passes the room limit on only in Full mode; in other modes the result is null.
    /// </summary>
    private double? InRoom(double max) => Mode == RoomCalculationMode.Full ? max : null;

    /// <summary>
    /// An explicitly set distance wins; otherwise the geometric distance is used.
    /// </summary>
    private double ListenerDistanceCm(int oneBasedIndex) =>
        Placement.ListenerDistanceCmFor(oneBasedIndex) ?? Placement.GeometricListenerDistanceCm(oneBasedIndex);

    private void OnListenerDistanceChanged(int oneBasedIndex, ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p) && double.IsFinite(p))
        {
            // Rounded to whole centimetres and clamped to 10..100000 cm.
            Placement.SetListenerDistanceCm(oneBasedIndex, Math.Clamp(Math.Round(p), 10.0, 100000.0));
            Host.Touch();
            Host.OnRoomPlacementParameterChanged();
        }
    }

    private void OnSimpleGainToggled()
    {
        // The simple-gain inputs are filled before the host recalculates.
        RoomSetupExtensions.FillSimpleGainInputs(Room);
        Host.OnRoomGainEnabledChanged();
    }

    private void OnEdgeMaterialChanged(int index, ChangeEventArgs e)
    {
        // Edge lists are resized to the edge count before the index check; the host is notified
        // even when the entry is rejected.
        Polygon.SyncEdgeCount();
        if (index >= 0 && index < Polygon.WallMaterial.Count
            && Enum.TryParse(e.Value?.ToString(), out AbsorbentMaterial material))
        {
            Polygon.WallMaterial[index] = material;
        }
        Host.Touch();
        Host.OnRoomPlacementParameterChanged();
    }

    private void OnEdgeThicknessChanged(int index, ChangeEventArgs e)
    {
        Polygon.SyncEdgeCount();
        if (index >= 0 && index < Polygon.WallThicknessCm.Count
            && double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double cm))
        {
            // A negative thickness is stored as 0.
            Polygon.WallThicknessCm[index] = Math.Max(cm, 0.0);
        }
        Host.Touch();
        Host.OnRoomPlacementParameterChanged();
    }

    private string ScatteringCoefficientSummary()
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Coefficients are converted to percent; the same count of 10 is passed to SpecularShareAt
        // and shown in the message.
        double scatter1k = AcousticsEngine.ScatteringCoefficientAt(Placement, 1000.0) * 100.0;
        double scatter8k = AcousticsEngine.ScatteringCoefficientAt(Placement, 8000.0) * 100.0;
        double specular1k = AcousticsEngine.SpecularShareAt(Placement, 1000.0, 10) * 100.0;
        double specular8k = AcousticsEngine.SpecularShareAt(Placement, 8000.0, 10) * 100.0;
        return T("advplace_scattering_values",
            scatter1k.ToString("0.##", inv), scatter8k.ToString("0.#", inv), 10,
            specular1k.ToString("0.#", inv), specular8k.ToString("0.#", inv));
    }
}
