/*
 * Builds the manual page's markup in code: a top bar with the translated title, subtitle and an
 * EN/SV language switch, a table of contents with one button per section, then one card per
 * section listing its topics. All visible text goes through T or the topic labels, both keyed on
 * Lang. Clicking a language button changes Lang and the component renders again, so every string
 * is redrawn in the new language. Each table-of-contents button scrolls the page to the card whose
 * id matches its section.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace SpeakerBoxDesigner.Pages
{
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/manual")]
    public partial class Manual : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "page manual-page");

            // Header with title, subtitle and language switch
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "top-bar");
            __builder.OpenElement(4, "div");
            __builder.OpenElement(5, "h1");
            __builder.AddContent(6, T("manual_title"));
            __builder.CloseElement();
            __builder.AddMarkupContent(7, "\n            ");
            __builder.OpenElement(8, "p");
            __builder.AddAttribute(9, "class", "subtitle");
            __builder.AddContent(10, T("manual_subtitle"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(11, "\n        ");
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "top-bar-controls");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "lang-switch");
            __builder.OpenElement(16, "button");
            // The button for the current language gets the extra "active" class. The SV button
            // below follows the same pattern, so exactly one of the two is marked.
            __builder.AddAttribute(17, "class", Lang == "en" ? "lang-btn active" : "lang-btn");
            __builder.AddAttribute(18, "type", "button");
            // The callback is bound to this component, so after the handler sets Lang the
            // component re-renders. That render then triggers OnAfterRenderAsync, which passes the
            // new language on to the browser.
            __builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Lang = "en"; }));
            __builder.AddContent(20, "EN");
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\n                ");
            __builder.OpenElement(22, "button");
            __builder.AddAttribute(23, "class", Lang == "sv" ? "lang-btn active" : "lang-btn");
            __builder.AddAttribute(24, "type", "button");
            __builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Lang = "sv"; }));
            __builder.AddContent(26, "SV");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(27, "\n\n    ");

            // Table of contents
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "class", "card");
            __builder.OpenElement(30, "h2");
            __builder.AddContent(31, T("manual_toc_title"));
            __builder.CloseElement();
            __builder.AddMarkupContent(32, "\n        ");
            __builder.OpenElement(33, "ul");
            __builder.AddAttribute(34, "class", "manual-toc");
            // Sequence numbers are fixed literals, so the same numbers repeat on every pass of
            // this loop and of the card loop below. The diffing keys on source position, not on
            // iteration.
            foreach (Section section in Sections)
            {
                __builder.OpenElement(35, "li");
                __builder.OpenElement(36, "button");
                __builder.AddAttribute(37, "type", "button");
                // The lambda captures the foreach variable. Since C# gives each iteration its own
                // variable, each button scrolls to its own section's Id.
                __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScrollTo(section.Id)));
                __builder.AddContent(39, T(section.TitleKey));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            // One card per section
            foreach (Section section in Sections)
            {
                __builder.OpenElement(40, "div");
                __builder.AddAttribute(41, "class", "card");
                // This id is the target that ScrollTo passes to the browser. It is the same string
                // the matching table-of-contents button uses, so the two stay in step as long as
                // both read section.Id.
                __builder.AddAttribute(42, "id", section.Id);
                __builder.OpenElement(43, "h2");
                __builder.AddContent(44, T(section.TitleKey));
                __builder.CloseElement();
                foreach (Topic topic in section.Topics)
                {
                    __builder.OpenElement(45, "div");
                    __builder.AddAttribute(46, "class", "manual-topic");
                    __builder.OpenElement(47, "h3");
                    // Topic headings come from the inline labels on the Topic record rather than
                    // from the translation table. Any Lang other than "sv" shows the English
                    // label.
                    __builder.AddContent(48, Lang == "sv" ? topic.LabelSv : topic.LabelEn);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(49, "\n                    ");
                    __builder.OpenElement(50, "p");
                    // The body key is built by prefixing the topic key. For example,
                    // "driver_mode_help" is looked up as "manual_driver_mode_help".
                    __builder.AddContent(51, T("manual_" + topic.Key));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }
    }
}
