using System.Text.Json.Serialization;

namespace SpeakerBoxDesigner.Models;

/// <summary>
/// A loudspeaker slot's own electronic band limits in a room: a high-pass and/or a low-pass
/// (Butterworth, order = slope / 6). A frequency of 0 turns that side off.
/// </summary>
public class SpeakerRoomCrossoverConfig
{
    public bool Enabled { get; set; }
    public double HighPassHz { get; set; }
    public int HighPassSlopeDbPerOctave { get; set; } = 12;
    public double LowPassHz { get; set; }
    public int LowPassSlopeDbPerOctave { get; set; } = 12;

    /// <summary>Switched on and at least one side has a frequency, so it changes the response.</summary>
    [JsonIgnore] public bool FiltersAnything => Enabled && (HighPassHz > 0 || LowPassHz > 0);

    public SpeakerRoomCrossoverConfig Clone() => new()
    {
        Enabled = Enabled,
        HighPassHz = HighPassHz,
        HighPassSlopeDbPerOctave = HighPassSlopeDbPerOctave,
        LowPassHz = LowPassHz,
        LowPassSlopeDbPerOctave = LowPassSlopeDbPerOctave
    };
}
