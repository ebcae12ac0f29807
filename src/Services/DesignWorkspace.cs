using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// One user's editing session (one per circuit): the speaker designs, the rooms, which of each is
/// selected, the status line, the Results and Tools settings and each card's UI memory. The page
/// and the cards read and write all of it here, so changing CurrentProjectIndex or
/// CurrentRoomIndex switches every section at once.
/// </summary>
public class DesignWorkspace
{
    /// <summary>Starts with one design; callers keep it from ever being empty.</summary>
    public List<SpeakerProject> Projects { get; } = [new()];
    public int CurrentProjectIndex { get; set; }
    public SpeakerProject CurrentProject => Projects[CurrentProjectIndex];

    /// <summary>Starts with one room; replaced as a whole when a saved session is applied.</summary>
    public List<RoomSetup> Rooms { get; set; } = [new()];
    public int CurrentRoomIndex { get; set; }
    public RoomSetup CurrentRoom => Rooms[CurrentRoomIndex];

    /// <summary>The status line under the driver card; "" shows nothing.</summary>
    public string StatusMessage { get; set; } = "";

    public ResultsSettings Results { get; } = new();
    public ToolsState Tools { get; } = new();

    public DriverCardState DriverCard { get; } = new();
    public EnclosureCardState EnclosureCard { get; } = new();
    public CrossoverCardState CrossoverCard { get; } = new();
    public RoomCardState RoomCard { get; } = new();

    /// <summary>
    /// The design loudspeaker slot N (1..4) of the room (the current one by default) uses: the
    /// slot's chosen design while that index exists, otherwise it follows the current design.
    /// </summary>
    public int ResolvedDesignIndexForSpeakerSlot(int oneBasedIndex, RoomSetup? room = null) =>
        (room ?? CurrentRoom).Placement.SpeakerDesignIndexFor(oneBasedIndex) is int index && index >= 0 && index < Projects.Count
            ? index
            : CurrentProjectIndex;

    /// <summary>A design's own name, or "Design N" by its position while it has none.</summary>
    public static string ProjectDisplayName(SpeakerProject project, int index, string lang) =>
        string.IsNullOrWhiteSpace(project.Name) ? $"{Translations.Get(lang, "design_label")} {index + 1}" : project.Name;

    /// <summary>A room's own name, or "Room N" by its position while it has none.</summary>
    public static string RoomDisplayName(RoomSetup room, int index, string lang) =>
        string.IsNullOrWhiteSpace(room.Name) ? $"{Translations.Get(lang, "room_label")} {index + 1}" : room.Name;
}
