/*
 * Checks the model classes' copy and JSON rules. A project clone is deep but drops its result and
 * compare flag, while a room clone is deep and keeps its compare flag. JSON round trips leave out
 * results and computed or renamed properties but keep the rest. Each test edits the copy or the
 * serialized object, then reads the original or the parsed values.
 */
using System.Text.Json;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Tests;

public class ModelTests
{
    [Fact]
    public void ProjectCloneIsDeepAndDropsResultAndCompare()
    {
        var original = new SpeakerProject { Name = "A", CompareInResults = true, Result = new SimulationResult() };
        // Every nested part of the copy is changed. The asserts then compare the original with a
        // fresh project, so any shared reference would show up as a changed default.
        var copy = original.Clone();
        copy.Driver.Fs = 99;
        copy.Enclosure.BoxVolumeLiters = 99;
        copy.Crossover.FrequencyHz = 99;
        copy.BoxGeometry.ExternalWidthCm = 99;
        copy.BaffleStep.ChamferCm = 9;
        copy.TwoWayCrossover.TweeterBassShelf.GainDb = 9;

        Assert.Equal("A", copy.Name);
        // The clone keeps the name but clears CompareInResults and Result.
        Assert.False(copy.CompareInResults);
        Assert.Null(copy.Result);
        var fresh = new SpeakerProject();
        Assert.Equal(fresh.Driver.Fs, original.Driver.Fs);
        Assert.Equal(fresh.Enclosure.BoxVolumeLiters, original.Enclosure.BoxVolumeLiters);
        Assert.Equal(fresh.Crossover.FrequencyHz, original.Crossover.FrequencyHz);
        Assert.Equal(fresh.BoxGeometry.ExternalWidthCm, original.BoxGeometry.ExternalWidthCm);
        Assert.Equal(0, original.BaffleStep.ChamferCm);
        Assert.Equal(0, original.TwoWayCrossover.TweeterBassShelf.GainDb);
    }

    [Fact]
    public void RoomCloneIsDeepAndKeepsCompare()
    {
        var original = new RoomSetup { Name = "R", CompareInResults = true };
        var copy = original.Clone();
        // Per-speaker settings of slots 2 and 3, the speaker position, a vertex and the variation
        // are changed on the copy only.
        copy.Placement.SpeakerCrossoverFor(2).HighPassHz = 30;
        copy.Placement.SetSpeakerDelayMs(3, 1.5);
        copy.Placement.SpeakerXCm = 1;
        copy.RoomGain.Polygon.Vertices[0] = new PolygonVertexCm(7, 7);
        copy.Variation.BackDistanceCm = 5;

        Assert.True(copy.CompareInResults);
        Assert.Equal(0, original.Placement.SpeakerCrossoverFor(2).HighPassHz);
        Assert.Equal(0, original.Placement.SpeakerDelayMsFor(3));
        Assert.NotEqual(1, original.Placement.SpeakerXCm);
        // The original's first vertex must still be at (0, 0).
        Assert.Equal(new PolygonVertexCm(0, 0), original.RoomGain.Polygon.Vertices[0]);
        Assert.NotEqual(5, original.Variation.BackDistanceCm);
    }

    [Fact]
    public void ProjectSurvivesJsonWithoutItsResult()
    {
        var project = new SpeakerProject { Name = "Sub", WooferSpliceHz = 120, CompareInResults = true };
        project.Driver.Fs = 21.5;
        project.Enclosure.Type = EnclosureType.Vented;
        project.BoxGeometry.PortWall = "sides";
        project.BoxGeometry.DepthCm = 12;
        project.BaffleStep.Enabled = true;
        // A NaN makes System.Text.Json throw under its default options, so a successful serialize
        // already shows that Result is not written.
        project.Result = new SimulationResult { F3 = double.NaN };
        project.ResultSmoothingFraction = 6;

        var json = JsonSerializer.Serialize(project);
        var back = JsonSerializer.Deserialize<SpeakerProject>(json)!;

        // This check matches every property name that starts with Result, so
        // ResultSmoothingFraction is not written either and comes back as 0.
        Assert.DoesNotContain("\"Result", json);
        // The DepthCm set above reads back as DriverDepthCm, and no "DepthCm" key appears in the
        // JSON.
        Assert.DoesNotContain("\"DepthCm\"", json);
        Assert.Null(back.Result);
        Assert.Equal(0, back.ResultSmoothingFraction);
        Assert.Equal("Sub", back.Name);
        Assert.Equal(120, back.WooferSpliceHz);
        Assert.True(back.CompareInResults);
        Assert.Equal(21.5, back.Driver.Fs);
        Assert.Equal(EnclosureType.Vented, back.Enclosure.Type);
        Assert.Equal("sides", back.BoxGeometry.PortWall);
        Assert.Equal(12, back.BoxGeometry.DriverDepthCm);
        Assert.True(back.BaffleStep.Enabled);
    }

    [Fact]
    public void RoomSurvivesJsonAndOnlyAStoredFootprintCountsAsPolygon()
    {
        var room = new RoomSetup { Name = "Den" };
        room.Placement.SetSpeakerDesignIndex(2, 1);
        room.Placement.SpeakerCrossoverFor(2).LowPassHz = 80;
        room.Placement.SpeakerCrossoverFor(2).Enabled = true;
        room.CompareInCharts = true;

        var json = JsonSerializer.Serialize(room);
        var back = JsonSerializer.Deserialize<RoomSetup>(json)!;

        // CompareInCharts is set in code but never written. It reads back through
        // CompareInResults.
        Assert.DoesNotContain("CompareInCharts", json);
        // FiltersAnything is not stored, yet it is true again after loading, from the stored 80 Hz
        // low-pass and Enabled.
        Assert.DoesNotContain("FiltersAnything", json);
        Assert.True(back.CompareInResults);
        Assert.Equal(1, back.Placement.SpeakerDesignIndexFor(2));
        Assert.True(back.Placement.SpeakerCrossoverFor(2).FiltersAnything);
        // A room serialized with its footprint sets LegacyWasPolygon on load, while JSON holding
        // only RoomWidthCm does not.
        Assert.True(back.RoomGain.LegacyWasPolygon);
        Assert.False(JsonSerializer.Deserialize<RoomGainConfig>("{\"RoomWidthCm\":400}")!.LegacyWasPolygon);
    }
}
