namespace SpeakerBoxDesigner.Services;

/// <summary>
/// UI memory for the Crossover card: which of its optional controls are open.
/// </summary>
public class CrossoverCardState
{
    /// <summary>Tone-shelf filter toggle for the crossover.</summary>
    public bool ShowShelfFilters { get; set; }

    /// <summary>Linkwitz transform toggle for the crossover.</summary>
    public bool ShowLinkwitzTransform { get; set; }

    /// <summary>The Crossover card's advanced disclosure.</summary>
    public bool ShowAdvanced { get; set; }

    /// <summary>Whether the remembered advanced preference has been read.</summary>
    public bool AdvancedPrefRead { get; set; }
}
