namespace SpeakerBoxDesigner.Models;

/// <summary>
/// Configuration for a two-way speaker: one woofer/driver plus one tweeter.
///
/// Recommended operation:
///   - Electronic crossover (active)
///   - Electronic delay for the woofer branch and/or tweeter branch
///   - Electronic EQ per branch
///   - Electronic woofer level / tweeter level
///   - Shared Polypropylen capacitors and air-core inductors
///
/// Passive mode remains available for legacy comparison, but it is explicitly
/// intended for low-power listening and is not recommended for high-power
/// speakers because the inductors can saturate.
/// </summary>
public class TwoWayCrossoverConfig
{
    /// <summary>
    /// Speed of sound, 343 m/s, expressed as centimetres per millisecond. For example, 1 ms
    /// corresponds to 34.3 cm.
    /// </summary>
    public const double CmPerMs = 34.3;

    public bool Enabled { get; set; }

    /// <summary>
    /// Not initialised, so it starts as Electronic, the member with value 0.
    /// </summary>
    public CrossoverMode Mode { get; set; }

    public double FrequencyHz { get; set; } = 2500.0;
    /// <summary>
    /// Order and Alignment are stored separately. The defaults describe a second-order Butterworth
    /// crossover at 2.5 kHz.
    /// </summary>
    public int Order { get; set; } = 2;
    public CrossoverAlignment Alignment { get; set; } = CrossoverAlignment.Butterworth;
    /// <summary>
    /// 0.7071 is about 1/√2, the Butterworth Q.
    /// </summary>
    public double CustomQ { get; set; } = 0.7071;

    /// <summary>
    /// Woofer/driver nominal impedance used by the passive network estimator.
    /// Linked to the driver impedance by default in the UI.
    /// </summary>
    public double WooferImpedanceOhms { get; set; } = 8.0;

    // distance-equivalent offset
    public double DriverOffsetCm { get; set; } = 0.0;

    /// <summary>
    /// null = follow woofer polarity.
    /// false = in-phase.
    /// true = inverted.
    /// </summary>
    public bool? TweeterInverted { get; set; } = null;

    /// <summary>
    /// Optional simultaneous-alignment delay per driver, in milliseconds.
    /// Positive values delay that driver. Negative values advance it, but the
    /// exported value is clamped at 0 because CamillaDSP delays cannot be negative.
    ///
    /// 0.438 ms ≈ 15 cm at 343 m/s.
    /// </summary>
    public double WooferDelayMs { get; set; } = 0.0;
    /// <summary>
    /// The woofer delay is the reference. TweeterDelayOffsetCm uses only the difference, so equal
    /// delays on both drivers give 0 cm.
    /// </summary>
    public double TweeterDelayMs { get; set; } = 0.0;

    /// <summary>
    /// Derived and never stored. It is 0 unless Mode is Electronic. For example, tweeter 0.438 ms
    /// and woofer 0 ms give about 15.02 cm, while tweeter 0 ms and woofer 0.2 ms give -6.86 cm.
    /// </summary>
    public double TweeterDelayOffsetCm =>
        Mode == CrossoverMode.Electronic
            ? (TweeterDelayMs - WooferDelayMs) * CmPerMs
            : 0.0;

    // Electronic level trims per path. Applied before DAC/limiter/power amp.
    public double WooferAttenuationDb { get; set; } = 0.0;
    public double TweeterAttenuationDb { get; set; } = 0.0;

    // Optional electronic EQ bands. Default is none.
    // These are HQPlayer/CamillaDSP-style biquad filters and preserve
    // compression before DAC/limiter/power amplifier.
    public List<EqBand> WooferEqBands { get; set; } = new();
    /// <summary>
    /// Separate lists per branch. Clone copies each band, so the two configs never share band
    /// objects.
    /// </summary>
    public List<EqBand> TweeterEqBands { get; set; } = new();

    // Optional non-Linkwitz-Riley electronic shelf tilts.
    public ShelfFilterConfig TweeterBassShelf { get; set; } = new(3000.0);
    /// <summary>
    /// Only the tweeter branch has shelf filters in a two-way config.
    /// </summary>
    public ShelfFilterConfig TweeterTrebleShelf { get; set; } = new(10000.0);

    // Optional passive-network component selection overrides.
    public bool UseCustomComponents { get; set; }

    // Woofer
    public double? WooferInductorMhOverride { get; set; }
    /// <summary>
    /// The override value and its Include flag are independent. Clone copies both, including a null
    /// value.
    /// </summary>
    public bool IncludeWooferInductorOverride { get; set; }

    public double? WooferCapacitorUfOverride { get; set; }
    public bool IncludeWooferCapacitorOverride { get; set; }

    // Tweeter
    public double? TweeterCapacitorUfOverride { get; set; }
    public bool IncludeTweeterCapacitorOverride { get; set; }

    public double? TweeterInductorMhOverride { get; set; }
    public bool IncludeTweeterInductorOverride { get; set; }

    // Optional bridged L-pad overrides
    public double? WooferLPadSeriesOhmsOverride { get; set; }
    public double? WooferLPadShuntOhmsOverride { get; set; }
    /// <summary>
    /// A single flag governs the series and shunt resistors of the branch L-pad together.
    /// </summary>
    public bool IncludeWooferLPadOverride { get; set; }

    public double? TweeterLPadSeriesOhmsOverride { get; set; }
    public double? TweeterLPadShuntOhmsOverride { get; set; }
    public bool IncludeTweeterLPadOverride { get; set; }

    // Schematic network controls. Values are SI units: Henries and Farads.
    // PassiveApplication pre-populates these from catalog/custom selections;
    // ordinary callers should continue to use the compatibility fields above.
    public PassiveNetwork WooferNetwork { get; set; } = new();
    public PassiveNetwork TweeterNetwork { get; set; } = new();

    /// <summary>
    /// Deep copy of the lists, shelves and networks. A new property left out here makes a clone
    /// fall back to its initialiser default.
    /// </summary>
    public TwoWayCrossoverConfig Clone() => new()
    {
        Enabled = Enabled,
        Mode = Mode,
        FrequencyHz = FrequencyHz,
        Order = Order,
        Alignment = Alignment,
        CustomQ = CustomQ,
        DriverOffsetCm = DriverOffsetCm,
        WooferDelayMs = WooferDelayMs,
        TweeterDelayMs = TweeterDelayMs,
        TweeterInverted = TweeterInverted,
        WooferImpedanceOhms = WooferImpedanceOhms,
        WooferAttenuationDb = WooferAttenuationDb,
        TweeterAttenuationDb = TweeterAttenuationDb,
        UseCustomComponents = UseCustomComponents,
        WooferInductorMhOverride = WooferInductorMhOverride,
        IncludeWooferInductorOverride = IncludeWooferInductorOverride,
        WooferCapacitorUfOverride = WooferCapacitorUfOverride,
        IncludeWooferCapacitorOverride = IncludeWooferCapacitorOverride,
        TweeterCapacitorUfOverride = TweeterCapacitorUfOverride,
        IncludeTweeterCapacitorOverride = IncludeTweeterCapacitorOverride,
        TweeterInductorMhOverride = TweeterInductorMhOverride,
        IncludeTweeterInductorOverride = IncludeTweeterInductorOverride,
        WooferLPadSeriesOhmsOverride = WooferLPadSeriesOhmsOverride,
        WooferLPadShuntOhmsOverride = WooferLPadShuntOhmsOverride,
        IncludeWooferLPadOverride = IncludeWooferLPadOverride,
        TweeterLPadSeriesOhmsOverride = TweeterLPadSeriesOhmsOverride,
        TweeterLPadShuntOhmsOverride = TweeterLPadShuntOhmsOverride,
        IncludeTweeterLPadOverride = IncludeTweeterLPadOverride,
        WooferEqBands = WooferEqBands.Select(b => b.Clone()).ToList(),
        TweeterEqBands = TweeterEqBands.Select(b => b.Clone()).ToList(),
        TweeterBassShelf = TweeterBassShelf.Clone(),
        TweeterTrebleShelf = TweeterTrebleShelf.Clone(),
        WooferNetwork = WooferNetwork.Clone(),
        TweeterNetwork = TweeterNetwork.Clone()
    };
}
