namespace SpeakerBoxDesigner.Models;

/// <summary>
/// Baffle-step modelling of one design and its optional passive correction network. The baffle
/// size comes from the design's BoxGeometry.
/// </summary>
public class BaffleStepConfig
{
    /// <summary>Adds the modelled baffle step to the simulated response.</summary>
    public bool Enabled { get; set; }
    /// <summary>Tapers the diffraction with the driver's cone area. On unless switched off.</summary>
    public bool UseDriverTaper { get; set; } = true;
    public double ChamferCm { get; set; }
    public bool ChamferSideEdges { get; set; } = true;
    public bool ChamferTopBottomEdges { get; set; } = true;

    // Correction network (R ‖ L in series with the driver).
    public bool CorrectionEnabled { get; set; }
    public bool CorrectionApplied { get; set; }
    public double CorrectionImpedanceOhms { get; set; } = 8.0;
    public double CorrectionAttenuationDb { get; set; } = 6.0;
    /// <summary>0 = use the modelled baffle-step frequency.</summary>
    public double CorrectionTargetFrequencyHz { get; set; }

    public BaffleStepConfig Clone() => (BaffleStepConfig)MemberwiseClone();
}
