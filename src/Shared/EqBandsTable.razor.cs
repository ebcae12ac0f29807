/*
 * Builds the EQ band editor by hand in the render tree and writes each edit directly into the
 * EqBand objects of the caller's Bands list. Every edit path changes the band first and then
 * raises OnChanged. Adding and removing bands is left to the parent through OnAdd and OnRemove, so
 * this component only reads the list and never changes it. A single DepthDb field serves both
 * modes: passive rows edit it directly as a cut depth, while active rows show and accept its
 * negation as a gain. The passive R, L and C cells are recomputed from AcousticsEngine on every
 * render.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// Editable parametric-EQ band table. Shows the title and an "Add" button, a hint
/// when there are no bands, and otherwise one row per band. Passive mode edits the
/// cut depth and shows the derived notch components (R, L, C); active mode edits
/// the gain, which may cut or boost.
/// </summary>
public class EqBandsTable : ComponentBase
{
    /// <summary>Passive cut-only notch table (true) vs. active boost table (false).</summary>
    [Parameter] public bool Passive { get; set; }

    /// <summary>Load resistance for the passive components column (Passive only).</summary>
    [Parameter] public double LoadOhms { get; set; }

    [Parameter, EditorRequired] public string Title { get; set; } = "";

    [Parameter, EditorRequired] public List<EqBand> Bands { get; set; } = new();

    /// <summary>
    /// Raised by the Add button with no argument, so the parent decides what new band to append.
    /// </summary>
    [Parameter] public EventCallback OnAdd { get; set; }

    /// <summary>
    /// Receives the band object whose Remove button was clicked, and the parent removes it from its
    /// own list.
    /// </summary>
    [Parameter] public EventCallback<EqBand> OnRemove { get; set; }

    // Extra content rendered at the end of the editor, below the table.
    [Parameter] public RenderFragment? ChildContent { get; set; }

    // Fired on any band edit (enable, gain, Q, frequency), so a
    // page can reset per-curve results the edit just made stale.
    [Parameter] public EventCallback OnChanged { get; set; }

    [Parameter] public string Lang { get; set; } = "en";

    /// <summary>
    /// Looks up a localized string for the current Lang, passing any format arguments through to
    /// Translations.Get.
    /// </summary>
    private string T(string key, params object[] args) => Translations.Get(Lang, key, args);

    // Upper limit of the active gain input, in dB.
    private const double MaxBoostDb = 12;
    /// <summary>
    /// Turns the stored cut depth into a signed gain for display, where positive DepthDb is a cut
    /// and negative DepthDb is a boost. For example, DepthDb 6 shows as "-6" and DepthDb -3 shows
    /// as "3". Zero is special-cased so the input never shows "-0". The "0.##" format keeps at most
    /// two decimals.
    /// </summary>
    private static string GainText(EqBand band)
        => (band.DepthDb == 0 ? 0 : -band.DepthDb).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Handles active-mode gain input without a binder, because the displayed value is the negation
    /// of the stored one.
    /// </summary>
    private async Task OnGainChanged(EqBand band, ChangeEventArgs e)
    {
        // Parses with the invariant culture to match how GainText formats the value. Text that
        // does not parse, and infinities or NaN, leave the band unchanged, but OnChanged still
        // fires afterwards.
        if (double.TryParse(e.Value?.ToString(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var gain) && double.IsFinite(gain))
        {
            // Clamps to the same -24…MaxBoostDb range as the input's min and max, then negates it
            // back into a depth. Typing 15 gives 12 and stores DepthDb -12, and typing -30 gives
            // -24 and stores DepthDb 24.
            band.DepthDb = -Math.Clamp(gain, -24, MaxBoostDb);
        }
        await OnChanged.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eq-bands");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row");
        builder.OpenElement(4, "strong");
        builder.AddContent(5, Title);
        builder.CloseElement();
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "secondary");
        builder.AddAttribute(8, "type", "button");
        // Wraps the parameterless OnAdd so it can serve as the button's click handler.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAdd));
        builder.AddContent(10, T("eq_add_band"));
        builder.CloseElement();
        builder.CloseElement();

        if (Bands.Count == 0)
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "help");
            // The empty-state hint text depends on the mode, so each mode can explain its own kind
            // of band.
            builder.AddContent(13, T(Passive ? "eq_empty_hint" : "eq_empty_hint_active"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "eq-table-wrap");
            builder.OpenElement(16, "table");
            builder.AddAttribute(17, "class", "suggestion-table");

            builder.OpenElement(18, "thead");
            builder.OpenElement(19, "tr");
            // Empty header above the per-row enabled checkbox.
            builder.OpenElement(20, "th");
            builder.CloseElement();
            builder.OpenElement(21, "th");
            builder.AddContent(22, T("eq_col_freq"));
            builder.CloseElement();
            builder.OpenElement(23, "th");
            builder.AddContent(24, T(Passive ? "eq_col_depth" : "eq_col_gain"));
            builder.CloseElement();
            builder.OpenElement(25, "th");
            builder.AddContent(26, T("eq_col_q"));
            builder.CloseElement();
            // Extra header cells for the computed notch parts, present only in passive mode. They
            // must stay in step with the three passive cells rendered in each row below.
            if (Passive)
            {
                builder.OpenElement(27, "th");
                builder.AddContent(28, T("eq_col_r"));
                builder.CloseElement();
                builder.OpenElement(29, "th");
                builder.AddContent(30, T("eq_col_l"));
                builder.CloseElement();
                builder.OpenElement(31, "th");
                builder.AddContent(32, T("eq_col_c"));
                builder.CloseElement();
            }
            // Empty header above the per-row Remove button column.
            builder.OpenElement(33, "th");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(34, "tbody");
            // Rows reuse the same sequence numbers and set no key, so Blazor matches rows to bands
            // by their position in the list.
            foreach (var band in Bands)
            {
                // Computed only in passive mode, using the current LoadOhms. When the result is
                // null, the three component cells show a dash instead of values.
                var parts = Passive ? AcousticsEngine.EqNotchComponents(band, LoadOhms) : null;

                builder.OpenElement(35, "tr");

                builder.OpenElement(36, "td");
                builder.OpenElement(37, "input");
                builder.AddAttribute(38, "type", "checkbox");
                builder.AddAttribute(39, "title", T("eq_col_enabled"));
                builder.AddAttribute(40, "checked", BindConverter.FormatValue(band.Enabled));
                // The binder converts the checkbox's string value to bool, stores it on the band,
                // and then notifies the parent. It is also given the current value.
                builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this,
                    (bool value) => { band.Enabled = value; return OnChanged.InvokeAsync(); },
                    band.Enabled));
                // Tells the renderer that the browser itself updates "checked", so the attribute
                // is kept in sync with what the user clicked.
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(42, "td");
                builder.OpenElement(43, "input");
                builder.AddAttribute(44, "type", "number");
                builder.AddAttribute(45, "step", "10");
                builder.AddAttribute(46, "min", "1");
                builder.AddAttribute(47, "aria-label", T("eq_col_freq"));
                builder.AddAttribute(48, "value", BindConverter.FormatValue(band.CenterFrequencyHz, CultureInfo.InvariantCulture));
                // Parsed with the invariant culture. The binder writes whatever number it parses,
                // and the min attribute is only a browser hint.
                builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this,
                    (double value) => { band.CenterFrequencyHz = value; return OnChanged.InvokeAsync(); },
                    band.CenterFrequencyHz, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                // Passive mode binds DepthDb directly as a positive cut. The 0–24 range comes from
                // the HTML attributes only, because this binder does not clamp the value.
                if (Passive)
                {
                    builder.OpenElement(50, "td");
                    builder.OpenElement(51, "input");
                    builder.AddAttribute(52, "type", "number");
                    builder.AddAttribute(53, "step", "0.5");
                    builder.AddAttribute(54, "min", "0");
                    builder.AddAttribute(55, "max", "24");
                    builder.AddAttribute(56, "aria-label", T("eq_col_depth"));
                    builder.AddAttribute(57, "value", BindConverter.FormatValue(band.DepthDb, CultureInfo.InvariantCulture));
                    builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this,
                        (double value) => { band.DepthDb = value; return OnChanged.InvokeAsync(); },
                        band.DepthDb, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(59, "td");
                    builder.OpenElement(60, "input");
                    builder.AddAttribute(61, "type", "number");
                    builder.AddAttribute(62, "step", "0.5");
                    builder.AddAttribute(63, "min", "-24");
                    // Uses the same constant as the clamp in OnGainChanged, so the browser limit
                    // and the stored limit agree.
                    builder.AddAttribute(64, "max", MaxBoostDb);
                    builder.AddAttribute(65, "value", GainText(band));
                    builder.AddAttribute(66, "onchange",
                        EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnGainChanged(band, e)));
                    builder.AddAttribute(67, "aria-label", T("eq_col_gain"));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(68, "td");
                builder.OpenElement(69, "input");
                builder.AddAttribute(70, "type", "number");
                builder.AddAttribute(71, "step", "0.1");
                builder.AddAttribute(72, "min", "0.1");
                builder.AddAttribute(73, "max", "20");
                builder.AddAttribute(74, "aria-label", T("eq_col_q"));
                builder.AddAttribute(75, "value", BindConverter.FormatValue(band.Q, CultureInfo.InvariantCulture));
                // Q is written as parsed, and its 0.1–20 range is only the input's attributes.
                builder.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this,
                    (double value) => { band.Q = value; return OnChanged.InvokeAsync(); },
                    band.Q, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                if (Passive)
                {
                    builder.OpenElement(77, "td");
                    // R, L and C are formatted with the current culture, unlike the inputs, which
                    // use the invariant culture.
                    builder.AddContent(78, parts is { } r ? r.ResistorOhms.ToString("0.0") + " Ω" : "—");
                    builder.CloseElement();
                    builder.OpenElement(79, "td");
                    builder.AddContent(80, parts is { } l ? l.InductorMh.ToString("0.00") + " mH" : "—");
                    builder.CloseElement();
                    builder.OpenElement(81, "td");
                    builder.AddContent(82, parts is { } c ? c.CapacitorUf.ToString("0.00") + " µF" : "—");
                    builder.CloseElement();
                }

                // The Remove button hands this row's band object to OnRemove.
                builder.OpenElement(83, "td");
                builder.OpenElement(84, "button");
                builder.AddAttribute(85, "class", "secondary");
                builder.AddAttribute(86, "type", "button");
                builder.AddAttribute(87, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemove.InvokeAsync(band)));
                builder.AddContent(88, T("eq_remove_band"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // In this sign convention a negative depth is a boost, which a passive notch cannot
            // produce, so the warning appears only when an enabled band has one. Disabled bands
            // are ignored, and the warning is shown only when the table is non-empty.
            if (Passive && Bands.Any(b => b.Enabled && b.DepthDb < 0))
            {
                builder.OpenElement(89, "p");
                builder.AddAttribute(90, "class", "warning");
                builder.AddContent(91, T("eq_boost_not_passive"));
                builder.CloseElement();
            }
        }

        // Extra caller content goes inside the outer div in both the empty and the non-empty case.
        builder.AddContent(92, ChildContent);
        builder.CloseElement();
    }
}
