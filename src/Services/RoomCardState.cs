namespace SpeakerBoxDesigner.Services;

/// <summary>
/// Per-viewer display state for the room card - the Simple/Advanced switch and its first-run
/// preference read - kept out of the round-tripped project.
/// </summary>
public class RoomCardState
{
    public bool ShowAdvanced { get; set; } = false;
    /// <summary>
    /// Both start false, so the advanced view is hidden until the preference has been read.
    /// </summary>
    public bool AdvancedPrefRead { get; set; } = false;
}
