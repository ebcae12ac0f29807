/*
 * Derives loudspeaker driver parameters from imported impedance measurements in a Blazor
 * component. Imported curves and entered inputs live in a tool state object held by the injected
 * workspace, not in component fields. A free-air curve is fitted against the entered Re. An
 * optional second curve, measured with added mass or in a closed box, is fitted with that same Re
 * and passed with Sd to the solver. Fit, SecondResult and Solved are recomputed on every read, and
 * Save turns the solved values into a driver preset.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

public partial class TsFromImpedanceTool
{
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes; checked against the reported size and also passed to
    /// OpenReadStream so the stream enforces the same cap.
    /// </summary>
    private const long MaxFileBytes = 16L * 1024 * 1024;

    [Parameter] public bool Collapsed { get; set; }

    [Parameter] public EventCallback OnToggle { get; set; }

    [Parameter] public string Lang { get; set; } = "en";

    [Inject] private PresetService Presets { get; set; } = default!;

    [Inject] private DesignWorkspace Workspace { get; set; } = default!;

    private TsFromImpedanceState S => Workspace.Tools.TsFromImpedance;

    private void RemoveFreeAir()
    {
        // Clearing the curve also drops any stale import message; Fitted then returns (null,
        // null).
        S.FreeAir = null;
        S.Status = "";
    }

    private void RemoveSecond()
    {
        S.Second = null;
        S.Status = "";
    }

    private string T(string key, params object[] args) => Translations.Get(Lang, key, args);

    // The fit over the entered Re — recomputed on every render as the number
    // changes.
    private ImpedanceTs.FreeAirFit? Fit => Fitted().Fit;

    private ImpedanceTs.Problem? FitProblem => Fitted().Problem;

    /// <summary>
    /// Both nulls when no free-air curve is loaded; otherwise whatever ImpedanceTs.Fit reports,
    /// either a fit or a problem.
    /// </summary>
    private (ImpedanceTs.FreeAirFit? Fit, ImpedanceTs.Problem? Problem) Fitted()
    {
        if (S.FreeAir is not { } curve) return (null, null);
        return ImpedanceTs.Fit(curve.FrequencyHz, curve.Values, S.ReOhms);
    }

    // The second load and everything the solver derives from it.
    private (double? AddedMassG, double? BoxLitres) SecondResult()
    {
        if (Fit is not { } fit || S.Second is not { } second) return (null, null);
        // The second curve is fitted with the Re taken from the free-air fit, so both curves share
        // one Re.
        if (ImpedanceTs.Fit(second.FrequencyHz, second.Values, fit.ReOhms).Fit is not { } other)
            return (null, null);
        // At most one output is non-null: "mass" gives the added-mass result, and any other
        // SecondKind is treated as a closed box; a missing mass or volume leaves both null.
        return S.SecondKind == "mass"
            ? (S.AddedMassG is { } mass ? ImpedanceTs.MmsFromAddedMass(fit.FsHz, other.FsHz, mass) : null, null)
            : (null, S.BoxLitres is { } litres ? ImpedanceTs.VasFromClosedBox(fit, other, litres) : null);
    }

    private TsSolver.Result? Solved
    {
        get
        {
            if (Fit is not { } fit) return null;
            var (addedMassG, boxLitres) = SecondResult();
            return ImpedanceTs.Solve(fit, S.SdCm2, addedMassG, boxLitres);
        }
    }

    private string MissingNote()
    {
        // Empty when nothing is solved or Vas was found; otherwise names the first missing input
        // in order: second curve, its mass or volume, then Sd.
        if (Solved is not { } result || result.Values.ContainsKey(TsSolver.Var.Vas)) return "";
        if (S.Second is null) return T("tsimp_missing_second");
        var (addedMassG, boxLitres) = SecondResult();
        if (addedMassG is null && boxLitres is null)
            return T(S.SecondKind == "mass" ? "tsimp_second_no_mass" : "tsimp_second_no_box");
        return T("tsimp_missing_sd");
    }

    /// <summary>
    /// Invariant culture keeps a decimal point whatever the user's locale; unsolved variables show
    /// as an em dash.
    /// </summary>
    private static string Value(TsSolver.Result solved, TsSolver.Var v, string format, string unit) =>
        solved.Values.TryGetValue(v, out var value)
            ? value.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + " " + unit
            : "—";

    /// <summary>
    /// "0.###" keeps up to three decimals, e.g. 6.12345 gives "6.123" and 8 gives "8".
    /// </summary>
    private static string Text(double? v) =>
        v is null ? "" : v.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Empty text, "abc", "-3", "NaN" and "Infinity" all yield null; only finite values above zero
    /// pass.
    /// </summary>
    private static double? Positive(ChangeEventArgs e) =>
        double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v)
        && double.IsFinite(v) && v > 0
            ? v
            : null;

    private async Task OnFileSelected(InputFileChangeEventArgs e, bool second)
    {
        var file = e.File;
        // Cleared first so an earlier message does not linger after a successful import.
        S.Status = "";
        if (file.Size > MaxFileBytes)
        {
            S.Status = T("measure_import_too_big", file.Name);
            return;
        }
        try
        {
            using var stream = file.OpenReadStream(MaxFileBytes);
            // The cast cannot overflow because Math.Min caps the capacity at 16,777,216.
            using var buffer = new MemoryStream((int)Math.Min(file.Size, MaxFileBytes));
            await stream.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            // REW binary is detected from the bytes themselves; anything else is decoded as UTF-8
            // text.
            var measurement = MeasurementImport.LooksLikeRewBinary(bytes)
                ? MeasurementImport.ParseRewBinary(bytes)
                : MeasurementImport.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            // An SPL measurement, a transfer function or a REW filter file
            // holds no impedance in ohms: a response has no zero level in dB.
            if (measurement.LevelDb.Any(v => !(v > 0)))
            {
                // Any zero, negative or NaN level rejects the whole file, since !(v > 0) is also
                // true for NaN.
                S.Status = T("measured_not_impedance", file.Name);
                return;
            }
            var curve = AcousticsEngine.MeasuredCurveFrom(
                file.Name, measurement.FrequencyHz, measurement.LevelDb, measurement.PhaseDeg);
            if (curve is null)
            {
                S.Status = T("measure_import_no_points", file.Name);
                return;
            }
            if (second) S.Second = curve;
            else S.FreeAir = curve;
            // Only the free-air import fills the preset name, and only when it is blank, so a
            // typed name is kept.
            if (!second && string.IsNullOrWhiteSpace(S.PresetName))
                S.PresetName = Path.GetFileNameWithoutExtension(file.Name);
        }
        catch (Exception)
        {
            // Any exception during reading or parsing ends here; curves are assigned only after a
            // successful parse, so earlier curves stay in place.
            S.Status = T("measure_import_unreadable", file.Name);
        }
    }

    private void Save()
    {
        // Does nothing, with no message, until a fit and a solution both exist.
        if (Fit is not { } fit || Solved is not { } result) return;
        var name = S.PresetName.Trim();
        if (name.Length == 0)
        {
            S.Status = T("status_enter_name_to_save");
            return;
        }
        // The solved parameters replace the whole driver entry.
        var preset = new DesignPreset
        {
            Name = name,
            Driver = ImpedanceTs.ToDriver(name, fit, result, S.XmaxMm, S.PeWatts),
        };
        Presets.Save(preset);
        // Reloads the summaries so the driver card lists the new preset.
        Workspace.DriverCard.PresetSummaries = Presets.ListPresetSummaries();
        S.Status = T("tsimp_saved", name);
    }
}
