namespace SpeakerBoxDesigner.Models;

/// <summary>
/// EqBand — one band of a peak/notch EQ chain: center frequency, signed depth and Q.
/// </summary>
public class EqBand
{
    /// <summary>
    /// Copies all four settings, which are plain values, so the copy is independent of the
    /// original.
    /// </summary>
    public EqBand Clone() => new()
    {
        Enabled = Enabled,
        CenterFrequencyHz = CenterFrequencyHz,
        DepthDb = DepthDb,
        Q = Q
    };

    public bool Enabled { get; set; } = true;
    public double CenterFrequencyHz { get; set; } = 1000.0;
    public double DepthDb { get; set; } = 3.0;      // signed: + boost, - cut
    public double Q { get; set; } = 3.0;
}
