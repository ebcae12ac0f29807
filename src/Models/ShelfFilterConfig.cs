namespace SpeakerBoxDesigner.Models;

/// <summary>
/// ShelfFilterConfig — a bass or treble shelf: corner frequency and gain. Off by default.
/// </summary>
public class ShelfFilterConfig
{
    public ShelfFilterConfig() { }
    public ShelfFilterConfig(double defaultFrequencyHz) { FrequencyHz = defaultFrequencyHz; }
    public bool Enabled { get; set; }
    public double FrequencyHz { get; set; } = 1000.0;
    public double GainDb { get; set; }

    public ShelfFilterConfig Clone() => new()
    {
        Enabled = Enabled,
        FrequencyHz = FrequencyHz,
        GainDb = GainDb
    };
}
