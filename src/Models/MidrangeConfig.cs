/*
 * Holds one midrange driver's settings: nominal ratings, optional electro-mechanical parameters,
 * optional mounting dimensions, an optional separate box and optional measured response and
 * impedance curves. HasRealImpedanceModel tells callers whether the optional electrical parameters
 * are complete enough to model impedance. Clone yields an independent copy.
 */
namespace SpeakerBoxDesigner.Models;

public class MidrangeConfig
{
    public string Name { get; set; } = "Midrange";
    public double Fs { get; set; } = 300.0;
    public double SensitivityDb { get; set; } = 88.0;
    public double ImpedanceOhms { get; set; } = 8.0;
    public double PowerHandlingWatts { get; set; } = 80.0;
    /// <summary>
    /// A null value means the parameter is not given. HasRealImpedanceModel needs Re, Le, Qes and
    /// Qms all positive, so a zero or negative value counts the same as null.
    /// </summary>
    public double? Re { get; set; }
    public double? Le { get; set; }
    public double? Qes { get; set; }
    public double? Qms { get; set; }

    /// <summary>A real electrical-impedance model needs POSITIVE Re/Le/Qes/Qms.</summary>
    public bool HasRealImpedanceModel => Re is > 0 && Le is > 0 && Qes is > 0 && Qms is > 0;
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

    /// <summary>Whether the midrange has its own separate box of BoxVolumeLiters.</summary>
    public bool SeparateBoxEnabled { get; set; }
    public double BoxVolumeLiters { get; set; } = 1.0;

    /// <summary>Optional measured acoustic response of the midrange.</summary>
    public MeasuredCurve? MeasuredResponse { get; set; }

    /// <summary>Optional measured electrical impedance |z| of the midrange.</summary>
    public MeasuredCurve? MeasuredImpedance { get; set; }

    /// <summary>
    /// Scalars and nullables are copied directly. The measured curves are cloned, so list edits on
    /// the copy leave the original untouched, but each curve's minimum-phase cache object stays
    /// shared.
    /// </summary>
    public MidrangeConfig Clone() => new()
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
        SeparateBoxEnabled = SeparateBoxEnabled,
        BoxVolumeLiters = BoxVolumeLiters,
        MeasuredResponse = MeasuredResponse?.Clone(),
        MeasuredImpedance = MeasuredImpedance?.Clone()
    };
}
