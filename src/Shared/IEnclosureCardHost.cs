using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// What the Enclosure card (and the other cards) need back from <c>DesignProjectEditor</c> beyond
/// the base <see cref="ICardHost"/> — while the Enclosure card's markup and UI state (the
/// From-Box-Specs calculator form) live on <c>EnclosureCard.razor</c> itself.
/// </summary>
public interface IEnclosureCardHost : ICardHost
{
    void OnEnclosureTypeChanged();
    void OnDriversPerBoxChanged();
    void RedrawIfBoxGeometryFeedsTheModel();
    string ExportName { get; }
    void ToggleBoxCalculator();
    void RunBoxCalculator();
    void ApplyBoxCalculatorToEnclosure();
    void ToggleVentedSuggestions();
    (double VbLiters, double FbHz, double F3Hz)? VentKeele { get; }
    (double VbLiters, double FbHz, double F3Hz)? VentMargolis { get; }
    (double VbLiters, double FbHz)? VentOhman { get; }
    void ApplyVentedSuggestion(double vbLiters, double fbHz);
    double MaxDesignBaffleStepChamferCm { get; }
    void OnBaffleStepChamferChanged();

    /// <summary>The chart BSC reference-line picker's current value.</summary>
    double BscTargetFrequencyDisplayHz { get; set; }
    void ResetBscTargetFrequency();

    /// <summary>The baffle-step correction for a design, or null when none applies. Used by the
    /// crossover cards.</summary>
    (double TargetFrequencyHz, double ResistorOhms, double InductorMh, Func<double, double> CorrectionResponse)? DesignBaffleStepCorrection(SpeakerProject design);
    /// <summary>
    /// Target and raw baffle-step frequencies are separate members, so the target can differ from
    /// the raw value.
    /// </summary>
    double DesignBaffleStepTargetFrequencyHz(SpeakerProject design);
    double DesignRawBaffleStepFrequencyHz(SpeakerProject design);
}
