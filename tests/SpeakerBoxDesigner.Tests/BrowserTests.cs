/*
 * Runs the program on a real loopback port and drives it in headless Chromium through Playwright,
 * checking that the SPL chart, the room plan and side view, the cabinet 3-D view and the room
 * response chart get drawn. Page errors and console errors go into one list. The Until helper
 * waits for a JavaScript predicate to hold and, on timeout, fails with that list. The test ends by
 * asserting the list is empty. Each section is opened from the sidebar before its elements are
 * looked up.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Playwright;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Tests;

/// <summary>The page in Debian's headless Chromium (/usr/bin/chromium), served by the program on a loopback port.</summary>
public class BrowserTests
{
    /// <summary>
    /// Texts are looked up in English so the locators match the labels the page shows.
    /// </summary>
    private static string T(string key) => Translations.Get("en", key);

    [Fact]
    public async Task PageDrawsChartsRoomViewsAnd3dViewWithoutErrors()
    {
        using var factory = new AppFactory();
        // Port 0 lets the operating system pick a free port; the address it chose is read back
        // from the server's features below.
        factory.UseKestrel(0);
        factory.StartServer();
        string baseUrl = factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        using var playwright = await Playwright.CreateAsync();
        await using var browser = await playwright.Chromium.LaunchAsync(new()
        {
            ExecutablePath = "/usr/bin/chromium",
            Headless = true,
            Args = ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run"],
        });
        var page = await browser.NewPageAsync(new() { ViewportSize = new() { Width = 1500, Height = 1000 } });
        page.SetDefaultTimeout(30000);
        var errors = new List<string>();
        page.PageError += (_, e) => errors.Add("page error: " + e);
        page.Console += (_, m) => { if (m.Type == "error") errors.Add("console error: " + m.Text); };
        async Task Until(string js)
        {
            // A timeout becomes a test failure that prints the errors collected so far, so the
            // cause shows in the test output.
            try { await page.WaitForFunctionAsync(js, null, new() { Timeout = 30000 }); }
            catch (TimeoutException) { Assert.Fail($"Timed out waiting for {js}\n{string.Join("\n", errors)}"); }
        }

        // The first chart appears once the circuit is up; Calculate draws a new one.
        await page.GotoAsync(baseUrl);
        await Until("() => window.Chart && Chart.getChart('splChart')");
        // The first chart is kept on window so the wait after Calculate can tell a newly drawn
        // chart from it.
        await page.EvaluateAsync("() => window.firstSplChart = Chart.getChart('splChart')");
        await page.Locator("#sbd-dock button", new() { HasText = T("results_calc_btn") }).First.ClickAsync();
        // Passes only once the canvas holds a different chart object with at least one data point.
        await Until("() => { const c = Chart.getChart('splChart'); return c && c !== window.firstSplChart && c.data.datasets.some(d => d.data.length > 0); }");

        // Room card in full mode: the plan and the side view get drawn (more than one colour).
        await page.Locator(".sidebar-nav-item", new() { HasText = T("nav_room") }).ClickAsync();
        await page.Locator("#section-room label", new() { HasText = T("room_mode_full") }).Locator("input").CheckAsync();
        var layout = page.Locator("#section-room .subgroup-header", new() { HasText = T("room_group_layout") });
        // The header is clicked only while its group is collapsed, since a click on an open group
        // would close it again.
        if (await layout.GetAttributeAsync("aria-expanded") == "false") await layout.ClickAsync();
        // A canvas counts as drawn once any pixel differs from the first one in any RGBA channel;
        // an all-transparent canvas never passes.
        foreach (var id in new[] { "room-footprint-canvas", "room-sideview-canvas" })
            await Until($$"""
                () => { const c = document.getElementById('{{id}}'); if (!c) return false;
                  const d = c.getContext('2d').getImageData(0, 0, c.width, c.height).data;
                  for (let i = 4; i < d.length; i += 4) if (d[i] !== d[0] || d[i + 1] !== d[1] || d[i + 2] !== d[2] || d[i + 3] !== d[3]) return true;
                  return false; }
                """);

        // Box builder: the 3-D view draws into a canvas, or says WebGL is missing.
        await page.Locator(".sidebar-nav-item", new() { HasText = T("nav_enclosure") }).ClickAsync();
        var box = page.Locator("#section-enclosure-box");
        var boxHeader = box.Locator("[aria-expanded]", new() { HasText = T("enclosure_box_title") }).First;
        if (await boxHeader.GetAttributeAsync("aria-expanded") == "false") await boxHeader.ClickAsync();
        await box.Locator("button", new() { HasText = T("cabinet3d_show") }).ClickAsync();
        // Serializing the translation yields a quoted JavaScript string literal, so quotes inside
        // the text can't break the script.
        await Until($$"""
            () => { const el = document.getElementById('cabinet3d-design'); if (!el) return false;
              const c = el.querySelector('canvas');
              return (c && c.width > 0 && c.height > 0) || el.textContent.includes({{System.Text.Json.JsonSerializer.Serialize(T("cabinet3d_no_webgl"))}}); }
            """);

        // The full room model's response chart follows from the background calculation.
        await Until("() => { const c = Chart.getChart('roomResponseChart'); return c && c.data.datasets.some(d => d.data.length > 0); }");
        Directory.CreateDirectory("/tmp/e2etest");
        // The screenshot is written before the error check, so it is kept even when that assertion
        // fails.
        await page.ScreenshotAsync(new() { Path = "/tmp/e2etest/final.png" });
        Assert.Empty(errors);
    }
}
