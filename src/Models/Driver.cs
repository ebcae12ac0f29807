namespace SpeakerBoxDesigner.Models;

/// <summary>
/// Units follow the trailing comments. Le is in mH here, while CircuitPart inductors are in H.
/// </summary>
public class Driver
{
    public string Name { get; set; } = "New Driver";
    public double Fs { get; set; } = 30.0;        // Hz resonance
    /// <summary>
    /// The defaults agree with each other: Qes·Qms/(Qes + Qms) = 0.38·4.5/4.88 ≈ 0.35.
    /// </summary>
    public double Qts { get; set; } = 0.35;       // total Q
    public double Qes { get; set; } = 0.38;       // electrical Q
    public double Qms { get; set; } = 4.50;       // mechanical Q
    public double Vas { get; set; } = 60.0;       // equivalent compliance volume, liters
    public double Re { get; set; } = 5.2;         // DC resistance, ohms
    public double Le { get; set; } = 1.2;         // voice coil inductance, mH
    public double Sd { get; set; } = 220.0;       // cone area, cm^2
    public double Xmax { get; set; } = 12.0;      // max linear one-way excursion, mm
    public bool XmaxAssumed { get; set; }         // Xmax was defaulted, not read from the source
    public double Pe { get; set; } = 350.0;       // continuous long-term power handling, Watts
    public double? SensitivityDb { get; set; }    // optional
    public double? Bl { get; set; }               // T·m
    public double? Cms { get; set; }              // compliance m/N, optional alt to Vas
    public double? Mms { get; set; }              // moving mass, optional
    public double? SizeIn { get; set; }           // nominal diameter, inches (optional)
    public double? NominalImpedanceOhms { get; set; } // rated impedance, informational
    /// <summary>
    /// The rated impedance is used only when Re is not positive. Otherwise this picks the nearest
    /// of 4, 6, 8 and 16 Ω to Re, so Re 5.2 gives 6. A tie such as Re 5.0 gives 4, because OrderBy
    /// is stable.
    /// </summary>
    public double RoundedNominalImpedanceOhms() =>
        !(Re > 0) && NominalImpedanceOhms is > 0 ? NominalImpedanceOhms.Value :
        new[] { 4.0, 6.0, 8.0, 16.0 }.OrderBy(n => Math.Abs(n - Re)).First();
    public double? CutoutDiameterCm { get; set; } // cutout ∅ cm
    public double? MountingDepthCm { get; set; }  // magnet-to-flange depth, cm
    public double? FlangeDiameterCm { get; set; } // cm

    /// <summary>
    /// Field-by-field copy. A new property must be added here too, or clones lose it.
    /// </summary>
    public Driver Clone()
        => new Driver
        {
            Name = Name,
            Fs = Fs,
            Qts = Qts,
            Qes = Qes,
            Qms = Qms,
            Vas = Vas,
            Re = Re,
            Le = Le,
            Sd = Sd,
            Xmax = Xmax,
            XmaxAssumed = XmaxAssumed,
            Pe = Pe,
            SensitivityDb = SensitivityDb,
            Bl = Bl,
            Cms = Cms,
            Mms = Mms,
            SizeIn = SizeIn,
            NominalImpedanceOhms = NominalImpedanceOhms,
            CutoutDiameterCm = CutoutDiameterCm,
            FlangeDiameterCm = FlangeDiameterCm,
            MountingDepthCm = MountingDepthCm
        };
}
