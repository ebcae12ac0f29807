/*
 * Checks that a fresh room with room gain on and a two-way design count as using no advanced room
 * setting.
 */
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Tests;

public class RoomJobTests
{
    [Fact]
    public void DefaultDriverHeightsAreNotAnAdvancedSettingInUse()
    {
        var room = new RoomSetup();
        room.RoomGain.Enabled = true;
        var design = new SpeakerProject();
        design.TwoWayCrossover.Enabled = true;

        Assert.False(RoomAdvanced.For(room, design).Any);
        // Changing only the height mode to Exact is enough to flag way heights.
        room.Placement.DriverHeightMode = DriverHeightMode.Exact;
        Assert.True(RoomAdvanced.For(room, design).WayHeights);
    }
}
