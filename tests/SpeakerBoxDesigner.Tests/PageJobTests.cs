/*
 * Runs whole user jobs against the rendered Index page, in bUnit circuits made by AppFactory. A
 * session is saved from the menu, posted to /api/session and opened by the returned id. An undone
 * state is recalculated with redo still available. The Chart.js config of the room sensitivity
 * band is checked. Until drives the page by repeating an action on the renderer's dispatcher until
 * a condition holds or 60 s pass.
 */
using System.Text;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Tests;

/// <summary>Page jobs as a user meets them in the browser: a session file through the endpoint, undo and redo.</summary>
public class PageJobTests : IClassFixture<AppFactory>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    private readonly AppFactory _factory;
    public PageJobTests(AppFactory factory) => _factory = factory;

    /// <summary>
    /// Each call makes its own circuit and navigates before rendering, so the page starts at uri.
    /// It returns the workspace from that circuit's own services.
    /// </summary>
    private (BunitContext Context, IRenderedComponent<Pages.Index> Cut, DesignWorkspace Workspace) Open(string uri)
    {
        var context = _factory.Circuit();
        context.Services.GetRequiredService<NavigationManager>().NavigateTo(uri);
        return (context, context.Render<Pages.Index>(), context.Services.GetRequiredService<DesignWorkspace>());
    }

    private static void Until(Func<bool> done, Action act, IRenderedComponent<Pages.Index> cut)
    {
        // done is checked before each try. Tries are 100 ms apart, and the loop fails with "the
        // page did not answer" once 60 s have passed.
        for (var end = DateTime.UtcNow + Wait; !done(); Thread.Sleep(100))
        {
            Assert.True(DateTime.UtcNow < end, "the page did not answer");
            cut.InvokeAsync(act).Wait();
        }
    }

    [Fact]
    public async Task SessionFilePostedToTheEndpointLoadsIntoThePage()
    {
        var (context, cut, workspace) = Open("/");
        using var _ = context;
        cut.WaitForAssertion(() => Assert.NotNull(workspace.CurrentProject.Result), Wait);
        workspace.CurrentProject.Name = "From file";
        workspace.CurrentProject.Driver.Fs = 31;
        // The file the menu's Save session writes.
        Until(() => context.JSInterop.Invocations["downloadInterop.saveText"].Count > 0, () =>
        {
            // The first rounds open the hamburger menu. Once its panel is rendered, the Save
            // session button is clicked, until a download has been asked for.
            if (cut.FindAll(".hamburger-menu-panel").Count == 0) cut.Find(".hamburger-btn[aria-label=Menu]").Click();
            else cut.FindAll("button").First(b => b.TextContent.Trim() == Translations.Get("en", "session_save_btn")).Click();
        }, cut);
        // Argument 1 of saveText is the file text.
        string json = (string)context.JSInterop.Invocations["downloadInterop.saveText"][0].Arguments[1]!;

        var posted = await _factory.CreateClient().PostAsync("/api/session", new StringContent(json, Encoding.UTF8, "application/json"));
        posted.EnsureSuccessStatusCode();
        // The endpoint answers with the stored session's id as plain text.
        string id = await posted.Content.ReadAsStringAsync();

        // With "&file" the page reports the id as a loaded file, so the status is the file-loaded
        // message rather than the share-link one.
        var (loadedContext, loaded, loadedWorkspace) = Open("/?s=" + id + "&file");
        using var __ = loadedContext;
        loaded.WaitForAssertion(() => Assert.NotNull(loadedWorkspace.CurrentProject.Result), Wait);
        Assert.Equal("From file", loadedWorkspace.CurrentProject.Name);
        Assert.Equal(31, loadedWorkspace.CurrentProject.Driver.Fs);
        Assert.Equal(Translations.Get("en", "session_file_loaded_status"), loadedWorkspace.StatusMessage);
    }

    [Fact]
    public void RedoStaysAfterTheUndoneStateIsRecalculated()
    {
        var (context, cut, workspace) = Open("/");
        using var _ = context;
        cut.WaitForAssertion(() => Assert.NotNull(workspace.CurrentProject.Result), Wait);
        Thread.Sleep(1500); // the first snapshot becomes the history baseline
        // The box grows with no calculation, so the recorded step holds a baffle width the next
        // calculation syncs from the box.
        cut.InvokeAsync(() => workspace.CurrentProject.BoxGeometry.ExternalWidthCm += 5).Wait();
        // Each edit is rendered and followed by a 1.5 s sleep, so the two edits land in separate
        // history snapshots.
        cut.Render();
        Thread.Sleep(1500);
        cut.InvokeAsync(() => workspace.CurrentProject.Name = "Edited").Wait();
        cut.Render();
        Thread.Sleep(1500);
        // Undo is clicked until the name is no longer "Edited", which returns to the grown box
        // that was never calculated.
        Until(() => workspace.CurrentProject.Name != "Edited", () => cut.Find("button[data-undo]").Click(), cut);
        Thread.Sleep(2500); // the snapshot after the recalculation
        // Redo must still be enabled after that state is recalculated and snapshotted.
        Assert.False(cut.Find("button[data-redo]").HasAttribute("disabled"));
    }

    [Fact]
    public void RoomSensitivityBandEdgesAreBothDrawn()
    {
        double[] f = [20, 40, 80], low = [70, 72, 74], high = [80, 82, 84];
        // Three frequencies, with one dataset each for low and high and two more copies of low.
        // Only the first two datasets, the band's edges, are checked.
        var config = System.Text.Json.JsonSerializer.SerializeToElement(
            ChartBuilder.RoomSensitivityConfig("SPL", f, low, high, low, low, "Range", "Average", "Listener", []));
        var datasets = config.GetProperty("data").GetProperty("datasets");
        // Chart.js fills nothing towards a hidden dataset, so the band's max edge must stay visible.
        Assert.False(datasets[0].TryGetProperty("hidden", out var hidden) && hidden.GetBoolean());
        // Fill "-1" fills the second dataset towards the one before it, so the band is drawn
        // between the two edges.
        Assert.Equal("-1", datasets[1].GetProperty("fill").GetString());
    }
}
