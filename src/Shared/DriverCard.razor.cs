using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

public partial class DriverCard : CardBase<IDriverCardHost>
{
    private const long MaxMeasuredFileBytes = 16 * 1024 * 1024;

    private DriverCardState State => Workspace.DriverCard;

    /// <summary>Highlight class for the readout of the slot that was just loaded, else empty.
    /// "woofer"/"mid"/"tweeter".</summary>
    private string FlashClass(string role) => State.LoadedFlashRole == role ? " loaded-flash" : "";

    /// <summary>Key for that slot's readout — includes the flash count, so every load remounts the
    /// element and replays the animation (e.g. reloading the same driver).</summary>
    private string FlashKey(string role) => State.LoadedFlashRole == role ? role + State.LoadedFlashCount : role;

    /// <summary>Role slots still holding the untouched placeholder driver (the stock default, no
    /// preset loaded this session), for a nudge near the main driver readout.</summary>
    private List<string> PlaceholderSlots()
    {
        var slots = new List<string>();
        // A renamed driver, or one with a selected preset, no longer counts as the placeholder.
        bool stockName = Design.Driver.Name == new Driver().Name && string.IsNullOrEmpty(Design.SelectedPresetName);
        if (stockName && string.IsNullOrEmpty(Design.SelectedPresetName)) slots.Add(T("driver_slot_woofer"));
        if (Design.ThreeWayCrossover.Enabled && Design.Midrange.Name == new MidrangeConfig().Name && string.IsNullOrEmpty(Design.SelectedMidrangePresetName))
            slots.Add(T("driver_slot_midrange"));
        // The tweeter slot exists in both two-way and three-way modes.
        if ((Design.TwoWayCrossover.Enabled || Design.ThreeWayCrossover.Enabled)
            && Design.Tweeter.Name == new TweeterConfig().Name && string.IsNullOrEmpty(Design.SelectedTweeterPresetName))
            slots.Add(T("driver_slot_tweeter"));
        return slots;
    }

    /// <summary>The driver a measured response attaches to (tweeter, or the midrange speaker),
    /// or null when the open search slot isn't fillable in the current mode — the same tabs the
    /// search area offers, so a hidden driver never carries an invisible measurement.</summary>
    private string? MeasuredRole() => State.DriverSearchRole switch
    {
        "tweeter" when Design.TwoWayCrossover.Enabled || Design.ThreeWayCrossover.Enabled => "tweeter",
        "mid" when Design.ThreeWayCrossover.Enabled => "mid",
        _ => null,
    };

    /// <summary>
    /// Any role that is not "tweeter" or "woofer" reads the midrange.
    /// </summary>
    private MeasuredCurve? MeasuredResponse(string role) => role switch
    {
        "tweeter" => Design.Tweeter.MeasuredResponse,
        "woofer" => Design.WooferMeasuredResponse,
        _ => Design.Midrange.MeasuredResponse,
    };

    /// <summary>
    /// Any role other than "tweeter" maps to the midrange, so callers pass only "tweeter" or "mid".
    /// </summary>
    private MeasuredCurve? MeasuredImpedance(string role)
        => role == "tweeter" ? Design.Tweeter.MeasuredImpedance : Design.Midrange.MeasuredImpedance;

    /// <summary>Stores (or clears) a measured curve on the role's driver; a woofer impedance
    /// curve is not kept.</summary>
    private void SetMeasured(string role, bool impedance, MeasuredCurve? curve)
    {
        if (role == "woofer")
        {
            // Woofer impedance is dropped without a status message.
            if (impedance) return;
            Design.WooferMeasuredResponse = curve;
            return;
        }
        if (role == "tweeter")
        {
            if (impedance) Design.Tweeter.MeasuredImpedance = curve;
            else Design.Tweeter.MeasuredResponse = curve;
        }
        else
        {
            if (impedance) Design.Midrange.MeasuredImpedance = curve;
            else Design.Midrange.MeasuredResponse = curve;
        }
    }

    /// <summary>Crossover frequencies bordering each driver's band: woofer = its upper
    /// crossover, tweeter = its lower one, midrange = both. Empty when no crossover applies.</summary>
    private IEnumerable<double> MeasuredCrossovers(string role) => role switch
    {
        "woofer" when Design.ThreeWayCrossover.Enabled => [Design.ThreeWayCrossover.LowMidFrequencyHz],
        "woofer" when Design.TwoWayCrossover.Enabled => [Design.TwoWayCrossover.FrequencyHz],
        "tweeter" when Design.ThreeWayCrossover.Enabled => [Design.ThreeWayCrossover.MidHighFrequencyHz],
        "tweeter" when Design.TwoWayCrossover.Enabled => [Design.TwoWayCrossover.FrequencyHz],
        _ when Design.ThreeWayCrossover.Enabled =>
        [
            Design.ThreeWayCrossover.LowMidFrequencyHz, Design.ThreeWayCrossover.MidHighFrequencyHz,
        ],
        _ => [],
    };

    /// <summary>Warning for a crossover near the edge of the measured band, or "".</summary>
    private string MeasuredEdgeNote(string role, MeasuredCurve curve)
    {
        var edges = AcousticsEngine.CrossoversNearMeasuredEdge(curve, MeasuredCrossovers(role));
        // The first and last points are reported as the measured band. Stored curves always have
        // points, since an import with none yields no curve.
        return edges.Count == 0 ? ""
            : T("measured_crossover_near_edge", string.Join(", ", edges.Select(FormatHz)), FormatHz(curve.FrequencyHz[0]), FormatHz(curve.FrequencyHz[^1]));
    }

    private string MeasuredSuffix(MeasuredCurve? response) => response is null ? "" : " · " + T("measured_in_use");

    /// <summary>Hz readout that switches to kHz at/above 1 kHz.</summary>
    private static string FormatHz(double hz) =>
        hz >= 1000
            ? (hz / 1000).ToString(hz >= 10_000 ? "0.#" : "0.##", System.Globalization.CultureInfo.InvariantCulture) + " kHz"
            : hz.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " Hz";

    private async Task OnMeasuredFileSelected(string role, bool impedance, InputFileChangeEventArgs e)
    {
        IBrowserFile file = e.File;
        string status = "";
        MeasuredCurve? curve = null;
        // This gives a named message before any read; 16 MiB is 16,777,216 bytes.
        if (file.Size > MaxMeasuredFileBytes)
        {
            status = T("measure_import_too_big", file.Name);
        }
        else
        {
            try
            {
                using Stream stream = file.OpenReadStream(MaxMeasuredFileBytes);
                using MemoryStream buffer = new((int)Math.Min(file.Size, MaxMeasuredFileBytes));
                await stream.CopyToAsync(buffer);
                byte[] bytes = buffer.ToArray();
                // Binary detection runs first; anything else is decoded as UTF-8 text.
                var parsed = MeasurementImport.LooksLikeRewBinary(bytes)
                    ? MeasurementImport.ParseRewBinary(bytes)
                    : MeasurementImport.Parse(System.Text.Encoding.UTF8.GetString(bytes));
                // NaN fails the `v > 0` test too, so a file counts as impedance only when every
                // magnitude is a positive number.
                if (impedance && parsed.LevelDb.Any(v => !(v > 0)))
                {
                    status = T("measured_not_impedance", file.Name);
                }
                else
                {
                    curve = AcousticsEngine.MeasuredCurveFrom(file.Name, parsed.FrequencyHz, parsed.LevelDb, parsed.PhaseDeg);
                    if (curve is null) status = T("measure_import_no_points", file.Name);
                    else if (!impedance) curve.DelayMs = AcousticsEngine.EstimateMeasuredDelayMs(curve);
                }
            }
            catch (Exception)
            {
                status = T("measure_import_unreadable", file.Name);
            }
        }
        // This runs on success too, so a good import clears an earlier error message.
        State.MeasuredFileStatus = status;
        // The design reruns only when a curve was stored.
        if (curve is not null)
        {
            SetMeasured(role, impedance, curve);
            Host.OnParameterChanged();
        }
    }

    /// <summary>Whether the woofer's measured-response section shows: the woofer tab is selected
    /// in a two- or three-way design.</summary>
    private bool ShowsWooferMeasured => State.DriverSearchRole == "woofer"
        && (Design.TwoWayCrossover.Enabled || Design.ThreeWayCrossover.Enabled);

    /// <summary>
    /// This is the woofer's upper crossover: low-mid in three-way mode, otherwise the two-way
    /// frequency.
    /// </summary>
    private double WooferCrossoverHz => Design.ThreeWayCrossover.Enabled
        ? Design.ThreeWayCrossover.LowMidFrequencyHz : Design.TwoWayCrossover.FrequencyHz;

    private double WooferSpliceHz => AcousticsEngine.WooferSpliceHzFor(Design.WooferSpliceHz, WooferCrossoverHz);

    private void OnWooferSpliceChanged(ChangeEventArgs e)
    {
        string text = e.Value?.ToString() ?? "";
        // Input that does not parse leaves the stored splice unchanged but still reruns.
        if (text.Trim().Length == 0) Design.WooferSpliceHz = null; // clear -> crossover default
        else if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                     System.Globalization.CultureInfo.InvariantCulture, out double hz) && double.IsFinite(hz))
            Design.WooferSpliceHz = Math.Clamp(hz, 10, 20000);
        Host.OnParameterChanged();
    }

    /// <summary>Warning for a splice below the start of the measured file (with a sixth-octave
    /// margin) or at/above the crossover; "" otherwise.</summary>
    private string WooferSpliceWarning(MeasuredCurve response)
    {
        double f = WooferSpliceHz;
        // The file must start at least a sixth of an octave below the splice. For example, a 100
        // Hz splice needs data from about 89.1 Hz (100 / 1.1225).
        if (response.FrequencyHz[0] > f / Math.Pow(2, 1.0 / 6.0))
            return T("measured_woofer_splice_below_file", FormatHz(f), FormatHz(response.FrequencyHz[0]));
        // Only one warning is shown, and the below-file case takes precedence.
        if (f >= WooferCrossoverHz)
            return T("measured_woofer_splice_above_crossover", FormatHz(f), FormatHz(WooferCrossoverHz));
        return "";
    }

    private void RemoveMeasured(string role, bool impedance)
    {
        SetMeasured(role, impedance, null);
        // Removing a curve also clears any stale import message.
        State.MeasuredFileStatus = "";
        Host.OnParameterChanged();
    }

    /// <summary>Level offset / delay fields write back and rerun; blank or unparsable input
    /// leaves the value, clamped to the control's range.</summary>
    private void OnMeasuredOffsetChanged(MeasuredCurve response, ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double db) && double.IsFinite(db))
        {
            // The range matches the input's min/max of -60 to 60 dB. Unparsable text causes no
            // rerun.
            response.LevelOffsetDb = Math.Clamp(db, -60, 60);
            Host.OnParameterChanged();
        }
    }

    private void OnMeasuredDelayChanged(MeasuredCurve response, ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double ms) && double.IsFinite(ms))
        {
            // The range matches the input's min/max of -100 to 100 ms.
            response.DelayMs = Math.Clamp(ms, -100, 100);
            Host.OnParameterChanged();
        }
    }

    /// <summary>One-click estimate of the alignment delay from the measured curve.</summary>
    private void EstimateMeasuredDelay(MeasuredCurve response)
    {
        response.DelayMs = AcousticsEngine.EstimateMeasuredDelayMs(response);
        Host.OnParameterChanged();
    }

    /// <summary>Re-run so a toggled check flag takes effect.</summary>
    private void OnMeasuredFlagChanged(MeasuredCurve response, ChangeEventArgs e, bool filePhase)
    {
        // A missing or non-bool value unchecks the flag.
        bool val = e.Value is bool b ? b : false;
        if (filePhase) response.UseFilePhase = val;
        else response.IncludesBaffleStep = val;
        Host.OnParameterChanged();
    }

    /// <summary>A typed Xmax is no longer an assumed value.</summary>
    private void OnXmaxTyped()
    {
        // Any edit clears the flag, even if the same number is retyped.
        Design.Driver.XmaxAssumed = false;
        Host.OnParameterChanged();
    }

}
