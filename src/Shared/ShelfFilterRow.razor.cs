/*
 * Renders one shelf filter as a row of three inputs: an enabled checkbox, a frequency in hertz and
 * a gain in decibels. Each input's change handler writes the parsed value straight into the Shelf
 * parameter object and then invokes OnChanged, so the parent sees the change on the same instance
 * it passed in. Labels are looked up through T in the current Lang.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Shelf = global::SpeakerBoxDesigner.Models.ShelfFilterConfig;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// Reusable "Enabled + Frequency + Gain" row for a shelf filter.
///
/// Field labels use the <c>toneshaping_*</c> locale keys; the toggle's
/// label comes from <see cref="LabelKey"/>.
/// </summary>
public class ShelfFilterRow : ComponentBase
{
    /// <summary>
    /// The handlers change this instance in place rather than replacing it, so the parent's
    /// reference stays current without a two-way binding.
    /// </summary>
    [Parameter, EditorRequired] public Shelf Shelf { get; set; } = new();
    [Parameter] public EventCallback OnChanged { get; set; }
    [Parameter, EditorRequired] public string LabelKey { get; set; } = "";
    [Parameter] public string Lang { get; set; } = "en";

    private string T(string key, params object[] args)
        => Services.Translations.Get(Lang, key, args);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals so the renderer can match frames between
        // renders; reusing or shuffling them would break incremental updates.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row toneshaping-row");

        // Enabled toggle
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "toggle-field");
        builder.OpenElement(4, "label");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "checkbox");
        builder.AddAttribute(7, "checked", BindConverter.FormatValue(Shelf.Enabled, culture: null));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder<bool>(this, async value =>
        {
            // Enabled is set before OnChanged is awaited, so the parent's callback already sees
            // the new value.
            Shelf.Enabled = value;
            await OnChanged.InvokeAsync();
        }, Shelf.Enabled, culture: null));
        // This marks checked as changed by the browser itself, so the renderer updates its stored
        // value and later renders compare against what the user actually set.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(9, " ");
        builder.AddContent(10, T(LabelKey));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n    ");

        // Frequency
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "field");
        builder.AddAttribute(14, "data-unit", "Hz");
        builder.OpenElement(15, "label");
        builder.AddContent(16, T("toneshaping_freq"));
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n        ");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "number");
        // These bounds are browser hints only; the handler below stores any parsed value without
        // checking them.
        builder.AddAttribute(20, "step", "1");
        builder.AddAttribute(21, "min", "1");
        // InvariantCulture keeps a dot as the decimal separator, as number inputs expect; 2.5
        // renders as "2.5" even under a comma locale.
        builder.AddAttribute(22, "value", BindConverter.FormatValue(Shelf.FrequencyHz, CultureInfo.InvariantCulture));
        builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder<double>(this, async value =>
        {
            Shelf.FrequencyHz = value;
            await OnChanged.InvokeAsync();
        }, Shelf.FrequencyHz, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n    ");

        // Gain
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "field");
        builder.AddAttribute(27, "data-unit", "dB");
        builder.OpenElement(28, "label");
        builder.AddContent(29, T("toneshaping_gain"));
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "type", "number");
        // This allows gain in half-dB steps within ±24 dB, so 3.5 passes the browser's check while
        // 3.25 is flagged; the handler does not clamp.
        builder.AddAttribute(33, "step", "0.5");
        builder.AddAttribute(34, "min", "-24");
        builder.AddAttribute(35, "max", "24");
        builder.AddAttribute(36, "value", BindConverter.FormatValue(Shelf.GainDb, CultureInfo.InvariantCulture));
        builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder<double>(this, async value =>
        {
            Shelf.GainDb = value;
            await OnChanged.InvokeAsync();
        }, Shelf.GainDb, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the outer row div opened at sequence 0.
        builder.CloseElement();
    }
}
