/*
 * Backs a crossover settings card by reading and storing an "advanced" display preference through
 * browser interop. It builds a note listing the advanced features in use while that view is
 * hidden, and converts between displayed level gains and stored attenuation. Polarity properties
 * map nullable booleans on the design's two-way and three-way crossovers to select option strings,
 * with null meaning automatic. The automatic choices come from the host. The preference read is
 * guarded by a flag in the workspace's card state, so it runs at most once for that state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

public partial class CrossoverCard : CardBase<ICrossoverCardHost>
{
    private const string AdvancedPrefKey = "advanced-crossover";

    private const double MaxLevelBoostDb = 12.0;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;
    private CrossoverCardState State => Workspace.CrossoverCard;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is set before the await, so later renders never repeat the read, even when it
        // fails.
        if (State.AdvancedPrefRead) return;
        State.AdvancedPrefRead = true;
        // Interop failures are swallowed, leaving the advanced view hidden.
        try
        {
            var stored = await JS.InvokeAsync<string?>("uiPrefsInterop.get", AdvancedPrefKey);
            if (stored == "1")
            {
                State.ShowAdvanced = true;
                // The stored value arrives after the first render, so a re-render is requested to
                // show the advanced view.
                StateHasChanged();
            }
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException)
        {
        }
    }

    private async Task OnAdvancedToggled()
    {
        try
        {
            await JS.InvokeVoidAsync("uiPrefsInterop.set", AdvancedPrefKey, State.ShowAdvanced ? "1" : "0");
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException)
        {
        }
    }

    private string AdvancedInUseNote()
    {
        // Returns nothing when the advanced view is shown, since those settings are already
        // visible.
        if (State.ShowAdvanced) return "";
        var use = CrossoverAdvanced.For(Design);
        if (!use.Any) return "";
        var items = new List<string>();
        // The singular key is used for exactly one enabled band.
        if (use.EnabledEqBands > 0)
            items.Add(T(use.EnabledEqBands == 1 ? "crossover_advanced_item_eq_one" : "crossover_advanced_item_eq",
                use.EnabledEqBands));
        if (use.PolarityChosen) items.Add(T("crossover_advanced_item_polarity"));
        if (use.Shelves) items.Add(T("crossover_advanced_item_shelves"));
        if (use.Linkwitz) items.Add(T("crossover_advanced_item_linkwitz"));
        return T("crossover_advanced_in_use", string.Join(", ", items));
    }

    private static string LevelText(double attenuationDb)
    {
        // Stored attenuation is positive for a cut and is shown negated, so 3 shows "-3". Zero is
        // special-cased so a negative zero is not formatted with a sign.
        double value = attenuationDb == 0.0 ? 0.0 : -attenuationDb;
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private void OnLevelChanged(ChangeEventArgs e, Action<double> setAttenuation,
        Action after)
    {
        if (double.TryParse(e.Value?.ToString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double db) && double.IsFinite(db))
        {
            // The typed gain is clamped to -24..+12 dB and then negated. For example, 20 becomes
            // attenuation -12 (a boost) and -30 becomes 24. Unparsable or non-finite input changes
            // nothing and skips the follow-up action.
            setAttenuation(-Math.Clamp(db, -24.0, MaxLevelBoostDb));
            after();
        }
    }

    /// <summary>
    /// A single offset means a two-way readout; otherwise only the first two offsets are shown.
    /// </summary>
    private string DelayReadout(params double[] offsetsCm) => offsetsCm.Length == 1
        ? T("crossover_delay_readout_two", FormatCm(offsetsCm[0]))
        : T("crossover_delay_readout_three", FormatCm(offsetsCm[0]), FormatCm(offsetsCm[1]));

    /// <summary>
    /// Positive values get an explicit plus sign, so 2.34 gives "+2.3".
    /// </summary>
    private static string FormatCm(double cm)
        => (cm >= 0 ? "+" : "") + cm.ToString("0.#", CultureInfo.InvariantCulture);

    private string PartName(string role)
    {
        // An empty designator adds no prefix; otherwise the designator is followed by a middle-dot
        // separator.
        string d = Host.SchematicDesignator(role);
        return string.IsNullOrEmpty(d) ? "" : d + " · ";
    }

    private static string PolarityOption(bool? inverted) => inverted switch
    {
        true => "reversed",
        false => "normal",
        null => "auto",
    };

    /// <summary>
    /// Any other string, including "auto", maps to null, meaning automatic.
    /// </summary>
    private static bool? ParsePolarity(string value) => value switch
    {
        "reversed" => true,
        "normal" => false,
        _ => null,
    };

    private string AutoPolarityLabel(bool resolvedInverted) => T("crossover_polarity_auto",
        T(resolvedInverted ? "crossover_polarity_reversed" : "crossover_polarity_normal"));

    /// <summary>
    /// Setters write straight into the design model.
    /// </summary>
    private string TwoWayTweeterPolarity
    {
        get => PolarityOption(Design.TwoWayCrossover.TweeterInverted);
        set => Design.TwoWayCrossover.TweeterInverted = ParsePolarity(value);
    }

    private string ThreeWayMidPolarity
    {
        get => PolarityOption(Design.ThreeWayCrossover.MidInverted);
        set => Design.ThreeWayCrossover.MidInverted = ParsePolarity(value);
    }

    private string ThreeWayTweeterPolarity
    {
        get => PolarityOption(Design.ThreeWayCrossover.TweeterInverted);
        set => Design.ThreeWayCrossover.TweeterInverted = ParsePolarity(value);
    }

    /// <summary>
    /// Automatic polarity is resolved by the host, not by this card.
    /// </summary>
    private bool AutoTwoWayTweeterInverted() => Host.AutoTwoWayTweeterInverted();

    private (bool Mid, bool Tweeter) AutoThreeWayPolarity() => Host.AutoThreeWayPolarity();
}
