using System.IO.Compression;
using System.Text;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using SpeakerBoxDesigner.Pages;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Tests;

/// <summary>The designer page at "/", rendered with the services as Program.cs registers them.</summary>
public class PageTests : IClassFixture<AppFactory>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    private readonly AppFactory _factory;
    public PageTests(AppFactory factory) => _factory = factory;

    private sealed class Page : IDisposable
    {
        public required BunitContext Context { get; init; }
        public required IRenderedComponent<Pages.Index> Cut { get; init; }
        public required DesignWorkspace Workspace { get; init; }
        public void Dispose() => Context.Dispose();
        public IElement Button(string key) => Cut.FindAll("button").First(b => b.TextContent.Contains(Translations.Get("en", key)));
        /// <summary>Opens menu <paramref name="menu"/> (0 design, 1 room) and clicks its <paramref name="key"/> item
        /// until <paramref name="done"/> holds.</summary>
        public void InMenu(int menu, string key, Func<bool> done) => Until(done, () =>
        {
            if (Cut.FindAll(".context-menu-panel").Count == 0) Cut.FindAll(".context-menu-btn")[menu].Click();
            else Cut.Find(".context-menu-panel").QuerySelectorAll("button").First(b => b.TextContent.Contains(Translations.Get("en", key))).Click();
        });
        public void OpenMenu(string panel, Func<IElement> toggle) => Until(() => Cut.FindAll(panel).Count > 0, () => toggle().Click());

        /// <summary>Repeats <paramref name="act"/> until <paramref name="done"/> holds: a click that lands while a
        /// background calculation re-renders the page finds its handler gone.</summary>
        public void Until(Func<bool> done, Action act)
        {
            for (var end = DateTime.UtcNow + Wait; !done(); Thread.Sleep(100))
            {
                Assert.True(DateTime.UtcNow < end, "the page did not answer");
                act();
            }
        }
        public void Calculated() => Cut.WaitForAssertion(() => Assert.NotNull(Workspace.CurrentProject.Result), Wait);
    }

    private Page Open(string uri = "/")
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        var scope = _factory.Services.CreateScope();
        context.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        context.Services.GetRequiredService<NavigationManager>().NavigateTo(uri);
        var cut = context.Render<Pages.Index>();
        return new Page { Context = context, Cut = cut, Workspace = scope.ServiceProvider.GetRequiredService<DesignWorkspace>() };
    }

    private static string Encoded(string json)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
            gzip.Write(Encoding.UTF8.GetBytes(json));
        return Convert.ToBase64String(output.ToArray()).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    [Fact]
    public void CalculatesOnLoadAndOnCalculateAndFollowsTheDriver()
    {
        using var page = Open();
        page.Calculated();
        var first = page.Workspace.CurrentProject.Result!;
        Assert.NotEmpty(first.FrequencyHz);
        Assert.Equal(page.Workspace.Results.SplSmoothingFractionOfOctave, page.Workspace.CurrentProject.ResultSmoothingFraction);

        page.Workspace.CurrentProject.Driver.Fs *= 1.5;
        page.Until(() => page.Workspace.CurrentProject.Result != first, () => page.Button("results_calc_btn").Click());
        page.Calculated();
        Assert.NotEqual(first.F3, page.Workspace.CurrentProject.Result!.F3);
    }

    [Fact]
    public void DesignsAreAddedDuplicatedRenamedAndRemovedNeverBelowOne()
    {
        using var page = Open();
        page.Calculated();
        var projects = page.Workspace.Projects;
        page.OpenMenu(".context-menu-panel", () => page.Cut.FindAll(".context-menu-btn")[0]);
        page.Until(() => projects[0].Name == "Main", () => page.Cut.Find(".design-name-input").Change("Main"));
        page.InMenu(0, "design_add", () => projects.Count == 2);
        Assert.Equal(1, page.Workspace.CurrentProjectIndex);
        page.InMenu(0, "design_duplicate", () => projects.Count == 3);
        Assert.NotSame(projects[1], projects[2]);
        Assert.Equal(2, page.Workspace.CurrentProjectIndex);
        page.InMenu(0, "design_remove", () => projects.Count == 2);
        page.InMenu(0, "design_remove", () => projects.Count == 1);
        var last = projects[0];
        page.InMenu(0, "design_remove", () => projects[0] != last);
        Assert.Single(projects);
    }

    [Fact]
    public void RoomsAreAddedDuplicatedRenamedAndRemovedNeverBelowOne()
    {
        using var page = Open();
        page.Calculated();
        page.OpenMenu(".context-menu-panel", () => page.Cut.FindAll(".context-menu-btn")[1]);
        page.Until(() => page.Workspace.CurrentRoom.Name == "Den", () => page.Cut.Find(".design-name-input").Change("Den"));
        var ws = page.Workspace;
        page.InMenu(1, "design_add", () => ws.Rooms.Count == 2);
        page.InMenu(1, "design_duplicate", () => ws.Rooms.Count == 3);
        Assert.NotSame(ws.Rooms[1], ws.Rooms[2]);
        page.InMenu(1, "design_remove", () => ws.Rooms.Count == 2);
        page.InMenu(1, "design_remove", () => ws.Rooms.Count == 1);
        page.OpenMenu(".context-menu-panel", () => page.Cut.FindAll(".context-menu-btn")[1]);
        Assert.True(page.Button("design_remove").HasAttribute("disabled"));
    }

    [Fact]
    public void UndoAndRedoRestoreAnEdit()
    {
        using var page = Open();
        page.Calculated();
        var undo = () => page.Cut.Find("button[data-undo]");
        page.Cut.WaitForAssertion(() => Assert.True(undo().HasAttribute("disabled")), Wait);
        Thread.Sleep(1500); // the first snapshot becomes the history baseline
        page.OpenMenu(".context-menu-panel", () => page.Cut.FindAll(".context-menu-btn")[0]);
        page.Until(() => page.Workspace.CurrentProject.Name == "Edited", () => page.Cut.Find(".design-name-input").Change("Edited"));
        page.Cut.WaitForAssertion(() => Assert.False(undo().HasAttribute("disabled")), Wait);

        page.Until(() => page.Workspace.CurrentProject.Name != "Edited", () => undo().Click());
        page.Until(() => page.Workspace.CurrentProject.Name == "Edited", () => page.Cut.Find("button[data-redo]").Click());
    }

    [Fact]
    public void SavedSessionLoadsBackThroughD()
    {
        string json;
        using (var page = Open())
        {
            page.Calculated();
            page.Workspace.CurrentProject.Name = "Saved design";
            page.Workspace.CurrentProject.Driver.Fs = 33;
            page.OpenMenu(".hamburger-menu-panel", () => page.Cut.Find(".hamburger-btn[aria-label=Menu]"));
            page.Until(() => page.Context.JSInterop.Invocations["downloadInterop.saveText"].Count > 0, () => page.Button("session_save_btn").Click());
            var save = page.Context.JSInterop.Invocations["downloadInterop.saveText"].Single();
            Assert.EndsWith(".sbd", (string)save.Arguments[0]!);
            json = (string)save.Arguments[1]!;
        }
        using var loaded = Open("/?d=" + Encoded(json) + "&file=1");
        loaded.Calculated();
        Assert.Equal("Saved design", loaded.Workspace.CurrentProject.Name);
        Assert.Equal(33, loaded.Workspace.CurrentProject.Driver.Fs);
        Assert.Equal(Translations.Get("en", "session_file_loaded_status"), loaded.Workspace.StatusMessage);
    }

    [Fact]
    public void ShareLinkLoadsThroughSAndAnUnknownIdSaysSo()
    {
        string json;
        using (var page = Open())
        {
            page.Calculated();
            page.Workspace.CurrentProject.Name = "Shared design";
            page.OpenMenu(".hamburger-menu-panel", () => page.Cut.Find(".hamburger-btn[aria-label=Menu]"));
            page.Until(() => page.Context.JSInterop.Invocations["downloadInterop.saveText"].Count > 0, () => page.Button("session_save_btn").Click());
            json = (string)page.Context.JSInterop.Invocations["downloadInterop.saveText"].Single().Arguments[1]!;
        }
        string id = _factory.Services.GetRequiredService<SharedLinkService>().Save(json);
        using (var shared = Open("/?s=" + id))
        {
            shared.Calculated();
            Assert.Equal("Shared design", shared.Workspace.CurrentProject.Name);
            Assert.Equal(Translations.Get("en", "share_link_loaded_status"), shared.Workspace.StatusMessage);
        }
        using var unknown = Open("/?s=nosuchid");
        Assert.Equal(Translations.Get("en", "share_link_invalid_status"), unknown.Workspace.StatusMessage);
    }
}
