using System.Security.Cryptography;
using Microsoft.AspNetCore.Components.Server.Circuits;
using SpeakerBoxDesigner;
using SpeakerBoxDesigner.Desktop;
using SpeakerBoxDesigner.Services;

bool desktop = args.Contains("--desktop");
var builder = WebApplication.CreateBuilder(args.Where(a => a != "--desktop").ToArray());
// SharedLinkService's comment names this file for local overrides such as SharedLinksPath.
builder.Configuration.AddJsonFile("appsettings.Local.json", optional: true, reloadOnChange: false);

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
