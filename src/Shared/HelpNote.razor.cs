using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// Lightweight always-available contextual hint: an ⓘ icon that reveals a small
/// bubble on hover or keyboard focus. Text is supplied by the caller so every
/// place owns its own wording.
/// </summary>
public class HelpNote : ComponentBase
{
    /// <summary>Hint text shown in the tooltip bubble.</summary>
    [Parameter, EditorRequired] public string Text { get; set; } = "";

    [Parameter] public string Lang { get; set; } = "en";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "help-tip");
        // tabindex 0 puts the span in the tab order, so keyboard focus can reveal the bubble just
        // as hover does.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "role", "button");
        builder.AddAttribute(4, "aria-label", Translations.Get(Lang, "help_more"));

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "help-tip-icon");
        // The icon glyph is hidden from screen readers. The translated aria-label on the outer
        // span names the control instead.
        builder.AddAttribute(7, "aria-hidden", "true");
        builder.AddContent(8, "ⓘ");
        builder.CloseElement();

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "help-tip-text");
        builder.AddAttribute(11, "role", "tooltip");
        builder.AddContent(12, Text);
        builder.CloseElement();

        builder.CloseElement();
    }
}
