using System.Text.Json.Serialization;

namespace SpeakerBoxDesigner.Models;

/// <summary>
/// One listening room: its room model, where the speakers and the listener are, the listening
/// position variation, a name and whether it takes part in the cross-room comparison. Rooms do not
/// belong to a design.
/// </summary>
public class RoomSetup
{
    /// <summary>Blank shows as "room N".</summary>
    public string Name { get; set; } = "";
    public RoomGainConfig RoomGain { get; set; } = new();
    public RoomAdvancedPlacementConfig Placement { get; set; } = new();
    public ListeningPositionVariationConfig Variation { get; set; } = new();
    public bool CompareInResults { get; set; }

    /// <summary>Same flag as CompareInResults, under the name the results card's handler writes.</summary>
    [JsonIgnore]
    public bool CompareInCharts
    {
        get => CompareInResults;
        set => CompareInResults = value;
    }

    /// <summary>Deep copy: the copy's sections can be edited without touching this room.</summary>
    public RoomSetup Clone() => new()
    {
        Name = Name,
        RoomGain = RoomGain.Clone(),
        Placement = Placement.Clone(),
        Variation = Variation.Clone(),
        CompareInResults = CompareInResults
    };
}
