using System.Text.Json.Serialization;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Models;

/// <summary>
/// Holds the settings of every enclosure type in one object, so changing Type keeps the values
/// entered for the other types.
/// </summary>
public class EnclosureConfig
{
    /// <summary>
    /// HasPort, IsBandpass, HasRearPort and IsPassiveRadiator all derive from Type. They are marked
    /// JsonIgnore, so only Type itself is stored.
    /// </summary>
    public EnclosureType Type { get; set; }
    public double BoxVolumeLiters { get; set; } = 40.0;       // net internal volume Vb, liters
    public double LeakageQl { get; set; } = 15.0;             // air leakage Q-leakage
    public double StuffingDensity { get; set; }               // kg/m^3 box fibrous fill
    public double TuningFrequencyHz { get; set; } = 30.0;     // fb, port tuning
    public double PortDiameterCm { get; set; } = 8.0;         // port diameter
    public int NumberOfPorts { get; set; } = 1;               // port count

    // Rear enclosure, used ONLY by 6th-order band-pass (Type == Bandpass6).
    public double RearBoxVolumeLiters { get; set; } = 20.0;
    public double RearLeakageQl { get; set; } = 15.0;
    public double RearTuningFrequencyHz { get; set; } = 60.0;
    public double RearPortDiameterCm { get; set; } = 7.0;
    public int RearNumberOfPorts { get; set; } = 1;

    // Baffle width for the baffle step estimate.
    public double BaffleWidthCm { get; set; } = 30.0;

    // Line area and taper. LineAreaRatio S_L/S_D; LineTaperRatio = S_mouth/S_throat
    // (>= 1; 1.0 = constant area).
    public double LineAreaRatio { get; set; } = 1.3;
    public double LineTaperRatio { get; set; } = 1.0;

    // Optional fibrous damping along the line (density kg/m³; 0 = off).
    public double LineStuffingDensity { get; set; } = 0.5;

    // Passive Radiator tuning.
    public double PassiveRadiatorFs { get; set; } = 20.0;
    public double PassiveRadiatorVas { get; set; } = 60.0;
    public double PassiveRadiatorQms { get; set; } = 10.0;
    public double PassiveRadiatorSd { get; set; } = 330.0;
    public double PassiveRadiatorXmax { get; set; } = 15.0;
    /// <summary>Optional added mass on the passive radiator diaphragm, grams. ≥ 0; 0 = none.</summary>
    public double PassiveRadiatorAddedMassGrams { get; set; }
    public int PassiveRadiatorCount { get; set; } = 1;

    /// <summary>Whether the enclosure has a port: Vented, Bandpass and Bandpass6.</summary>
    [JsonIgnore] public bool HasPort => Type is EnclosureType.Vented or EnclosureType.Bandpass ||
        Type == EnclosureType.Bandpass6;

    /// <summary>Band-pass family: Bandpass or Bandpass6.</summary>
    [JsonIgnore] public bool IsBandpass => Type is EnclosureType.Bandpass or EnclosureType.Bandpass6;

    /// <summary>The 6th-order band-pass has a rear port.</summary>
    [JsonIgnore] public bool HasRearPort => Type == EnclosureType.Bandpass6;

    /// <summary>Whether the enclosure uses a passive radiator.</summary>
    [JsonIgnore] public bool IsPassiveRadiator => Type == EnclosureType.PassiveRadiator;

    // Legacy driver count, read from older profiles as "DriverCount" and not written when null.
    [JsonPropertyName("DriverCount")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? LegacyDriverCount { get; set; }
    /// <summary>
    /// DriversPerBox is the current count. LegacyDriverCount only carries the older "DriverCount"
    /// key, and Clone copies it, so a cloned profile writes that key again while it is non-null.
    /// </summary>
    public int DriversPerBox { get; set; } = 1;

    /// <summary>How the box's drivers are wired (series or parallel).</summary>
    public DriverWiring Wiring { get; set; }

    /// <summary>
    /// Lists every stored setting explicitly. The computed properties are left out because they
    /// follow from Type. New properties must be added here.
    /// </summary>
    public EnclosureConfig Clone()
        => new()
        {
            Type = Type,
            BoxVolumeLiters = BoxVolumeLiters,
            LeakageQl = LeakageQl,
            StuffingDensity = StuffingDensity,
            TuningFrequencyHz = TuningFrequencyHz,
            PortDiameterCm = PortDiameterCm,
            NumberOfPorts = NumberOfPorts,
            RearBoxVolumeLiters = RearBoxVolumeLiters,
            RearLeakageQl = RearLeakageQl,
            RearTuningFrequencyHz = RearTuningFrequencyHz,
            RearPortDiameterCm = RearPortDiameterCm,
            RearNumberOfPorts = RearNumberOfPorts,
            BaffleWidthCm = BaffleWidthCm,
            LineAreaRatio = LineAreaRatio,
            LineTaperRatio = LineTaperRatio,
            LineStuffingDensity = LineStuffingDensity,
            PassiveRadiatorFs = PassiveRadiatorFs,
            PassiveRadiatorVas = PassiveRadiatorVas,
            PassiveRadiatorQms = PassiveRadiatorQms,
            PassiveRadiatorSd = PassiveRadiatorSd,
            PassiveRadiatorXmax = PassiveRadiatorXmax,
            PassiveRadiatorAddedMassGrams = PassiveRadiatorAddedMassGrams,
            PassiveRadiatorCount = PassiveRadiatorCount,
            DriversPerBox = DriversPerBox,
            LegacyDriverCount = LegacyDriverCount,
            Wiring = Wiring
        };
}
