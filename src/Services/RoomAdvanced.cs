using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// Pure derivation of which ADVANCED room-setup settings a design is using.
///
/// NO I/O, NO page state: a card carries none of its own advanced state; what is in use is derived
/// from the settings themselves.
/// </summary>
public static class RoomAdvanced
{
    /// <summary>Which parts of the advanced setup a design is genuinely using, DERIVED from what is set
    /// rather than remembered. A setting that is present but still at its default (a 0 ms delay, a
    /// crossover that filters nothing, no usable measured pattern) is NOT in use and does not count.
    /// Per-speaker entries are counted for the modelled speakers only.</summary>
    public readonly record struct InUse(bool WayHeights, int Delays, int Crossovers, bool MeasuredPattern)
    {
        /// <summary>Any advanced setting in use at all.</summary>
        public bool Any => WayHeights || Delays > 0 || Crossovers > 0 || MeasuredPattern;
    }

    public static InUse For(RoomSetup room, SpeakerProject design)
    {
        RoomAdvancedPlacementConfig placement = room.Placement;
        int speakers = room.ModelledSpeakerCount();

        // Way heights count only with full room gain on, a two- or three-way crossover enabled,
        // and the drivers not all at the loudspeaker's height (the default, Shared).
        bool wayHeights = room.RoomGain.Enabled
                          && (design.TwoWayCrossover.Enabled || design.ThreeWayCrossover.Enabled)
                          && placement.DriverHeightMode != DriverHeightMode.Shared;

        // A single modelled speaker never counts a delay, even a non-zero one. Speakers are
        // numbered 1..ModelledSpeakerCount.
        int delays = speakers > 1
            ? Enumerable.Range(1, speakers).Count(i => placement.SpeakerDelayMsFor(i) != 0)
            : 0;

        // Unlike delays, a crossover counts even with one speaker. The clamp in
        // ModelledSpeakerCount caps this at 4.
        int crossovers = Enumerable.Range(1, speakers).Count(i => placement.SpeakerCrossoverFor(i).FiltersAnything);

        return new InUse(wayHeights, delays, crossovers,
            MeasuredPattern: room.RoomGain.Enabled && design.MeasuredDirectivity?.IsUsable == true);
    }
}
