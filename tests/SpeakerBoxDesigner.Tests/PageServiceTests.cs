/*
 * Exercises services the page uses outside rendering: preset storage and search, FRD and ZMA text
 * import, preset display names with a missing-fields note, and how a room speaker slot picks its
 * design. Services come from AppFactory, and the slot test makes a scope of its own for its
 * workspace.
 */
using Microsoft.Extensions.DependencyInjection;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Tests;

public class PageServiceTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _factory;
    public PageServiceTests(AppFactory factory) => _factory = factory;

    [Fact]
    public void PresetIsSavedListedFoundLoadedAndDeleted()
    {
        var presets = _factory.Services.GetRequiredService<PresetService>();
        // A slash can't go into a file name as it is.
        const string name = "RS180/8 woofer";
        // Xmax 6 is stored with XmaxAssumed set, and the summary then reports no XmaxMm.
        presets.Save(new DesignPreset
        {
            Name = name, Manufacturer = "Dayton", DriverType = "W", SizeIn = 6.5,
            Driver = new Driver { Name = "RS180", Fs = 37.5, Xmax = 6, XmaxAssumed = true },
        });

        var summary = Assert.Single(presets.ListPresetSummaries(), s => s.Name == name);
        Assert.Equal(37.5, summary.Fs);
        Assert.Null(summary.XmaxMm);
        // The mixed-case query "dayton WOOFER 6.5in" must match this preset, stored with
        // Manufacturer Dayton, DriverType "W" and SizeIn 6.5. "tweeter" must not.
        Assert.True(PresetSearch.Matches(PresetSearch.Key(summary), PresetSearch.Words("dayton WOOFER 6.5in")));
        Assert.False(PresetSearch.Matches(PresetSearch.Key(summary), PresetSearch.Words("tweeter")));

        var loaded = presets.Load(name);
        Assert.Equal("RS180", loaded!.Driver.Name);
        // Each Load returns a new Driver object, so two loads never share one.
        Assert.NotSame(loaded.Driver, presets.Load(name)!.Driver);

        presets.Delete(name);
        Assert.DoesNotContain(presets.ListPresetSummaries(), s => s.Name == name);
        Assert.Null(presets.Load(name));
    }

    [Fact]
    public void FrdAndZmaTextIsParsedAndAFileWithoutNumbersGivesNoPoints()
    {
        // Star lines, a blank line and a CRLF ending are skipped. A third column fills PhaseDeg.
        var frd = MeasurementImport.Parse("* REW export\n* Freq(Hz) SPL(dB) Phase(degrees)\n20.0 85.5 -10\n\n1000 90 45.5\r\n");
        Assert.Equal([20.0, 1000], frd.FrequencyHz);
        Assert.Equal([85.5, 90], frd.LevelDb);
        Assert.Equal([-10, 45.5], frd.PhaseDeg!);

        // Semicolon separators with comma decimals parse too. The ohm column lands in LevelDb, and
        // two columns leave PhaseDeg null.
        var zma = MeasurementImport.Parse("Freq;Ohm\n10;6,5\n100;12,25\n");
        Assert.Equal([10.0, 100], zma.FrequencyHz);
        Assert.Equal([6.5, 12.25], zma.LevelDb);
        Assert.Null(zma.PhaseDeg);
        // The impedance file-name check accepts an upper-case extension.
        Assert.True(MeasurementImport.IsImpedanceFileName("woofer.ZMA"));

        // Plain text is not taken as REW binary. Lines without numbers give an empty result rather
        // than an error.
        byte[] text = System.Text.Encoding.UTF8.GetBytes("Frequency, level\nnone here\n");
        Assert.False(MeasurementImport.LooksLikeRewBinary(text));
        Assert.Empty(MeasurementImport.Parse(System.Text.Encoding.UTF8.GetString(text)).FrequencyHz);
    }

    [Fact]
    public void StoredNameWithMissingFieldsShowsWithoutTheNote()
    {
        // Only a "[missing: …]" suffix is stripped and split into field names. Other bracketed
        // text stays in the name.
        Assert.Equal("SB17NRX", PresetNaming.DisplayName("SB17NRX [missing: Xmax, Le]"));
        Assert.Equal(["Xmax", "Le"], PresetNaming.MissingFields("SB17NRX [missing: Xmax, Le]"));
        Assert.Equal("SB17 [8 ohm]", PresetNaming.DisplayName("SB17 [8 ohm]"));
        Assert.Empty(PresetNaming.MissingFields("SB17 [8 ohm]"));
    }

    [Fact]
    public void SpeakerSlotFollowsTheCurrentDesignUntilAnExistingOneIsChosen()
    {
        using var scope = _factory.Services.CreateScope();
        var workspace = scope.ServiceProvider.GetRequiredService<DesignWorkspace>();
        workspace.Projects.Add(new SpeakerProject());
        workspace.CurrentProjectIndex = 1;
        // With no design chosen for slot 2, the slot follows the current design, index 1.
        Assert.Equal(1, workspace.ResolvedDesignIndexForSpeakerSlot(2));

        workspace.CurrentRoom.Placement.SetSpeakerDesignIndex(2, 0);
        Assert.Equal(0, workspace.ResolvedDesignIndexForSpeakerSlot(2));
        workspace.CurrentRoom.Placement.SetSpeakerDesignIndex(2, 5);
        // An index past the two designs falls back to the current design again.
        Assert.Equal(1, workspace.ResolvedDesignIndexForSpeakerSlot(2));
    }
}
