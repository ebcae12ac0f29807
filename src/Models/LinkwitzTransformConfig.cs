namespace SpeakerBoxDesigner.Models;

/// <summary>
/// LinkwitzTransformConfig — Linkwitz transform settings: the target closed-box fc and Qtc.
/// Off by default.
/// </summary>
public class LinkwitzTransformConfig
{
    /// <summary>
    /// Clone builds through this constructor and then copies TargetFcHz. The copy's fc therefore
    /// matches the original whichever constructor built it.
    /// </summary>
    public LinkwitzTransformConfig() { }
    public LinkwitzTransformConfig(double defaultTargetFcHz) { TargetFcHz = defaultTargetFcHz; }
    public bool Enabled { get; set; }
    public double TargetFcHz { get; set; } = 30.0;
    public double TargetQtc { get; set; } = 0.707; // Butterworth default Qtc = 1/√2

    public LinkwitzTransformConfig Clone() => new()
    {
        Enabled = Enabled,
        TargetFcHz = TargetFcHz,
        TargetQtc = TargetQtc
    };
}
