using Bunit;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

// The page tests wait on debounced snapshots and background calculations; run alone they keep
// their timing.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpeakerBoxDesigner.Tests;

/// <summary>The program as Program.cs joins it, with its data folders in a temporary folder.</summary>
public class AppFactory : WebApplicationFactory<Program>
{
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("sbd-test").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("SharedLinksPath", Path.Combine(DataFolder, "links"));
        builder.UseSetting("UsageStatsPath", Path.Combine(DataFolder, "usage"));
        builder.UseSetting("PresetLibraryPath", Path.Combine(DataFolder, "presets"));
    }

    /// <summary>One circuit for bunit: the program's services in a scope of their own, JS calls recorded.</summary>
    public BunitContext Circuit()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(Services.CreateScope().ServiceProvider);
        return ctx;
    }
}
