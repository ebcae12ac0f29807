using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using static SpeakerBoxDesigner.Tests.CardTests;

namespace SpeakerBoxDesigner.Tests;

/// <summary>The page with every card opened, and the manual, show text for every translation key they ask for.</summary>
public class TextTests : IClassFixture<AppFactory>
{
    private static readonly Regex KeyLike = new("^[a-z][a-z0-9]*(_[A-Za-z0-9]+)+$");
    private readonly AppFactory _factory;
    public TextTests(AppFactory factory) => _factory = factory;

    private BunitContext Circuit() => _factory.Circuit();

    /// <summary>Words of the text nodes and the whole values of the shown attributes that look like a
    /// translation key English has no text for: Get returned the key itself.</summary>
    private static IEnumerable<string> RawKeys(string markup)
    {
        var doc = new HtmlParser().ParseDocument(markup);
        var texts = doc.Descendants<IText>().SelectMany(t => t.Data.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Select(w => w.Trim(':', ',', '.', ';', '(', ')', '…'))
            .Concat(doc.All.SelectMany(e => e.Attributes)
                .Where(a => a.Name is "title" or "placeholder" or "aria-label" or "alt" || a.Name.StartsWith("data-"))
                .Select(a => a.Value.Trim()));
        return texts.Where(t => KeyLike.IsMatch(t) && !Translations.All["en"].ContainsKey(t));
    }

    [Fact]
    public void EveryCardOpenedAndTheManualShowNoRawKey()
    {
        var raw = new SortedSet<string>();
        using var ctx = Circuit();
        var cut = ctx.Render<Pages.Index>();
        var ws = ctx.Services.GetRequiredService<DesignWorkspace>();
        cut.WaitForAssertion(() => Assert.NotNull(ws.CurrentProject.Result), TimeSpan.FromSeconds(60));
        void Scan() => raw.UnionWith(RawKeys(cut.Markup));

        // Opens every collapsed group, "show" toggle and "advanced" box of a card, then reads it.
        var showTexts = Translations.All["en"].Where(t => t.Key.EndsWith("_show")).Select(t => t.Value).ToHashSet();
        var advancedTexts = Translations.All["en"].Where(t => t.Key.EndsWith("_advanced_toggle")).Select(t => t.Value).ToList();
        void OpenAll(string section)
        {
            string scope = "#section-" + section;
            if (section != "results") GoTo(cut, section);
            // Each opener is found and clicked in one go on the renderer's thread, see Until.
            bool OpenOne()
            {
                var closed = cut.FindAll(scope + " [aria-expanded=false]").Concat(cut.FindAll(scope + " button").Where(b => showTexts.Contains(b.TextContent.Trim())))
                    .Concat(cut.FindAll(scope + " label").Where(l => advancedTexts.Any(l.TextContent.Contains)).Select(l => l.QuerySelector("input[type=checkbox]:not([checked])")!).Where(c => c != null))
                    .FirstOrDefault();
                if (closed is null) return false;
                if (closed.TagName == "INPUT") closed.Change(true); else closed.Click();
                return true;
            }
            for (int i = 0; i < 40 && cut.InvokeAsync(OpenOne).GetAwaiter().GetResult(); i++) { }
            Scan();
        }
        void Select(string selector, string value) => Until(cut, () => cut.Find(selector).GetAttribute("value") == value, () => cut.Find(selector).Change(value));

        // The results card renders while hidden too: opened first, it is read with every design below.
        Until(cut, () => cut.Find("#section-results").GetAttribute("style") == "", () => cut.Find(".sidebar-nav-item-results").Click());
        OpenAll("results");
        foreach (var type in Enum.GetNames<EnclosureType>())
        {
            GoTo(cut, "enclosure");
            Select("#section-enclosure select", type);
            OpenAll("enclosure");
        }
        for (int mode = 0; mode < 3; mode++)
        {
            GoTo(cut, "driver");
            Until(cut, () => cut.FindAll("#section-driver input[name=xo-mode]")[mode].HasAttribute("checked"),
                () => cut.FindAll("#section-driver input[name=xo-mode]")[mode].Change(true));
            OpenAll("driver");
            OpenAll("crossover");
            if (mode > 0)
                foreach (var xo in Enum.GetNames<CrossoverMode>())
                {
                    Select("#section-crossover select", xo);
                    OpenAll("crossover");
                }
        }
        GoTo(cut, "room");
        Until(cut, () => ws.CurrentRoom.RoomGain.Enabled, () => cut.Find("#section-room input[name=roomMode][value=full]").Change(true));
        OpenAll("room");
        OpenAll("tools");

        raw.UnionWith(RawKeys(ctx.Render<Pages.Manual>().Markup));
        Assert.True(raw.Count == 0, "raw keys: " + string.Join(", ", raw));
    }
}
