namespace SpeakerBoxDesigner.Services;

/// <summary>
/// UI memory for the Enclosure card: the sealed-box calculator and the vented-box suggestions.
/// </summary>
public class EnclosureCardState
{
    public bool ShowBoxCalculator { get; set; }
    /// <summary>Butterworth (0.707) until the user picks another target.</summary>
    public double BoxCalcTargetQtc { get; set; } = 0.707;
    public double? BoxCalcSuggestedVb { get; set; }
    public double? BoxCalcFc { get; set; }
    public string BoxCalcStatus { get; set; } = "";
    public bool ShowVentedSuggestions { get; set; }
}
