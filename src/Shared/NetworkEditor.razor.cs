/*
 * Renders an editable list of a passive network's elements and lets the user change, add, reorder
 * and remove elements and their parts. Each edit changes the parameter's PassiveNetwork in place
 * and then raises OnChanged through Changed, which also clears any warning. Presets go through
 * MakeFilter: the editor passes the chosen preset, a frequency and a level, then appends the
 * returned elements or shows the translated reason when none come back. The chosen preset,
 * frequency and level are the editor's own state. They are seeded from the parameters only the
 * first time those are set, and reset whenever another preset is picked.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// The editor behind a passive <see cref="PassiveNetwork"/>. Each element is either in line
/// with the signal or across it and holds one or more parts, in series or in parallel;
/// elements can be reordered or removed, and filter presets append new elements.
/// </summary>
public class NetworkEditor : ComponentBase
{
    /// <summary>
    /// The editor mutates this object and its element and part lists directly rather than replacing
    /// them, so the parent sees every edit through the same reference.
    /// </summary>
    [Parameter, EditorRequired] public PassiveNetwork Network { get; set; } = new();
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public string Lang { get; set; } = "en";
    /// <summary>
    /// The corner of a lowpass or highpass preset. Without either corner, lowpass, highpass
    /// and baffle-step presets are not offered (see <see cref="OfferedFilters"/>).
    /// </summary>
    [Parameter] public double? LowpassHz { get; set; }
    [Parameter] public double? HighpassHz { get; set; }
    /// <summary>
    /// Only the default frequency of a baffle-step preset; whether that preset is offered depends
    /// on LowpassHz and HighpassHz, not on this value.
    /// </summary>
    [Parameter] public double BaffleStepHz { get; set; }
    /// <summary>
    /// Decides which side is filtered out of OfferedFilters: true hides every lowpass, false hides
    /// every highpass.
    /// </summary>
    [Parameter] public bool IsTweeter { get; set; }

    /// <summary>
    /// Builds the elements of a preset at a frequency and level, or returns no elements and
    /// the translation key of the reason.
    /// </summary>
    [Parameter, EditorRequired] public Func<NamedFilter, double, double, (List<CircuitElement>? Elements, string MissingKey)>
        MakeFilter { get; set; } = null!;

    /// <summary>
    /// Raised after every change to Network, but not after edits to the preset's frequency or
    /// level, which touch only editor state.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    private NamedFilter Selected { get; set; }
    private double FrequencyHz { get; set; }
    /// <summary>
    /// The 3 here is replaced by FilterChosen on the first OnParametersSet, so the starting level
    /// always comes from the preset.
    /// </summary>
    private double LevelDb { get; set; } = 3;
    /// <summary>
    /// Set only by a failed AddFilter; cleared by any later network change or by picking another
    /// preset.
    /// </summary>
    private string? MissingKey { get; set; }
    private string T(string key, params object[] args) => Translations.Get(Lang, key, args);

    private static bool IsLowpass(NamedFilter f) => f is NamedFilter.FirstOrderLowpass
        or NamedFilter.SecondOrderLowpass or NamedFilter.DampedSecondOrderLowpass
        or NamedFilter.ThirdOrderLowpass;

    private static bool IsHighpass(NamedFilter f) => f is NamedFilter.FirstOrderHighpass
        or NamedFilter.SecondOrderHighpass or NamedFilter.DampedSecondOrderHighpass
        or NamedFilter.ThirdOrderHighpass;

    /// <summary>
    /// Controls whether the frequency field is shown; presets outside this set are still passed
    /// FrequencyHz by AddFilter.
    /// </summary>
    private static bool NeedsFrequency(NamedFilter f) =>
        IsLowpass(f) || IsHighpass(f) || f is NamedFilter.Notch or NamedFilter.BaffleStep;

    /// <summary>
    /// Controls whether the level field is shown, and works the same way as NeedsFrequency.
    /// </summary>
    private static bool UsesLevel(NamedFilter f) =>
        f is NamedFilter.SeriesResistor or NamedFilter.Notch or NamedFilter.BaffleStep;

    /// <summary>
    /// The presets this network can be built from: a tweeter is offered no lowpass, any
    /// other driver no highpass, and without a corner frequency neither lowpass, highpass
    /// nor baffle-step presets are offered.
    /// </summary>
    private IEnumerable<NamedFilter> OfferedFilters => Enum.GetValues<NamedFilter>().Where(f =>
        ((IsTweeter && !IsLowpass(f)) || (!IsTweeter && !IsHighpass(f)))
        && (LowpassHz != null || HighpassHz != null || !(IsLowpass(f) || IsHighpass(f) || f is NamedFilter.BaffleStep)));

    /// <summary>
    /// Guards OnParametersSet so a parent re-render does not overwrite the user's preset choice and
    /// typed values.
    /// </summary>
    private bool chosen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "network-editor");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row");
        builder.OpenElement(4, "strong");
        builder.AddContent(5, Title);
        builder.CloseElement();
        builder.CloseElement();

        // An empty network gets a help line instead of an empty table.
        if (Network.Elements.Count == 0)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "help");
            builder.AddContent(8, T("network_empty"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(9, "table");
            builder.AddAttribute(10, "class", "suggestion-table network-table");
            builder.OpenElement(11, "tbody");
            for (var i = 0; i < Network.Elements.Count; i++)
            {
                // Each row is wrapped in a region that reuses sequence 12, so RenderElementRow can
                // number its frames from 0 for every row.
                builder.OpenRegion(12);
                RenderElementRow(builder, i);
                builder.CloseRegion();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenRegion(13);
        RenderAddControls(builder);
        builder.CloseRegion();

        var missingKey = MissingKey;
        // Shown only after MakeFilter returned no elements, until the next change or preset pick
        // clears it.
        if (missingKey != null)
        {
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", "warning");
            builder.AddContent(16, T(missingKey));
            builder.CloseElement();
        }

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "secondary");
        builder.AddAttribute(19, "type", "button");
        // Adds a blank element directly, without going through a preset.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddEmpty));
        builder.AddContent(21, T("network_add_empty"));
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderElementRow(RenderTreeBuilder builder, int index)
    {
        var element = Network.Elements[index];

        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "aria-label", T("network_position"));
        builder.AddAttribute(4, "value", BindConverter.FormatValue(element.Position));
        // Binder writes the parsed enum back into this element and then raises OnChanged.
        builder.AddAttribute(5, "onchange", Binder(element.Position, v => element.Position = v));
        // Tells the renderer that the change handler updates "value", so the diff keeps the DOM
        // select in step with the model.
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 6, ElementPosition.Series, T("network_in_line"));
        AddOption(builder, 7, ElementPosition.Shunt, T("network_across"));
        builder.CloseElement();
        // Elements that carry a label show the translated name of the preset, looked up under the
        // same "network_filter_" key prefix as the preset list.
        if (element.Label != null)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "help");
            builder.AddContent(10, T("network_filter_" + element.Label));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(11, "td");
        foreach (var part in element.Parts)
        {
            builder.OpenRegion(12);
            RenderPart(builder, element, part);
            builder.CloseRegion();
        }
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "row");
        // The series/parallel choice only matters with two or more parts, so it is hidden for a
        // single part.
        if (element.Parts.Count > 1)
        {
            builder.OpenElement(15, "label");
            builder.OpenElement(16, "input");
            builder.AddAttribute(17, "type", "checkbox");
            builder.AddAttribute(18, "checked", BindConverter.FormatValue(element.PartsInParallel));
            builder.AddAttribute(19, "onchange", Binder(element.PartsInParallel, v => element.PartsInParallel = v));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(20, " ");
            builder.AddContent(21, T("network_parts_parallel"));
            builder.CloseElement();
        }
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "secondary");
        builder.AddAttribute(24, "type", "button");
        // The lambda captures this row's element, so the new part goes to the row whose button was
        // clicked.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddPart(element)));
        builder.AddContent(26, T("network_add_part"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "td");
        builder.AddAttribute(28, "class", "network-actions");
        // Up is disabled on the first row and down on the last; Move also checks the bounds on its
        // own.
        AddButton(builder, 29, T("network_up"), index == 0, () => Move(index, -1), "↑");
        builder.AddContent(30, " ");
        AddButton(builder, 31, T("network_down"), index == Network.Elements.Count - 1, () => Move(index, 1), "↓");
        builder.AddContent(32, " ");
        AddButton(builder, 33, T("network_remove"), false, () => Remove(index), "✕");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderPart(RenderTreeBuilder builder, CircuitElement element, CircuitPart part)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "network-part");

        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "aria-label", T("network_part_kind"));
        builder.AddAttribute(4, "value", BindConverter.FormatValue(part.Kind));
        builder.AddAttribute(5, "onchange", Binder(part.Kind, v => part.Kind = v));
        builder.SetUpdatesAttributeName("value");
        AddOption(builder, 6, PartKind.Inductor, T("network_part_inductor"));
        AddOption(builder, 7, PartKind.Capacitor, T("network_part_capacitor"));
        AddOption(builder, 8, PartKind.Resistor, T("network_part_resistor"));
        AddOption(builder, 9, PartKind.Fuse, T("network_part_fuse"));
        builder.CloseElement();
        builder.AddContent(10, " ");

        // Values are parsed and formatted with the invariant culture, so "2.2" reads as 2.2
        // whatever the browser locale is; min 0 and step 0.01 only guide the browser's input.
        AddNumberInput(builder, 11, "0.01", "0", null, T("network_value"), part.Value,
            Binder(part.Value, v => part.Value = v, CultureInfo.InvariantCulture));
        builder.AddContent(12, " ");

        builder.OpenElement(13, "span");
        builder.AddContent(14, Unit(part.Kind));
        builder.CloseElement();

        // The DC resistance field appears only for inductors; switching the kind away hides it but
        // leaves DcResistanceOhms on the part unchanged.
        if (part.Kind == PartKind.Inductor)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "network-dcr");
            builder.OpenElement(17, "span");
            builder.AddContent(18, T("network_dcr"));
            builder.CloseElement();
            builder.AddContent(19, " ");
            AddNumberInput(builder, 20, "0.01", "0", null, T("network_dcr"), part.DcResistanceOhms,
                Binder(part.DcResistanceOhms, v => part.DcResistanceOhms = v, CultureInfo.InvariantCulture));
            builder.AddContent(21, " ");
            builder.OpenElement(22, "span");
            builder.AddContent(23, "Ω");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Parts can be removed only while more than one remains, so this control never leaves an
        // element empty.
        if (element.Parts.Count > 1)
            AddButton(builder, 24, T("network_remove_part"), false, () => RemovePart(element, part), "✕");

        builder.CloseElement();
    }

    private void RenderAddControls(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "grid network-add");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "field");
        builder.OpenElement(4, "label");
        builder.AddContent(5, T("network_filter"));
        builder.CloseElement();
        builder.AddContent(6, " ");
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "value", BindConverter.FormatValue(Selected));
        // Picking a preset resets frequency and level through FilterChosen but does not call
        // Changed, because the network itself is untouched.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder<NamedFilter>(this, v =>
        {
            Selected = v;
            FilterChosen();
        }, Selected));
        builder.SetUpdatesAttributeName("value");
        foreach (var filter in OfferedFilters)
            AddOption(builder, 10, filter, T("network_filter_" + filter));
        builder.CloseElement();
        builder.CloseElement();

        // Hidden fields keep their values in FrequencyHz and LevelDb, and AddFilter still passes
        // those values to MakeFilter.
        if (NeedsFrequency(Selected))
            RenderNumberField(builder, 11, "Hz", T("network_frequency"), "1", "1", null, FrequencyHz, v => FrequencyHz = v);

        if (UsesLevel(Selected))
            RenderNumberField(builder, 12, "dB", T("network_level"), "0.5", "0", "24", LevelDb, v => LevelDb = v);

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "field");
        builder.AddMarkupContent(15, "<label>&nbsp;</label> ");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "secondary");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFilter));
        builder.AddContent(20, T("network_add_filter"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderNumberField(RenderTreeBuilder builder, int sequence, string unit, string label,
        string step, string min, string? max, double value, Action<double> set)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field");
        builder.AddAttribute(2, "data-unit", unit);
        builder.OpenElement(3, "label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.AddContent(5, " ");
        // This binder sets editor state only and, unlike Binder, does not raise OnChanged.
        AddNumberInput(builder, 6, step, min, max, null, value,
            EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddNumberInput(RenderTreeBuilder builder, int sequence, string step, string min,
        string? max, string? ariaLabel, double value, EventCallback<ChangeEventArgs> onChange)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "type", "number");
        builder.AddAttribute(2, "step", step);
        builder.AddAttribute(3, "min", min);
        // A null max or aria-label is passed as null, so Blazor leaves that attribute off the
        // element.
        builder.AddAttribute(4, "max", max);
        builder.AddAttribute(5, "aria-label", ariaLabel);
        builder.AddAttribute(6, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(7, "onchange", onChange);
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddOption(RenderTreeBuilder builder, int sequence, object value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        builder.AddAttribute(1, "value", value);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, string title, bool disabled, Func<Task> onClick, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "title", title);
        // For an element, a false value omits the disabled attribute entirely instead of writing
        // disabled="false".
        builder.AddAttribute(3, "disabled", disabled);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>Binds an edit of the network to a value and reports the change.</summary>
    private EventCallback<ChangeEventArgs> Binder<TValue>(TValue existing, Action<TValue> set, CultureInfo? culture = null) =>
        EventCallback.Factory.CreateBinder<TValue>(this, value =>
        {
            set(value);
            // Runs after the setter, so the parent is notified with the new value already stored.
            return Changed();
        }, existing, culture);

    protected override void OnParametersSet()
    {
        // Runs once: later parameter updates, such as a new corner frequency, do not refresh
        // FrequencyHz until another preset is picked.
        if (chosen) return;
        chosen = true;
        // The first preset in enum order among those offered becomes the starting choice.
        Selected = OfferedFilters.First();
        FilterChosen();
    }

    /// <summary>Picking a preset fills in its default frequency - the lowpass corner for a
    /// lowpass, the highpass corner for a highpass, the baffle-step frequency for a baffle
    /// step, otherwise whichever corner there is - and its default level, 6 dB for a notch
    /// or baffle step and 3 dB for the others; both remain editable.</summary>
    private void FilterChosen()
    {
        MissingKey = null;
        // Example: a lowpass with LowpassHz 2450.4 gives 2450; a notch with no lowpass corner and
        // HighpassHz 1800 gives 1800; with no corner at all the result is 0.
        FrequencyHz = Math.Round(Selected switch
                                 {
                                     NamedFilter.BaffleStep => BaffleStepHz,
                                     _ => IsLowpass(Selected) ? LowpassHz ?? 0 :
                                          IsHighpass(Selected) ? HighpassHz ?? 0 : LowpassHz ?? HighpassHz ?? 0
                                 });
        // Only the baffle-step and notch presets default to 6 dB; every other preset, including
        // those that show no level field, gets 3.
        LevelDb = Selected switch
                  {
                      NamedFilter.BaffleStep => 6,
                      NamedFilter.Notch      => 6,
                      _                      => 3
                  };
    }

    /// <summary>
    /// Resistors and fuses both fall into the default branch and are shown in ohms.
    /// </summary>
    private static string Unit(PartKind kind) => kind switch
                                                 {
                                                     PartKind.Capacitor => "µF",
                                                     PartKind.Inductor  => "mH",
                                                     _                  => "Ω"
                                                 };

    private Task Changed()
    {
        // Clearing the key here makes a stale warning disappear as soon as the network is edited.
        MissingKey = null;
        return OnChanged.InvokeAsync();
    }

    /// <summary>Appends the chosen preset's elements after the last one, or shows why the
    /// preset could not be built.</summary>
    private Task AddFilter()
    {
        // MakeFilter receives the current frequency and level even when the preset does not use
        // them.
        var (elements, missingKey) = MakeFilter(Selected, FrequencyHz, LevelDb);
        if (elements == null)
        {
            MissingKey = missingKey;
            return Task.CompletedTask;
        }
        // New elements go after every existing element, in the order MakeFilter returned them.
        Network.Elements.AddRange(elements);
        return Changed();
    }

    private Task AddEmpty()
    {
        // A new element starts with one 1-ohm resistor, so it has a part to edit and
        // RenderElementRow always has something to draw.
        Network.Elements.Add(new CircuitElement { Parts = { new CircuitPart { Kind = PartKind.Resistor, Value = 1 } } });
        return Changed();
    }

    private Task AddPart(CircuitElement element)
    {
        element.Parts.Add(new CircuitPart { Kind = PartKind.Resistor, Value = 1 });
        return Changed();
    }

    private Task RemovePart(CircuitElement element, CircuitPart part)
    {
        // Removes by reference, so it removes the clicked part even when another part holds equal
        // values.
        element.Parts.Remove(part);
        return Changed();
    }

    private Task Move(int index, int by)
    {
        var target = index + by;
        // Example: with 4 elements, Move(3, 1) targets 4 and does nothing, while Move(2, 1) swaps
        // elements 2 and 3 and then reports the change.
        if (target < 0 || target >= Network.Elements.Count) return Task.CompletedTask;
        (Network.Elements[index], Network.Elements[target]) = (Network.Elements[target], Network.Elements[index]);
        return Changed();
    }

    private Task Remove(int index)
    {
        // Removing shifts later elements down by one; each row's buttons are rebuilt on the next
        // render with their new index.
        Network.Elements.RemoveAt(index);
        return Changed();
    }
}
