namespace SpeakerBoxDesigner.Models;

/// <summary>
/// Configuration for a three-way speaker: woofer + mid-bass + tweeter.
///
/// Recommended operation:
///   - Electronic crossover (active)
///   - Electronic delay per branch
///   - Electronic EQ per branch
///   - Electronic tweeter level
///   - Shared Polypropylen capacitors and air-core inductors
///
/// Passive mode remains available for legacy comparison, but it is explicitly
/// intended for low-power listening and is not recommended for high-power
/// speakers because the inductors can saturate.
/// </summary>
public class ThreeWayCrossoverConfig
{
    /// <summary>
    /// Defaults to false, so a new config carries every setting below without switching the
    /// crossover on.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Not initialised, so it starts as Electronic, the member with value 0, and the delay-derived
    /// offsets below are live by default.
    /// </summary>
    public CrossoverMode Mode { get; set; }

    // Default: 500 Hz / 3 kHz.
    public double LowMidFrequencyHz { get; set; } = 500.0;
    /// <summary>
    /// With LowMidFrequencyHz these split the band into three. The defaults put the mid branch
    /// between 500 Hz and 3 kHz.
    /// </summary>
    public double MidHighFrequencyHz { get; set; } = 3000.0;

    // Default: 2nd order / 12 dB/oct.
    public int Order { get; set; } = 2;
    /// <summary>
    /// Alignment and Order are independent settings. Changing one leaves the other as it was.
    /// </summary>
    public CrossoverAlignment Alignment { get; set; } = CrossoverAlignment.Butterworth;
    /// <summary>
    /// 0.7071 is about 1/√2, the Butterworth Q, so switching to Custom starts from the same shape
    /// as the default alignment.
    /// </summary>
    public double CustomQ { get; set; } = 0.7071;

    /// <summary>
    /// Nominal load in ohms. The default of 8 matches the tweeter default in TweeterConfig.
    /// </summary>
    public double WooferImpedanceOhms { get; set; } = 8.0;

    // Distance-equivalent offsets (in displayed units: cm or inches)
    // Negative = move that driver closer to the listener (towards the front)
    // Positive = move it further back.
    // 0 / empty = aligned with the woofer wherever the woofer is placed.
    public double MidOffsetCm { get; set; } = 0.0;

    /// <summary>
    /// null = follow woofer polarity.
    /// false = in-phase.
    /// true = inverted.
    /// </summary>
    public bool? MidInverted { get; set; } = null;

    /// <summary>
    /// Three-state like MidInverted. Clone copies the null, so "follow woofer" survives a copy.
    /// </summary>
    public bool? TweeterInverted { get; set; } = null;

    // Optional electronic alignment delay per driver after offset conversion.
    // Positive = delay driver. Negative = advance driver, clamped to zero in actual export.
    // Example: 0.438 ms corresponds to about 15 cm at 343 m/s.
    public double MidDelayOffsetCm => Mode == CrossoverMode.Electronic
        ? (MidDelayMs - WooferDelayMs) * 34.3
        : 0.0;

    /// <summary>
    /// Both delay-derived offsets subtract WooferDelayMs, so the woofer is the zero reference.
    /// Adding the same delay to all three drivers leaves MidDelayOffsetCm and TweeterDelayOffsetCm
    /// unchanged.
    /// </summary>
    public double WooferDelayMs { get; set; } = 0.0;
    /// <summary>
    /// MidDelayOffsetCm scales the mid delay by 34.3 cm per ms, i.e. 343 m/s. For example, 0.438 ms
    /// against a 0 ms woofer gives about 15.02 cm.
    /// </summary>
    public double MidDelayMs { get; set; } = 0.0;
    public double TweeterDelayMs { get; set; } = 0.0;

    /// <summary>
    /// Read-only and never stored. Clone rebuilds it from the delays and Mode. It is 0 unless Mode
    /// is Electronic. For example, tweeter 0.5 ms and woofer 0.2 ms give 0.3 × 34.3 = 10.29 cm.
    /// </summary>
    public double TweeterDelayOffsetCm => Mode == CrossoverMode.Electronic
        ? (TweeterDelayMs - WooferDelayMs) * 34.3
        : 0.0;

    /// <summary>
    /// A stored distance offset, separate from the delay-derived TweeterDelayOffsetCm. It follows
    /// the same sign convention as MidOffsetCm: negative means towards the front.
    /// </summary>
    public double TweeterOffsetCm { get; set; } = 0.0;

    // Electronic level trims per path, preserving compression before DAC/limiter/amp.
    public double WooferAttenuationDb { get; set; } = 0.0;
    /// <summary>
    /// Per-branch level in dB. The default of 0 leaves each branch at its unaltered level.
    /// </summary>
    public double MidAttenuationDb { get; set; } = 0.0;
    public double TweeterAttenuationDb { get; set; } = 0.0;

    // Optional HQPlayer/CamillaDSP-style EQ filters.
    public List<EqBand> WooferEqBands { get; set; } = new();
    /// <summary>
    /// Each branch owns its own list. Clone copies every band, so editing a cloned band never
    /// reaches the original.
    /// </summary>
    public List<EqBand> MidEqBands { get; set; } = new();
    public List<EqBand> TweeterEqBands { get; set; } = new();

    // Optional non-Linkwitz-Riley electronic shelf tilts.
    public ShelfFilterConfig MidBassShelf { get; set; } = new(300.0);
    public ShelfFilterConfig MidTrebleShelf { get; set; } = new(3000.0);
    /// <summary>
    /// Only the mid branch has a Linkwitz transform. The woofer and tweeter have none here.
    /// </summary>
    public LinkwitzTransformConfig MidLinkwitzTransform { get; set; } = new(200.0);
    public ShelfFilterConfig TweeterBassShelf { get; set; } = new(3000.0);
    public ShelfFilterConfig TweeterTrebleShelf { get; set; } = new(10000.0);

    // Optional passive-network component selection overrides.
    public bool UseCustomComponents { get; set; }

    // Woofer
    public double? WooferInductorMhOverride { get; set; }
    /// <summary>
    /// The value and its Include flag are stored separately. A value can be kept while the flag is
    /// off, and Clone copies both as they are.
    /// </summary>
    public bool IncludeWooferInductorOverride { get; set; }

    public double? WooferCapacitorUfOverride { get; set; }
    public bool IncludeWooferCapacitorOverride { get; set; }

    // Mid (high-pass)
    public double? MidHighpassCapacitorUfOverride { get; set; }
    public bool IncludeMidHighpassCapacitorOverride { get; set; }

    public double? MidHighpassInductorMhOverride { get; set; }
    public bool IncludeMidHighpassInductorOverride { get; set; }

    // Mid (low-pass)
    public double? MidLowpassInductorMhOverride { get; set; }
    public bool IncludeMidLowpassInductorOverride { get; set; }

    public double? MidLowpassCapacitorUfOverride { get; set; }
    public bool IncludeMidLowpassCapacitorOverride { get; set; }

    // Tweeter
    public double? TweeterCapacitorUfOverride { get; set; }
    public bool IncludeTweeterCapacitorOverride { get; set; }

    public double? TweeterInductorMhOverride { get; set; }
    public bool IncludeTweeterInductorOverride { get; set; }

    // Optional bridged L-pad overrides
    public double? WooferLPadSeriesOhmsOverride { get; set; }
    public double? WooferLPadShuntOhmsOverride { get; set; }
    /// <summary>
    /// One flag covers both L-pad resistors of a branch. The series and shunt values can still be
    /// null independently.
    /// </summary>
    public bool IncludeWooferLPadOverride { get; set; }

    public double? MidLPadSeriesOhmsOverride { get; set; }
    public double? MidLPadShuntOhmsOverride { get; set; }
    public bool IncludeMidLPadOverride { get; set; }

    public double? TweeterLPadSeriesOhmsOverride { get; set; }
    public double? TweeterLPadShuntOhmsOverride { get; set; }
    public bool IncludeTweeterLPadOverride { get; set; }

    // Schematic network controls. Values are SI units: Henries and Farads.
    // PassiveApplication pre-populates these from catalog/custom selections;
    // ordinary callers should continue to use the compatibility fields above.
    public PassiveNetwork WooferNetwork { get; set; } = new();
    /// <summary>
    /// Each branch has its own network instance. Clone copies all three, so schematic edits on a
    /// copy stay on the copy.
    /// </summary>
    public PassiveNetwork MidNetwork { get; set; } = new();
    public PassiveNetwork TweeterNetwork { get; set; } = new();

    /// <summary>
    /// Deep copy: EQ lists, shelves, the Linkwitz transform and the networks are cloned, not
    /// shared. A property added to the class must also be listed here, or a clone silently gets its
    /// initialiser default.
    /// </summary>
    public ThreeWayCrossoverConfig Clone() => new()
    {
        Enabled = Enabled,
        Mode = Mode,
        LowMidFrequencyHz = LowMidFrequencyHz,
        MidHighFrequencyHz = MidHighFrequencyHz,
        Order = Order,
        Alignment = Alignment,
        CustomQ = CustomQ,
        MidOffsetCm = MidOffsetCm,
        MidInverted = MidInverted,
        TweeterInverted = TweeterInverted,
        TweeterOffsetCm = TweeterOffsetCm,
        WooferDelayMs = WooferDelayMs,
        MidDelayMs = MidDelayMs,
        TweeterDelayMs = TweeterDelayMs,
        WooferImpedanceOhms = WooferImpedanceOhms,
        WooferAttenuationDb = WooferAttenuationDb,
        MidAttenuationDb = MidAttenuationDb,
        TweeterAttenuationDb = TweeterAttenuationDb,
        UseCustomComponents = UseCustomComponents,
        WooferInductorMhOverride = WooferInductorMhOverride,
        IncludeWooferInductorOverride = IncludeWooferInductorOverride,
        WooferCapacitorUfOverride = WooferCapacitorUfOverride,
        IncludeWooferCapacitorOverride = IncludeWooferCapacitorOverride,
        MidHighpassCapacitorUfOverride = MidHighpassCapacitorUfOverride,
        IncludeMidHighpassCapacitorOverride = IncludeMidHighpassCapacitorOverride,
        MidHighpassInductorMhOverride = MidHighpassInductorMhOverride,
        IncludeMidHighpassInductorOverride = IncludeMidHighpassInductorOverride,
        MidLowpassInductorMhOverride = MidLowpassInductorMhOverride,
        IncludeMidLowpassInductorOverride = IncludeMidLowpassInductorOverride,
        MidLowpassCapacitorUfOverride = MidLowpassCapacitorUfOverride,
        IncludeMidLowpassCapacitorOverride = IncludeMidLowpassCapacitorOverride,
        TweeterCapacitorUfOverride = TweeterCapacitorUfOverride,
        IncludeTweeterCapacitorOverride = IncludeTweeterCapacitorOverride,
        TweeterInductorMhOverride = TweeterInductorMhOverride,
        IncludeTweeterInductorOverride = IncludeTweeterInductorOverride,
        WooferLPadSeriesOhmsOverride = WooferLPadSeriesOhmsOverride,
        WooferLPadShuntOhmsOverride = WooferLPadShuntOhmsOverride,
        IncludeWooferLPadOverride = IncludeWooferLPadOverride,
        MidLPadSeriesOhmsOverride = MidLPadSeriesOhmsOverride,
        MidLPadShuntOhmsOverride = MidLPadShuntOhmsOverride,
        IncludeMidLPadOverride = IncludeMidLPadOverride,
        TweeterLPadSeriesOhmsOverride = TweeterLPadSeriesOhmsOverride,
        TweeterLPadShuntOhmsOverride = TweeterLPadShuntOhmsOverride,
        IncludeTweeterLPadOverride = IncludeTweeterLPadOverride
        ,
        WooferEqBands = WooferEqBands.Select(b => b.Clone()).ToList(),
        MidEqBands = MidEqBands.Select(b => b.Clone()).ToList(),
        TweeterEqBands = TweeterEqBands.Select(b => b.Clone()).ToList(),
        MidBassShelf = MidBassShelf.Clone(),
        MidTrebleShelf = MidTrebleShelf.Clone(),
        MidLinkwitzTransform = MidLinkwitzTransform.Clone(),
        TweeterBassShelf = TweeterBassShelf.Clone(),
        TweeterTrebleShelf = TweeterTrebleShelf.Clone(),
        WooferNetwork = WooferNetwork.Clone(),
        MidNetwork = MidNetwork.Clone(),
        TweeterNetwork = TweeterNetwork.Clone()
    };
}
