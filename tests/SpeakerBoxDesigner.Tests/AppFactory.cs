using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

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
}
