/*
 * Renders the designer page in bUnit circuits and drives it the way a user would. It covers
 * calculation on load and on demand; designs and rooms being added, duplicated and removed; undo
 * and redo; sessions loaded through ?d= or ?s=; the driver and box calculators; baffle step
 * correction; room plan callbacks; chart drawing; exports and measurement import; and language and
 * theme. Page bundles a circuit, the rendered Index and its workspace. Its Until repeats a click
 * until the expected state appears, since many effects follow a background calculation. JS effects
 * are checked through the invocations bUnit records.
 */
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

    /// <summary>
    /// Disposing a Page disposes its circuit, which every test does through using.
    /// </summary>
    private sealed class Page : IDisposable
    {
        public required BunitContext Context { get; init; }
        public required IRenderedComponent<Pages.Index> Cut { get; init; }
        public required DesignWorkspace Workspace { get; init; }
        public void Dispose() => Context.Dispose();
        /// <summary>
        /// Finds a button by its English text. First throws while the button is not rendered yet,
        /// and Until absorbs that throw.
        /// </summary>
        public IElement Button(string key) => Cut.FindAll("button").First(b => b.TextContent.Trim() == Translations.Get("en", key));
        /// <summary>Shows the card of <paramref name="section"/> (only the shown card renders).</summary>
        public void Section(string section) => Until(() => Cut.Find("#section-" + section).GetAttribute("style") == "",
            () => Cut.FindAll(".sidebar-nav-item").First(n => n.TextContent.Contains(Translations.Get("en", "nav_" + section))).Click());
        /// <summary>Opens menu <paramref name="menu"/> (0 design, 1 room) and clicks its <paramref name="key"/> item
        /// until <paramref name="done"/> holds.</summary>
        public void InMenu(int menu, string key, Func<bool> done) => Until(done, () =>
        {
            // The first rounds open the chosen context menu. Once a panel is open, the item is
            // clicked inside it.
            if (Cut.FindAll(".context-menu-panel").Count == 0) Cut.FindAll(".context-menu-btn")[menu].Click();
            else Cut.Find(".context-menu-panel").QuerySelectorAll("button").First(b => b.TextContent.Trim() == Translations.Get("en", key)).Click();
        });
        /// <summary>
        /// Clicks the toggle until at least one element matches panel.
        /// </summary>
        public void OpenMenu(string panel, Func<IElement> toggle) => Until(() => Cut.FindAll(panel).Count > 0, () => toggle().Click());

        /// <summary>Repeats <paramref name="act"/> until <paramref name="done"/> holds (some effects follow a
        /// background calculation).</summary>
        public void Until(Func<bool> done, Action act)
        {
            // done is checked before each round, so an already-true condition clicks nothing.
            // Rounds are 100 ms apart, and the loop fails after 60 s.
            for (var end = DateTime.UtcNow + Wait; !done(); Thread.Sleep(100))
            {
                Assert.True(DateTime.UtcNow < end, "the page did not answer");
                // Find and click with no render in between; an element a re-render has just
                // replaced is looked up again on the next round.
                try { Cut.InvokeAsync(act).Wait(); }
                catch (AggregateException e) when (e.InnerException is InvalidOperationException) { }
            }
        }
        public void ResultsSettings()
        {
            // The settings group is found by its heading and expanded through its parent's
            // aria-expanded. The heading is looked up again each round.
            var header = () => Cut.FindAll("h2").First(h => h.TextContent == Translations.Get("en", "results_settings_group")).ParentElement!;
            Until(() => header().GetAttribute("aria-expanded") == "true", () => header().Click());
        }
        /// <summary>
        /// Waits up to 60 s for the current design to have a result.
        /// </summary>
        public void Calculated() => Cut.WaitForAssertion(() => Assert.NotNull(Workspace.CurrentProject.Result), Wait);
    }

    private Page Open(string uri = "/")
    {
        var context = _factory.Circuit();
        context.Services.GetRequiredService<NavigationManager>().NavigateTo(uri);
        var cut = context.Render<Pages.Index>();
        return new Page { Context = context, Cut = cut, Workspace = context.Services.GetRequiredService<DesignWorkspace>() };
    }

    /// <summary>
    /// Gzips the JSON and writes it as base64 with '+' as '-', '/' as '_' and no '=' padding, the
    /// form given to the ?d= parameter.
    /// </summary>
    private static string Encoded(string json)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output usable. The gzip stream is closed by its own using before
        // ToArray, so its trailer is in the buffer.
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
        // After the first calculation, the design's stored smoothing fraction must equal the
        // results setting.
        Assert.Equal(page.Workspace.Results.SplSmoothingFractionOfOctave, page.Workspace.CurrentProject.ResultSmoothingFraction);

        page.Workspace.CurrentProject.Driver.Fs *= 1.5;
        // Fs goes up by half. Calculate is clicked until a new result object replaces the first,
        // and its F3 must then differ.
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
        // The design menu must be open for the name input to exist.
        page.OpenMenu(".context-menu-panel", () => page.Cut.FindAll(".context-menu-btn")[0]);
        page.Until(() => projects[0].Name == "Main", () => page.Cut.Find(".design-name-input").Change("Main"));
        page.InMenu(0, "design_add", () => projects.Count == 2);
        // Adding selects the new design at index 1. Duplicating selects the copy at index 2, a
        // separate object.
        Assert.Equal(1, page.Workspace.CurrentProjectIndex);
        page.InMenu(0, "design_duplicate", () => projects.Count == 3);
        Assert.NotSame(projects[1], projects[2]);
        Assert.Equal(2, page.Workspace.CurrentProjectIndex);
        page.InMenu(0, "design_remove", () => projects.Count == 2);
        page.InMenu(0, "design_remove", () => projects.Count == 1);
        var last = projects[0];
        // With one design left, remove still acts, but it leaves exactly one design, a different
        // object from the one removed.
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
        // With one room left, the room menu's remove item is disabled.
        Assert.True(page.Button("design_remove").HasAttribute("disabled"));
    }

    [Fact]
    public void UndoAndRedoRestoreAnEdit()
    {
        using var page = Open();
        page.Calculated();
        var undo = () => page.Cut.Find("button[data-undo]");
        // Undo starts disabled, before there is any history.
        page.Cut.WaitForAssertion(() => Assert.True(undo().HasAttribute("disabled")), Wait);
        Thread.Sleep(1500); // the first snapshot becomes the history baseline
        page.OpenMenu(".context-menu-panel", () => page.Cut.FindAll(".context-menu-btn")[0]);
        page.Until(() => page.Workspace.CurrentProject.Name == "Edited", () => page.Cut.Find(".design-name-input").Change("Edited"));
        page.Cut.WaitForAssertion(() => Assert.False(undo().HasAttribute("disabled")), Wait);

        // Undo is clicked until the name leaves "Edited", then redo until it comes back.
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
            // Save session calls downloadInterop.saveText once, with a file name ending in ".sbd"
            // and the session JSON.
            page.Until(() => page.Context.JSInterop.Invocations["downloadInterop.saveText"].Count > 0, () => page.Button("session_save_btn").Click());
            var save = page.Context.JSInterop.Invocations["downloadInterop.saveText"].Single();
            Assert.EndsWith(".sbd", (string)save.Arguments[0]!);
            json = (string)save.Arguments[1]!;
        }
        // The saved JSON goes back in through ?d= in the Encoded form, and "&file=1" makes the
        // page report it as a loaded file.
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
        // The share service stores the JSON and returns the id used in ?s=.
        string id = _factory.Services.GetRequiredService<SharedLinkService>().Save(json);
        using (var shared = Open("/?s=" + id))
        {
            shared.Calculated();
            Assert.Equal("Shared design", shared.Workspace.CurrentProject.Name);
            Assert.Equal(Translations.Get("en", "share_link_loaded_status"), shared.Workspace.StatusMessage);
        }
        // An id the service doesn't know gives the invalid-link status, checked without waiting
        // for a calculation.
        using var unknown = Open("/?s=nosuchid");
        Assert.Equal(Translations.Get("en", "share_link_invalid_status"), unknown.Workspace.StatusMessage);
    }

    [Fact]
    public void TsCalculatorFillsAMissingParameter()
    {
        using var page = Open();
        page.Calculated();
        var card = page.Workspace.DriverCard;
        // The driver fields and the calculator are toggled open. Qes and Qms are then set directly
        // on the card.
        page.Until(() => card.ShowDriverFields, () => page.Button("driver_fields_toggle_show").Click());
        page.Until(() => card.ShowCalculator, () => page.Button("calc_toggle_show").Click());
        card.CalcQes = 0.4;
        card.CalcQms = 4;
        page.Until(() => card.CalcResult != null, () => page.Button("calc_calculate_btn").Click());
        // Qts = Qes·Qms/(Qes + Qms) = 0.4·4/4.4 ≈ 0.364.
        Assert.Equal(0.4 * 4 / 4.4, card.CalcQts!.Value, 3);
    }

    [Fact]
    public void SealedBoxCalculatorIsAppliedAndVentedSuggestionsAreOffered()
    {
        using var page = Open();
        page.Calculated();
        var card = page.Workspace.EnclosureCard;
        var design = page.Workspace.CurrentProject;
        // Two drivers per box, set before the box calculator runs.
        design.Enclosure.DriversPerBox = 2;
        page.Section("enclosure");
        page.Until(() => card.ShowBoxCalculator, () => page.Button("boxcalc_toggle_show").Click());
        page.Until(() => card.BoxCalcSuggestedVb != null, () => page.Button("boxcalc_calculate_btn").Click());
        // Applying closes the calculator and writes the suggested volume rounded to one decimal
        // place.
        page.Until(() => !card.ShowBoxCalculator, () => page.Button("boxcalc_apply_btn").Click());
        Assert.Equal(Math.Round(card.BoxCalcSuggestedVb!.Value, 1), design.Enclosure.BoxVolumeLiters);
        // The suggested box gives the target Qtc with both drivers in it.
        page.Cut.WaitForAssertion(() => Assert.Equal(card.BoxCalcTargetQtc, design.Result!.Qtc, 2), Wait);

        // The page itself is the enclosure card host. With Qts lowered to 0.3, both vent
        // suggestions must be offered.
        var host = (SpeakerBoxDesigner.Shared.IEnclosureCardHost)page.Cut.Instance;
        page.Workspace.CurrentProject.Driver.Qts = 0.3;
        Assert.NotNull(host.VentKeele);
        Assert.NotNull(host.VentOhman);
    }

    [Fact]
    public void BaffleStepCorrectionHasItsParts()
    {
        using var page = Open();
        page.Calculated();
        var design = page.Workspace.CurrentProject;
        design.BaffleStep.Enabled = true;
        design.BaffleStep.CorrectionEnabled = true;
        var host = (SpeakerBoxDesigner.Shared.IEnclosureCardHost)page.Cut.Instance;
        // The correction returns its frequency, resistor, inductor and a response function. The
        // frequency must equal the host's target, and the response must be lower at 20 Hz than at
        // 10 kHz.
        var (frequencyHz, resistorOhms, inductorMh, response) = host.DesignBaffleStepCorrection(design)!.Value;
        Assert.Equal(host.DesignBaffleStepTargetFrequencyHz(design), frequencyHz);
        Assert.True(resistorOhms > 0 && inductorMh > 0);
        Assert.True(response(20) < response(10000));
    }

    [Fact]
    public void RoomPlanCallbacksMoveACornerAndASpeaker()
    {
        using var page = Open();
        page.Calculated();
        var room = page.Workspace.CurrentRoom;
        // Corners are passed as JSON objects with x and y, and the first one is moved 50 cm in x.
        var corners = room.RoomGain.Polygon.Vertices.Select(v => new { x = v.XCm, y = v.YCm }).ToList();
        corners[0] = new { x = corners[0].x + 50, y = corners[0].y };
        page.Cut.InvokeAsync(() => page.Cut.Instance.OnPolygonVerticesChanged(System.Text.Json.JsonSerializer.Serialize(corners))).Wait();
        Assert.Equal(corners[0].x, room.RoomGain.Polygon.Vertices[0].XCm);

        var (minX, maxX, minY, maxY) = room.RoomGain.Polygon.BoundingBoxCm();
        // The speaker is moved 10 cm past the centre of the footprint's bounding box on both axes,
        // and the placement must hold those exact values.
        double x = (minX + maxX) / 2 + 10, y = (minY + maxY) / 2 + 10;
        page.Cut.InvokeAsync(() => page.Cut.Instance.OnPolygonMarkerMoved("speaker", x, y)).Wait();
        Assert.Equal((x, y), (room.Placement.SpeakerXCm, room.Placement.SpeakerYCm));
    }

    [Fact]
    public void MiniStatsShowTheF3()
    {
        using var page = Open();
        page.Calculated();
        // F3 is shown formatted "0.#" and followed by " Hz".
        page.Cut.WaitForAssertion(() => Assert.Contains(
            page.Workspace.CurrentProject.Result!.F3.ToString("0.#") + " Hz", page.Cut.Find(".mini-stats-items").TextContent), Wait);
    }

    [Fact]
    public void ComparedDesignIsDrawnInTheSplChart()
    {
        using var page = Open();
        page.Calculated();
        var ws = page.Workspace;
        page.OpenMenu(".context-menu-panel", () => page.Cut.FindAll(".context-menu-btn")[0]);
        page.Until(() => ws.Projects[0].Name == "Reference", () => page.Cut.Find(".design-name-input").Change("Reference"));
        page.InMenu(0, "design_add", () => ws.Projects.Count == 2);
        page.Calculated();
        // The compare checkbox is the one whose parent text contains "Reference". Ticking it must
        // bring that name into an splChart render.
        page.Until(() => ws.Projects[0].CompareInResults, () =>
            page.Cut.FindAll("input[type=checkbox]").First(c => c.ParentElement!.TextContent.Contains("Reference")).Change(true));
        page.Cut.WaitForAssertion(() => Assert.Contains(page.Context.JSInterop.Invocations["chartInterop.renderChart"],
            i => (string)i.Arguments[0]! == "splChart" && System.Text.Json.JsonSerializer.Serialize(i.Arguments[1]).Contains("Reference")), Wait);
    }

    [Fact]
    public void ListeningPositionVariationIsCalculatedForEachSpeakerWhereItStands()
    {
        using var page = Open();
        page.Calculated();
        var placement = page.Workspace.CurrentRoom.Placement;
        page.Workspace.CurrentRoom.RoomGain.Enabled = true;
        (placement.SpeakerCount, placement.ListenerXCm) = (2, 180);
        var host = (SpeakerBoxDesigner.Shared.IRoomCardHost)page.Cut.Instance;
        var results = (SpeakerBoxDesigner.Shared.IResultsCardHost)page.Cut.Instance;
        // Runs the room sensitivity calculator on the dispatcher. It returns the listener curve,
        // which must have one value per frequency and must not be marked stale.
        List<double> Listener()
        {
            page.Cut.InvokeAsync(() => host.RunRoomSensitivityCalculator()).Wait();
            var (frequencies, listener, _) = results.RoomSensitivityRawResult!.Value;
            Assert.Equal(frequencies.Count, listener.Count);
            Assert.False(results.RoomSensitivityIsStale);
            return listener;
        }
        var before = Listener();
        placement.SpeakerX2Cm += 80;
        // Moving the second speaker 80 cm in x must change the listener curve.
        Assert.NotEqual(before, Listener());
    }

    [Fact]
    public void ANewDesignsBackgroundResultIsDrawn()
    {
        using var page = Open();
        page.Calculated();
        // With the room response hidden, only the design's own result can redraw the charts.
        var results = (SpeakerBoxDesigner.Shared.IResultsCardHost)page.Cut.Instance;
        page.Until(() => !results.IsChartVisible("roomresponse"), () => results.ToggleChartVisibility("roomresponse"));
        // The SPL chart's calls in the order made.
        var spl = new List<string>();
        // Records the identifier of every call whose first argument is "splChart". A lock guards
        // the list because the test reads it while the page adds to it. Returning false means the
        // handler only observes and never takes over the call.
        page.Context.JSInterop.SetupVoid(i => { if (i.Arguments.Count > 0 && i.Arguments[0] as string == "splChart") lock (spl) spl.Add(i.Identifier); return false; });
        page.InMenu(0, "design_add", () => page.Workspace.Projects.Count == 2);
        page.Calculated();
        // Adding clears the charts; the new design's result draws them again.
        page.Cut.WaitForAssertion(() => { lock (spl) Assert.Equal(["chartInterop.destroyChart", "chartInterop.renderChart"], spl.TakeLast(2)); }, Wait);
    }

    [Fact]
    public void CalculateBringsAStaleOneSpeakerRoomResponseUpToDate()
    {
        using var page = Open();
        page.Calculated();
        var room = page.Workspace.CurrentRoom;
        var results = (SpeakerBoxDesigner.Shared.IResultsCardHost)page.Cut.Instance;
        page.Section("room");
        // The "full" room mode radio is changed until room gain is enabled. The test then waits
        // for room results that are not stale.
        page.Until(() => room.RoomGain.Enabled, () => page.Cut.Find("#section-room input[name=roomMode][value=full]").Change(true));
        page.Cut.WaitForAssertion(() => Assert.True(results.HasRoomResponseResults && !results.RoomResponseIsStale), Wait);
        // With auto update off, moving the listener leaves the room response stale until Calculate
        // is clicked.
        page.Workspace.Results.AutoUpdate = false;
        room.Placement.ListenerXCm += 60;
        Assert.True(results.RoomResponseIsStale);
        page.Cut.InvokeAsync(() => page.Button("results_calc_btn").Click()).Wait();
        page.Cut.WaitForAssertion(() => Assert.False(results.RoomResponseIsStale), Wait);
    }

    [Fact]
    public void ExportsWriteFrdZmaAndCsv()
    {
        using var page = Open();
        page.Calculated();
        var saves = () => page.Context.JSInterop.Invocations["downloadInterop.saveText"];
        page.ResultsSettings();
        // Each export button is clicked until the save count reaches its place in the list, so the
        // files come in .frd, .zma, .csv order.
        foreach (var (key, count) in new[] { ("export_frd_btn", 1), ("export_zma_btn", 2), ("export_csv_btn", 3) })
            page.Until(() => saves().Count == count, () => page.Button(key).Click());
        int points = page.Workspace.CurrentProject.Result!.FrequencyHz.Count;
        var files = saves().Select(i => ((string)i.Arguments[0]!, (string)i.Arguments[1]!)).ToList();
        Assert.Equal(new[] { ".frd", ".zma", ".csv" }, files.Select(f => Path.GetExtension(f.Item1)));
        // Each file must have at least one non-empty line per frequency point.
        Assert.All(files, f => Assert.True(f.Item2.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length >= points));
    }

    [Fact]
    public void MeasurementOverlayIsDrawnInTheSplChart()
    {
        using var page = Open();
        page.Calculated();
        // Absolute SPL and overlays on the speaker chart are turned on, and the settings group is
        // opened before the file input is looked up.
        page.Workspace.Results.SplChartShowAbsolute = true;
        page.Workspace.Results.MeasurementOverlaysOnSpeakerChart = true;
        page.ResultsSettings();
        page.Cut.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>()
            .UploadFiles(InputFileContent.CreateFromText("20 80\n200 88\n2000 90\n", "nearfield.frd"));
        Assert.Single(page.Workspace.Results.ImportedMeasurements);
        page.Cut.WaitForAssertion(() => Assert.Contains(page.Context.JSInterop.Invocations["chartInterop.renderChart"],
            i => (string)i.Arguments[0]! == "splChart" && System.Text.Json.JsonSerializer.Serialize(i.Arguments[1]).Contains("nearfield")), Wait);
    }

    [Fact]
    public void LanguageAndThemeFollowTheMenu()
    {
        using var page = Open();
        page.Calculated();
        page.OpenMenu(".hamburger-menu-panel", () => page.Cut.Find(".hamburger-btn[aria-label=Menu]"));
        // The second language button is SV. Clicking it must call setLanguage with "sv" and render
        // the Swedish design label.
        page.Until(() => page.Cut.Find(".lang-btn.active").TextContent == "SV", () => page.Cut.FindAll(".lang-btn")[1].Click());
        page.Cut.WaitForAssertion(() => Assert.Contains(page.Context.JSInterop.Invocations["a11yInterop.setLanguage"], i => (string)i.Arguments[0]! == "sv"), Wait);
        Assert.Contains(Translations.Get("sv", "design_label"), page.Cut.Markup);
        // The second theme button must become active and send "light" to themeInterop.setTheme.
        var light = () => page.Cut.FindAll(".theme-btn")[1];
        page.Until(() => light().ClassList.Contains("active"), () => light().Click());
        Assert.Contains(page.Context.JSInterop.Invocations["themeInterop.setTheme"], i => (string)i.Arguments[0]! == "light");
    }
}
