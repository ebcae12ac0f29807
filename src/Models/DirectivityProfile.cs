namespace SpeakerBoxDesigner.Models;

/// <summary>
/// DirectivityProfile — the drivers' radiating areas, crossover points and baffle width used
/// for the predicted directivity.
///
/// The radiation is described by an effective Ka = 2·π·f·a, where a is the piston
/// ESTIMATE √(S_d/π) of each radiating driver, weighted across the crossovers. An optional
/// measured directivity can be attached and sampled per frequency.
///
/// Valid only for plane-piston radiators (Ka ≲ 1–2), so it is a predictor, not a guarantee.
/// </summary>
public class DirectivityProfile
{
    /// <summary>Default baffle width b, used when BaffleWidthCm is not positive.</summary>
    public const double DefaultBaffleWidthCm = 30.0;

    /// <summary>Finite-baffle transition constant: the box↔omni fraction is 1/2 where
    /// π·f·b/c equals this, i.e. at f = c·K/(π·b), ≈200 Hz for the default 30 cm baffle.</summary>
    public const double BoxTransitionKHalfWidth = 0.55;

    /// <summary>Exponent applied to the normalized (1 + cos θ)/2 box diffraction shape.</summary>
    public const double BoxShapeExponent = 2.6;

    /// <summary>Default tweeter diaphragm area, cm² (a 1-inch diaphragm, π·1.27²).</summary>
    public const double DefaultTweeterSdCm2 = 5.07;

    /// <summary>Default midrange cone area, cm².</summary>
    public const double DefaultMidrangeSdCm2 = 52.0;

    /// <summary>Directional high-frequency radiation effectively uses ~80% of the nominal
    /// cone diameter.</summary>
    public const double ConeEffectiveDiameterFraction = 0.8;

    /// <summary>Woofer's MEASURED radiating diaphragm area (cm²). Determines when
    /// the radiation leaves the plane-piston model (Ka = 2·π·f·a, a the piston ESTIMATE √(S_d/π)).</summary>
    public double WooferSdCm2 { get; set; }

    /// <summary>Tweeter radiating diaphragm area (cm^2). Null or zero leaves the tweeter out of
    /// a two-way sum and falls back to the default area in a three-way sum.</summary>
    public double? TweeterSdCm2 { get; set; }

    /// <summary>Midrange radiating cone area (cm^2). Null or zero makes it two-way.</summary>
    public double? MidrangeSdCm2 { get; set; }

    /// <summary>Lower crossover frequency. Below it the woofer is the sole source. Null or zero
    /// uses the woofer alone.</summary>
    public double? LowerCrossoverHz { get; set; }

    /// <summary>Upper crossover frequency. With a midrange area it separates midrange and
    /// tweeter in a three-way sum.</summary>
    public double? UpperCrossoverHz { get; set; }

    /// <summary>Reflecting-baffle width b, cm. Zero or negative falls back to
    /// DefaultBaffleWidthCm.</summary>
    public double BaffleWidthCm { get; set; }

    /// <summary>Optional measured directivity of the radiating driver.</summary>
    public MeasuredDirectivity? Measured { get; set; }

    /// <summary>The measured pattern at a frequency, or null when there is none.</summary>
    public MeasuredPatternAtFrequency? MeasuredAt(double frequencyHz) => Measured?.AtFrequency(frequencyHz);

    /// <summary>The box↔omni fraction at a frequency: 1/(1 + x²) with
    /// x = (2·π·f/c)·(b/2)/BoxTransitionKHalfWidth, b the baffle width in metres. It depends
    /// only on the baffle width, not on the box volume or the driver parameters.</summary>
    public double BoxOmniFractionAt(double frequencyHz, double speedOfSound)
    {
        // Holds the full baffle width in metres (30 cm → 0.3). The next line uses half of it.
        double aRad = (BaffleWidthCm > 0.0 ? BaffleWidthCm : DefaultBaffleWidthCm) / 100.0;
        // x = π·f·b/(c·K). With b = 0.3 m and c = 343 m/s, 200 Hz gives x ≈ 1 and a fraction of
        // 0.5, and 400 Hz gives x ≈ 2 and 0.2.
        double k = 2.0 * Math.PI * frequencyHz / speedOfSound * (aRad / 2.0) / BoxTransitionKHalfWidth;
        return 1.0 / (1.0 + k * k);
    }

    /// <summary>The shared box diffraction shape: (1 + cos θ)/2, clamped to [0,1], raised to
    /// BoxShapeExponent.</summary>
    public static double BoxShape(double cosTheta)
        => Math.Pow(Math.Clamp((1.0 + cosTheta) / 2.0, 0.0, 1.0), BoxShapeExponent);

    /// <summary>Resolve a tweeter's radiating diaphragm area (cm^2) from either an explicit
    /// area or its diameter in inches, falling back to DefaultTweeterSdCm2 when neither value
    /// is present. An explicit positive S_d takes precedence.</summary>
    public static double ResolveTweeterSdCm2(double? sdCm2, double? sizeIn)
    {
        // The pattern is false for null, zero, negative and NaN, so any of those falls through to
        // the diameter.
        if (sdCm2 is > 0.0) return sdCm2.Value;
        if (sizeIn is > 0.0)
        {
            // For tweeters the full nominal diameter radiates: 1 inch → r = 1.27 cm → 5.07 cm²,
            // matching DefaultTweeterSdCm2.
            double radiusCm = sizeIn.Value * 2.54 / 2.0;
            return Math.PI * radiusCm * radiusCm;
        }
        return DefaultTweeterSdCm2;
    }

    /// <summary>Cone area of a mid or bass driver: an explicit S_d wins; else π·r² with
    /// r = 80% of the nominal diameter SizeIn; else `defaultSdCm2`.</summary>
    public static double ResolveConeSdCm2(double? sdCm2, double? sizeIn, double defaultSdCm2)
    {
        if (sdCm2 is > 0.0) return sdCm2.Value;
        if (sizeIn is > 0.0)
        {
            // Only 80% of the nominal diameter counts here: 6.5 in → r ≈ 6.60 cm → ≈ 137 cm².
            double radiusCm = sizeIn.Value * ConeEffectiveDiameterFraction * 2.54 / 2.0;
            return Math.PI * radiusCm * radiusCm;
        }
        return defaultSdCm2;
    }

    /// <summary>Crossover order used for the power weights of the crossover branches.</summary>
    public int CrossoverOrder { get; set; } = 2;

    /// <summary>One filter branch's HIGH-SIDE normalized power weight x/(1+x), x = (f/fc)^(2·order):
    /// a LOW PASS is 1 − this, so the pair sums to 1.</summary>
    private static double HighpassPowerWeight(double r, double fc, int order)
    {
        // An order below 1 is treated as 1. At f = fc the weight is 0.5 for any order. One octave
        // above with order 2, x = 2⁴ = 16 and the weight is 16/17 ≈ 0.94.
        double a = Math.Pow(r / fc, 2.0 * Math.Max(order, 1));
        return a / (1.0 + a);
    }

    /// <summary>
    /// Effective Ka = 2·π·f·a (a = √(S_d/π)), weighted across the crossovers: only existing
    /// channels are summed. Without a lower crossover it is the woofer alone. Two-way: woofer
    /// and tweeter weighted by the lower crossover. Three-way additionally uses the midrange
    /// between `LowerCrossoverHz` and `UpperCrossoverHz`.
    /// </summary>
    public double EffectiveKaAt(double frequencyHz, double speedOfSound)
    {
        // A non-positive frequency or woofer area yields 0. A negative area would otherwise give
        // NaN from the square root.
        if (frequencyHz <= 0.0 || WooferSdCm2 <= 0.0) return 0.0;
        double k = 2.0 * Math.PI * frequencyHz / speedOfSound;   // rad/m
        // cm² ÷ 10⁴ = m², and a = √(S_d/π). 220 cm² gives a ≈ 0.0837 m. At 1 kHz with c = 343, k ≈
        // 18.3 rad/m and Ka ≈ 1.53.
        double KaFor(double sdCm2) => k * Math.Sqrt(sdCm2 / 1.0e4 / Math.PI);   // S_d cm² → rad
        double wooferKa = KaFor(WooferSdCm2);
        if (LowerCrossoverHz is <= 0.0 or null) return wooferKa;
        double kHigh = HighpassPowerWeight(frequencyHz, LowerCrossoverHz.Value, CrossoverOrder);
        // Three-way needs both a positive upper crossover and a midrange area. With only one of
        // them set, the two-way branch below is taken.
        if (UpperCrossoverHz is > 0.0 && MidrangeSdCm2 is > 0.0)
        {
            double kUpper = HighpassPowerWeight(frequencyHz, UpperCrossoverHz.Value, CrossoverOrder);
            // The three weights always sum to 1: (1 − h) + h·(1 − u) + h·u.
            double low = 1.0 - kHigh;
            double mid = kHigh * (1.0 - kUpper);
            double top = kHigh * kUpper;
            double tweeterSdCm2 = TweeterSdCm2 is > 0.0 ? TweeterSdCm2.Value : DefaultTweeterSdCm2;
            double tweeterKa = KaFor(tweeterSdCm2);
            return low * wooferKa + mid * KaFor(MidrangeSdCm2.Value) + top * tweeterKa;
        }
        // Without a tweeter area the woofer alone is used at every frequency, even above the lower
        // crossover.
        if (TweeterSdCm2 is > 0.0)
        {
            double lowFraction = 1.0 - kHigh;
            return lowFraction * wooferKa + kHigh * KaFor(TweeterSdCm2.Value);
        }
        return wooferKa;
    }
}
