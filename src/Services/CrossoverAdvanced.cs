using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// One place that decides which advanced Crossover settings are currently *in use*:
/// enabled EQ bands, a chosen polarity, tone shelves and the Linkwitz transform.
/// </summary>
public static class CrossoverAdvanced
{
    public readonly record struct InUse(int EnabledEqBands, bool PolarityChosen, bool Shelves, bool Linkwitz)
    {
        public bool Any => EnabledEqBands > 0 || PolarityChosen || Shelves || Linkwitz;
    }

    public static InUse For(SpeakerProject design)
    {
        var two = design.TwoWayCrossover;
        var three = design.ThreeWayCrossover;
        // Both flags can be true at once when the two crossovers are on in different modes.
        bool networkActive =
            (two.Enabled && two.Mode != CrossoverMode.Electronic)
            || (three.Enabled && three.Mode != CrossoverMode.Electronic);
        bool electronic =
            (two.Enabled && two.Mode == CrossoverMode.Electronic)
            || (three.Enabled && three.Mode == CrossoverMode.Electronic);

        // Two and three each carry a full set of enabled EQ bands, but a box runs one crossover:
        // the two-way while it's on, otherwise the three-way. Counting both would double-count.
        int eqBands;
        // A two-way in Network mode falls through to the three-way, and a three-way in Network
        // mode counts no bands.
        if (two.Enabled && two.Mode != CrossoverMode.Network)
            eqBands = Enabled(two.WooferEqBands) + Enabled(two.TweeterEqBands);
        else if (three.Enabled && three.Mode != CrossoverMode.Network)
            eqBands = Enabled(three.WooferEqBands) + Enabled(three.MidEqBands) + Enabled(three.TweeterEqBands);
        else
            eqBands = 0;

        bool polarityChosen =
            (two.Enabled && two.TweeterInverted.HasValue)
            || (three.Enabled && (three.MidInverted.HasValue || three.TweeterInverted.HasValue));

        // Driver-level tone shaping. Suppressed while a crossover network is running.
        var tone = design.DriverToneShaping;
        // && binds tighter than ||, so the !networkActive gate covers only the driver shelves. The
        // three-way mid shelves count whenever that crossover is electronic.
        bool shelves =
            !networkActive && (tone.BassShelf.Enabled || tone.TrebleShelf.Enabled)
            || (three.Enabled && three.Mode == CrossoverMode.Electronic
                && (three.MidBassShelf.Enabled || three.MidTrebleShelf.Enabled));

        // Tweeter shelves count only while an electronic crossover is running.
        var woofStage = two.Enabled ? two.TweeterBassShelf : three.TweeterBassShelf;
        var highStage = two.Enabled ? two.TweeterTrebleShelf : three.TweeterTrebleShelf;
        bool tweeterShelves = electronic && (woofStage.Enabled || highStage.Enabled);

        // The driver transform counts only for a closed enclosure with no network running.
        bool linkwitz =
            (design.Enclosure.Type == EnclosureType.Sealed && !networkActive
                && tone.LinkwitzTransform.Enabled)
            || (three.Enabled && three.Mode == CrossoverMode.Electronic
                && three.MidLinkwitzTransform.Enabled);

        // Driver, mid and tweeter shelves collapse into one flag.
        return new InUse(eqBands, polarityChosen, shelves || tweeterShelves, linkwitz);
    }

    private static int Enabled(List<EqBand> bands) => bands.Count(b => b.Enabled);
}
