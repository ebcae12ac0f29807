using System.Security.Cryptography;
using Microsoft.AspNetCore.Components.Server.Circuits;
using SpeakerBoxDesigner;
using SpeakerBoxDesigner.Desktop;
using SpeakerBoxDesigner.Services;

bool desktop = args.Contains("--desktop");
var builder = WebApplication.CreateBuilder(args.Where(a => a != "--desktop").ToArray());
// SharedLinkService's comment names this file for local overrides such as SharedLinksPath.
builder.Configuration.AddJsonFile("appsettings.Local.json", optional: true, reloadOnChange: false);
// blazor.web.js and the build's static files are served in every environment, not only Development.
builder.WebHost.UseStaticWebAssets();

var mode = new DesktopMode
{
    Enabled = desktop,
    Token = desktop ? Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) : "",
};
if (desktop) DesktopApp.Configure(builder);

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton(mode);
builder.Services.AddSingleton<SharedLinkService>();
builder.Services.AddSingleton<PresetService>();
builder.Services.AddScoped<DesignWorkspace>();
builder.Services.AddSingleton<UsageStatsService>();
builder.Services.AddSingleton<AcousticsEngine>();
builder.Services.AddSingleton<TsSolver>();
builder.Services.AddScoped<CircuitHandler, UsageStatsCircuitHandler>();

var app = builder.Build();

app.UseStaticFiles();
app.UseAntiforgery();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
if (desktop) DesktopApp.MapEndpoints(app, mode);

// A session file read by the browser, or the resume snapshot of a lost connection: stored as a
// resume snapshot; the page's script then opens /?s=<id>&file (or &resumed).
const int MaxSessionBytes = 10 * 1024 * 1024;
app.MapPost("/api/session", async (HttpRequest request, SharedLinkService links) =>
{
    if (request.ContentLength > MaxSessionBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
    string json = await new StreamReader(request.Body).ReadToEndAsync();
    if (json.Length > MaxSessionBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
    try
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !(doc.RootElement.TryGetProperty("StateVersion", out _) || doc.RootElement.TryGetProperty("Projects", out _)))
            return Results.BadRequest();
    }
    catch (System.Text.Json.JsonException) { return Results.BadRequest(); }
    return Results.Text(links.SaveResumeSnapshot(json));
});

// Usage statistics, for loopback callers or callers holding the UsageStatsKey setting's key.
app.MapGet("/api/usage-stats", (HttpContext context, string? key, UsageStatsService stats, IConfiguration configuration) =>
{
    if (!UsageStatsAccess.IsAllowed(configuration[UsageStatsAccess.ConfigurationKey], context.Connection.RemoteIpAddress, key))
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    return Results.Json(new
    {
        Total = stats.GetTotalSessionCount(),
        ActiveNow = stats.GetActiveSessionCount(),
        PerIp = stats.GetSessionsPerIp(),
        OverTime = stats.GetSessionsOverTime(TimeZoneInfo.Utc, UsageStatsService.BucketSize.Day),
    });
});

if (!desktop)
{
    app.Run();
    return;
}

try
{
    DesktopApp.Run(app);
}
catch (Exception ex) when (ex.GetBaseException() is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
{
    // Photino's native library can't load here: the app goes on in the browser.
    mode.Enabled = false;
    Console.WriteLine($"{Translations.Get("en", "desktop_fallback")}: {string.Join(", ", app.Urls)}");
    app.WaitForShutdown();
}

public partial class Program;
