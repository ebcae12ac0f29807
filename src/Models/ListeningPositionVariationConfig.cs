namespace SpeakerBoxDesigner.Models;

/// <summary>
/// Listening-position variation — per direction (back, front, left, right, above, below) whether
/// it is enabled and its distance in cm.
/// </summary>
public class ListeningPositionVariationConfig
{
    /// <summary>
    /// MemberwiseClone is a full copy only because every member is a bool or double. An added
    /// reference-type member would be shared between copies.
    /// </summary>
    public ListeningPositionVariationConfig Clone() => (ListeningPositionVariationConfig)MemberwiseClone();

    public bool BackEnabled { get; set; } = true;
    public double BackDistanceCm { get; set; } = 60.0;
    public bool FrontEnabled { get; set; } = true;
    public double FrontDistanceCm { get; set; } = 60.0;
    public bool LeftEnabled { get; set; } = true;
    public double LeftDistanceCm { get; set; } = 60.0;
    public bool RightEnabled { get; set; } = true;
    public double RightDistanceCm { get; set; } = 60.0;
    public bool AboveEnabled { get; set; } = true;
    public double AboveDistanceCm { get; set; } = 30.0;
    public bool BelowEnabled { get; set; } = true;
    public double BelowDistanceCm { get; set; } = 30.0;
}
