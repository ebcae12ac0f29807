namespace SpeakerBoxDesigner.Models;

/// <summary>
/// Tweeter parameters for the two-way crossover feature set.
/// The woofer/driver uses EnclosureConfig.Driver.
/// Tweeter impedance defaults to the woofer impedance in the UI/database,
/// but remains editable.
/// </summary>
public class TweeterConfig
{
    public string Name { get; set; } = "Tweeter";

    /// <summary>
    /// Defaults describe a generic tweeter. The nullable Thiele–Small and size fields stay null
    /// until they are filled in.
    /// </summary>
    public double Fs { get; set; } = 1500.0;
    public double SensitivityDb { get; set; } = 90.0;
    public double ImpedanceOhms { get; set; } = 8.0;
    public double PowerHandlingWatts { get; set; } = 50.0;

    public double? Re { get; set; }
    public double? Le { get; set; }
    public double? Qes { get; set; }
    public double? Qms { get; set; }

    /// <summary>
    /// True only when Re, Le, Qes and Qms are all present and greater than zero. A null, zero or
    /// negative value in any one makes it false.
    /// </summary>
    public bool HasRealImpedanceModel =>
        Re is > 0.0 &&
        Le is > 0.0 &&
        Qes is > 0.0 &&
        Qms is > 0.0;

    public double? Sd { get; set; }
    public double? Vas { get; set; }
    public double? Bl { get; set; }
    public double? Cms { get; set; }
    public double? Mms { get; set; }
    public double? Xmax { get; set; }

    public double? SizeIn { get; set; }
    public double? CutoutDiameterCm { get; set; }
    public double? MountingDepthCm { get; set; }
    public double? FlangeDiameterCm { get; set; }

    /// <summary>Measured on-axis response (freq → dB), or null when not imported.</summary>
    public MeasuredCurve? MeasuredResponse { get; set; }

    /// <summary>Measured impedance magnitude (freq → Ohm).</summary>
    public MeasuredCurve? MeasuredImpedance { get; set; }

    /// <summary>
    /// Nullable fields copy as they are. The measured curves are cloned, and a null curve stays
    /// null through the ?. operator.
    /// </summary>
    public TweeterConfig Clone() => new()
    {
        Name = Name,
        Fs = Fs,
        SensitivityDb = SensitivityDb,
        ImpedanceOhms = ImpedanceOhms,
        PowerHandlingWatts = PowerHandlingWatts,

        Re = Re,
        Le = Le,
        Qes = Qes,
        Qms = Qms,

        Sd = Sd,
        Vas = Vas,
        Bl = Bl,
        Cms = Cms,
        Mms = Mms,
        Xmax = Xmax,

        SizeIn = SizeIn,
        CutoutDiameterCm = CutoutDiameterCm,
        FlangeDiameterCm = FlangeDiameterCm,
        MountingDepthCm = MountingDepthCm,
        MeasuredResponse = MeasuredResponse?.Clone(),
        MeasuredImpedance = MeasuredImpedance?.Clone()
    };
}
