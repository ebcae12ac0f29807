namespace SpeakerBoxDesigner.Models;

/// <summary>
/// The single-driver (subwoofer) low-pass: a Butterworth response of the given order at
/// FrequencyHz. Off by default; the engine adds the …WithCrossover curves only when it is on.
/// </summary>
public class CrossoverConfig
{
    public bool Enabled { get; set; }
    public double FrequencyHz { get; set; } = 80.0;
    /// <summary>Filter order; the engine clamps it to 1..8.</summary>
    public int Order { get; set; } = 4;

    public CrossoverConfig Clone() => new()
    {
        Enabled = Enabled,
        FrequencyHz = FrequencyHz,
        Order = Order
    };
}
