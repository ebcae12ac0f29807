/*
 * Renders the designer's cards with bunit against the program's own services and checks that input
 * reaches the model, the markup and the recorded JS calls. Each test takes its own circuit from
 * the shared factory. Page renders the designer and waits for its first result. Until, GoTo and
 * Rerun then drive it while background calculations keep re-rendering it. The tool cards are
 * rendered alone on a fresh project, and downloads and charts are read back from the JS
 * invocations that loose interop records.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Tests;

/// <summary>The cards rendered with bunit on the services as Program.cs registers them.</summary>
public class CardTests : IClassFixture<AppFactory>
{
    /// <summary>
    /// One factory serves the whole class, so every test shares one host and one temporary data
    /// folder, and with it the saved presets.
    /// </summary>
    private readonly AppFactory _factory;
    public CardTests(AppFactory factory) => _factory = factory;

    /// <summary>
    /// Each call builds a new context that the caller owns and must dispose.
    /// </summary>
    private BunitContext Circuit() => _factory.Circuit();

    /// <summary>
    /// Upper bound for every wait on a re-render or a background calculation.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

    /// <summary>The designer page, the cards' host, in a circuit of its own once it has calculated.</summary>
    private (BunitContext Ctx, IRenderedComponent<Pages.Index> Cut, SpeakerProject Design) Page()
    {
        var ctx = Circuit();
        var cut = ctx.Render<Pages.Index>();
        // The project is taken once, so the tests go on watching this same object while the page
        // recalculates it.
        var design = ctx.Services.GetRequiredService<DesignWorkspace>().CurrentProject;
        // Waiting for the first result gives each test a calculated design and gives Rerun a
        // result to compare against.
        cut.WaitForAssertion(() => Assert.NotNull(design.Result), Wait);
        return (ctx, cut, design);
    }

    /// <summary>Repeats <paramref name="act"/> until <paramref name="done"/> holds: an event may land before a
    /// background calculation's re-render shows its effect. Each try finds and acts in one go on the
    /// renderer's thread, so no re-render takes the handler away in between.</summary>
    internal static void Until(IRenderedComponent<Pages.Index> cut, Func<bool> done, Action act)
    {
        // The condition is checked before each try, so an action whose effect has already landed
        // never runs again; tries are 100 ms apart.
        for (var end = DateTime.UtcNow + Wait; !done(); Thread.Sleep(100))
        {
            Assert.True(DateTime.UtcNow < end, "the page did not answer");
            // Runs the action on the renderer's dispatcher and blocks until it finishes, so the
            // element it finds is still the one it clicks.
            cut.InvokeAsync(act).GetAwaiter().GetResult();
        }
    }

    /// <summary>Shows the card of <paramref name="section"/> through the sidebar.</summary>
    internal static void GoTo(IRenderedComponent<Pages.Index> cut, string section) => Until(cut,
        () => cut.Find("#section-" + section).GetAttribute("style") == "",
        () => cut.FindAll(".sidebar-nav-item").First(i => i.TextContent.Contains(Translations.Get("en", "nav_" + section))).Click());

    /// <summary>Waits until <paramref name="design"/>'s result is a new one.</summary>
    private static SimulationResult Rerun(IRenderedComponent<Pages.Index> cut, SpeakerProject design, SimulationResult? before)
    {
        // Passes once a result is present and differs from the one before; a null before accepts
        // any result.
        cut.WaitForAssertion(() => Assert.True(design.Result is { } r && r != before), Wait);
        return design.Result!;
    }

    /// <summary>
    /// A new, unsaved project with every section reported open, so each tool's body is rendered.
    /// </summary>
    private static IRenderedComponent<ToolsCard> RenderTools(BunitContext ctx) =>
        ctx.Render<ToolsCard>(p => p
            .Add(c => c.Design, new SpeakerProject())
            .Add(c => c.DesignName, "Design 1")
            .Add(c => c.IsSectionCollapsed, (Func<string, bool>)(_ => false)));

    /// <summary>
    /// Matches the trimmed button text against the English translation; scope is a CSS prefix, and
    /// an empty one searches the whole card.
    /// </summary>
    private static IElement Button<T>(IRenderedComponent<T> cut, string key, string scope = "") where T : IComponent =>
        cut.FindAll(scope + " button").First(b => b.TextContent.Trim() == Translations.Get("en", key));

    [Fact]
    public void ToolsCalculatorsAnswerForTheInput()
    {
        using var ctx = Circuit();
        var cut = RenderTools(ctx);
        var tools = ctx.Services.GetRequiredService<DesignWorkspace>().Tools;

        // Lobing: the chart follows the driver spacing.
        string Lobing() => cut.Find(".lobing-chart-wrap").InnerHtml;
        // The chart markup before the change is the baseline that the new spacing must alter.
        string before = Lobing();
        cut.Find("#tool-lobing + .subgroup-body input").Change("30");
        Assert.Equal(30.0, tools.LobingSpacingCm);
        Assert.NotEqual(before, Lobing());

        // Slot port: 40 L tuned to 30 Hz through one 5 × 20 cm slot. The Helmholtz length
        // c²A/(4π²fb²V) is 83 cm before the end correction shortens it.
        Button(cut, "tools_slotport_calculate_btn", "#tool-slotport + .subgroup-body").Click();
        // Assert.NotNull hands back the value, so the checks below read the result itself.
        var slot = Assert.NotNull(tools.SlotPortCalcResult);
        // The upper bound is the uncorrected Helmholtz length, and the lower bound leaves room for
        // the end correction.
        Assert.InRange(slot.LengthCm, 55, 83);
        // The card shows the length to one decimal followed by cm.
        Assert.Contains(slot.LengthCm.ToString("0.0") + " cm", cut.Find("#tool-slotport + .subgroup-body").TextContent);

        // Baffle step on a 30 cm baffle: a shelf in the hundreds of hertz, an inductor and a
        // resistor, drawn as a schematic.
        Button(cut, "tools_bsc_calculate_btn", "#tool-bsc + .subgroup-body").Click();
        var bsc = Assert.NotNull(tools.BaffleStepCalcResult);
        Assert.InRange(bsc.Item1, 150, 700);
        Assert.True(bsc.Item2 > 0 && bsc.Item3 > 0);
        Assert.Contains("mH", cut.Find("#tool-bsc + .subgroup-body .schematic-wrap svg").TextContent);
    }

    [Fact]
    public void BoxBuilderGivesACutListAndItsExports()
    {
        using var ctx = Circuit();
        var cut = RenderTools(ctx);

        // The cut list table has a row for the front panel.
        Assert.Contains(cut.FindAll("tr"), r => r.TextContent.Contains(Translations.Get("en", "tools_boxbuild_panel_front")));
        // The woofer's cut-out is worked out from its Sd, not listed as unknown.
        Assert.True(ctx.Services.GetRequiredService<DesignWorkspace>().Tools.ToolsScratchBoxGeometry.CutoutDiameterCm > 0);
        // No warning names the driver row, so its cut-out counts as known.
        Assert.DoesNotContain(cut.FindAll(".warning"), w => w.TextContent.Contains(Translations.Get("en", "tools_boxbuild_row_driver")));

        Button(cut, "boxbuild_export_cutlist").Click();
        Button(cut, "boxbuild_export_dxf").Click();
        Button(cut, "boxbuild_export_pdf").Click();

        // Every saveText call, with the file name first and the content second; Single requires
        // exactly one CSV and one DXF.
        var texts = ctx.JSInterop.Invocations["downloadInterop.saveText"];
        var csv = texts.Single(i => ((string)i.Arguments[0]!).EndsWith(".csv"));
        Assert.StartsWith("part,width_cm,height_cm,thickness_cm,quantity", (string)csv.Arguments[1]!);
        Assert.Contains("net_volume_l", (string)csv.Arguments[1]!);
        var dxf = texts.Single(i => ((string)i.Arguments[0]!).EndsWith(".dxf"));
        Assert.Contains("ENTITIES", (string)dxf.Arguments[1]!);
        var pdf = ctx.JSInterop.Invocations["downloadInterop.saveBase64"].Single();
        // The PDF goes through saveBase64, and its decoded bytes must open with the PDF header.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String((string)pdf.Arguments[1]!)));
    }

    [Fact]
    public void ATypedCutoutSurvivesTheNextRender()
    {
        var (ctx, cut, design) = Page();
        using var _ = ctx;
        GoTo(cut, "enclosure");
        // The box subgroup starts closed, and more than 20 fields show only once it has opened.
        Until(cut, () => cut.FindAll("#section-enclosure .field").Count > 20,
            () => cut.FindAll("#section-enclosure [aria-expanded]").First(h => h.TextContent.Contains(Translations.Get("en", "enclosure_box_title"))).Click());
        // Finds a field by the start of its label, since labels may carry more text after the
        // translated key.
        IElement Input(string key) => cut.FindAll("#section-enclosure .field")
            .First(f => f.QuerySelector("label")?.TextContent.Trim().StartsWith(Translations.Get("en", key)) == true).QuerySelector("input")!;
        // Makes sure that typing 19 is a real change.
        Assert.NotEqual(19.0, design.BoxGeometry.CutoutDiameterCm);

        cut.InvokeAsync(() => Input("tools_boxbuild_cutout").Change("19")).GetAwaiter().GetResult();
        cut.InvokeAsync(() => Input("tools_boxbuild_driver_depth").Change("9")).GetAwaiter().GetResult();
        // Forces a re-render, so the assertion checks that the typed values outlive it.
        cut.Render();
        Assert.Equal((19.0, 9.0), (design.BoxGeometry.CutoutDiameterCm, design.BoxGeometry.DriverDepthCm));

        // Flush ticked while the frame thickness is unset rebates the driver by the thickness typed next.
        cut.InvokeAsync(() => Input("tools_boxbuild_flush").Change(true)).GetAwaiter().GetResult();
        cut.InvokeAsync(() => Input("tools_boxbuild_frame_thickness").Change("0.6")).GetAwaiter().GetResult();
        // The rebate takes the typed frame thickness.
        Assert.Equal(0.6, design.BoxGeometry.DriverRebateCm);
    }

    [Fact]
    public void TsParametersFromAnImpedanceFileAreSavedAsAPreset()
    {
        // The impedance of a driver with Re 6 Ω, fs 40 Hz, Qms 4 and Qes 0.4.
        var zma = new StringBuilder();
        // Steps by 2 % from 10 Hz to 1000 Hz, which gives about 233 points on a log scale.
        for (double f = 10; f <= 1000; f *= 1.02)
        {
            // x = Qms(f/fs − fs/f) with Qms 4 and fs 40; it is zero at 40 Hz.
            double x = 4 * (f / 40 - 40 / f);
            // Re plus a resonance of Re·Qms/Qes = 6·4/0.4 = 60 Ω, so the magnitude peaks at 66 Ω
            // at fs.
            var z = 6 + 60 / new Complex(1, x);
            // Invariant culture keeps the decimal point; each row is frequency, magnitude and
            // phase in degrees.
            zma.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"{f:0.###} {z.Magnitude:0.####} {z.Phase * 180 / Math.PI:0.###}"));
        }

        using var ctx = Circuit();
        var cut = ctx.Render<TsFromImpedanceTool>();
        // The file name without its extension becomes the preset name that Load looks up below.
        cut.FindComponents<InputFile>()[0].UploadFiles(InputFileContent.CreateFromText(zma.ToString(), "fitted woofer.zma"));
        // Re as read off the data sheet.
        cut.Find("input[type=number]").Change("6");
        Button(cut, "tsimp_save_btn").Click();

        var driver = ctx.Services.GetRequiredService<PresetService>().Load("fitted woofer")?.Driver;
        Assert.NotNull(driver);
        Assert.InRange(driver.Fs, 39, 41);
        // Qts = Qms·Qes/(Qms+Qes) = 1.6/4.4 ≈ 0.364, which sits inside this range.
        Assert.InRange(driver.Qts, 0.34, 0.39);
        Assert.Contains(ctx.Services.GetRequiredService<DesignWorkspace>().DriverCard.PresetSummaries,
            s => s.Name == "fitted woofer");
    }

    [Fact]
    public void PresetLoadsIntoTheSelectedRoleFromThePicker()
    {
        // A copy of the default driver with fs raised by half, so loading it changes the design
        // visibly.
        var driver = new SpeakerProject().Driver.Clone();
        driver.Name = "Picked woofer";
        driver.Fs *= 1.5;
        // Saved through the factory's services before the page renders, so the picker lists it.
        _factory.Services.GetRequiredService<PresetService>().Save(new DesignPreset { Name = "Picked woofer", Driver = driver });

        var (ctx, cut, design) = Page();
        using var _ = ctx;
        var before = design.Result;
        // Opens the preset search in the driver section until its rows appear.
        Until(cut, () => cut.FindAll(".preset-row").Count > 0, () => Button(cut, "preset_search_toggle_show", "#section-driver").Click());
        // Clicks that row's load button until the driver has taken the preset's name.
        Until(cut, () => design.Driver.Name == "Picked woofer",
            () => cut.FindAll(".preset-row").First(r => r.TextContent.Contains("Picked woofer")).QuerySelector(".preset-load-btn")!.Click());
        Assert.Equal(driver.Fs, design.Driver.Fs);
        Rerun(cut, design, before);
    }

    [Fact]
    public void TwoWayNetworkModeSeedsItsNetworksAndReruns()
    {
        var (ctx, cut, design) = Page();
        using var _ = ctx;
        var cx = design.TwoWayCrossover;
        var before = design.Result;
        // The second crossover-mode radio in the driver section turns the two-way crossover on.
        Until(cut, () => cx.Enabled, () => cut.FindAll("#section-driver input[name=xo-mode]")[1].Change(true));
        before = Rerun(cut, design, before);

        GoTo(cut, "crossover");
        // Switching to Network seeds both networks with elements, as the next two lines check.
        Until(cut, () => cx.Mode == CrossoverMode.Network, () => cut.Find("#section-crossover select").Change(nameof(CrossoverMode.Network)));
        Assert.NotEmpty(cx.WooferNetwork.Elements);
        Assert.NotEmpty(cx.TweeterNetwork.Elements);
        Rerun(cut, design, before);
    }

    [Fact]
    public void RoomPlacementChangeRerunsTheRoomResponse()
    {
        var (ctx, cut, design) = Page();
        using var _ = ctx;
        var room = ctx.Services.GetRequiredService<DesignWorkspace>().CurrentRoom;
        GoTo(cut, "room");
        // The calculation options and the sensitivity check stand in every mode, None too.
        Until(cut, () => cut.FindAll("#section-room .subgroup-header h2").Any(h => h.TextContent == Translations.Get("en", "room_group_sens")),
            () => cut.Find("#section-room input[name=roomMode][value=none]").Change(true));
        // The full mode turns on the room gain.
        Until(cut, () => room.RoomGain.Enabled, () => cut.Find("#section-room input[name=roomMode][value=full]").Change(true));

        // The room response goes to its chart as the series drawn.
        var drawn = () => ctx.JSInterop.Invocations["chartInterop.renderChart"]
            .Where(i => (string)i.Arguments[0]! == "roomResponseChart").Select(i => JsonSerializer.Serialize(i.Arguments[1])).ToList();
        cut.WaitForAssertion(() => Assert.NotEmpty(drawn()), Wait);
        // The latest drawing before the move is the baseline.
        string first = drawn()[^1];

        string Listener() => Translations.Get("en", "room_group_listener");
        // Opens the listener subgroup by clicking its header.
        Until(cut, () => cut.FindAll("#section-room .subgroup-open h2").Any(h => h.TextContent == Listener()),
            () => cut.FindAll("#section-room .subgroup-header h2").First(h => h.TextContent == Listener()).ParentElement!.Click());
        double x = room.Placement.ListenerXCm + 60;
        // The listener's first number input is its X position; the value is typed in invariant
        // form so the input parses it.
        Until(cut, () => room.Placement.ListenerXCm == x, () => cut.FindAll("#section-room .subgroup-open h2")
            .First(h => h.TextContent == Listener()).ParentElement!.NextElementSibling!.QuerySelector("input[type=number]")!
            .Change(x.ToString(CultureInfo.InvariantCulture)));
        // The latest drawing must differ once the listener has moved by 60 cm.
        cut.WaitForAssertion(() => Assert.NotEqual(first, drawn()[^1]), Wait);
    }
}
