/*
 * Holds the Tools tab's scratch state, kept apart from the design being edited: copied drivers and
 * box settings, plus inputs and last results for a lobing probe, a slot-port calculator, a
 * baffle-step calculator and a T-S fit workspace. ImportDriversFrom and
 * ReseedCalculatorsFromCurrentDesign copy values in from a SpeakerProject. The slot-port
 * calculator gets a length from AcousticsEngine, then simulates a vented box to estimate port air
 * speed. The baffle-step members share one shape string that picks circular, spherical or
 * rectangular formulas. Geometry changes go through chamfer clamping, then target-frequency
 * mirroring, then a rerun only when a result already exists.
 */
using System.Linq;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

public class ToolsState
{
    public BoxGeometryConfig ToolsScratchBoxGeometry { get; } = new();
    public EnclosureConfig ToolsScratchEnclosure { get; } = new();
    public Driver ToolsScratchDriver { get; private set; } = new();
    public TweeterConfig ToolsScratchTweeter { get; private set; } = new();
    public MidrangeConfig ToolsScratchMidrange { get; private set; } = new();
    public BaffleStepConfig ToolsScratchBaffleStep { get; } = new();
    public bool ToolsHasTweeter { get; set; }
    public bool ToolsHasMidrange { get; set; }
    public string? ToolsDriversImportedFrom { get; private set; }

    /// <summary>
    /// Clones each driver, so editing them here leaves the design untouched. A tweeter counts as
    /// present when either crossover is enabled, a midrange only with the three-way. Drivers per
    /// box is kept at least 1, so 0 or a negative count becomes 1. All nine flange, depth and
    /// cutout sizes are reset to 0 rather than kept from whichever drivers were loaded before.
    /// </summary>
    public void ImportDriversFrom(SpeakerProject design, string designName)
    {
        ToolsScratchDriver = design.Driver.Clone();
        ToolsScratchTweeter = design.Tweeter.Clone();
        ToolsScratchMidrange = design.Midrange.Clone();
        ToolsHasTweeter = design.TwoWayCrossover.Enabled || design.ThreeWayCrossover.Enabled;
        ToolsHasMidrange = design.ThreeWayCrossover.Enabled;
        ToolsScratchEnclosure.DriversPerBox = System.Math.Max(1, design.Enclosure.DriversPerBox);
        ToolsScratchBoxGeometry.DriverFlangeDiameterCm = ToolsScratchBoxGeometry.DriverDepthCm = ToolsScratchBoxGeometry.CutoutDiameterCm = 0;
        ToolsScratchBoxGeometry.TweeterFlangeDiameterCm = ToolsScratchBoxGeometry.TweeterDepthCm = ToolsScratchBoxGeometry.TweeterCutoutDiameterCm = 0;
        ToolsScratchBoxGeometry.MidrangeFlangeDiameterCm = ToolsScratchBoxGeometry.MidrangeDepthCm = ToolsScratchBoxGeometry.MidrangeCutoutDiameterCm = 0;
        ToolsDriversImportedFrom = designName;
    }

    // Lobing probe
    public double LobingSpacingCm { get; set; } = 15.0;
    public double LobingFrequencyHz { get; set; } = 2000.0;
    public int LobingOrder { get; set; } = 2;
    /// <summary>
    /// Defaults to 1/√2.
    /// </summary>
    public double LobingCustomQ { get; set; } = 0.7071;
    public CrossoverAlignment LobingAlignment { get; set; }
    public double LobingTweeterDelayMs { get; set; }
    public bool LobingWooferInverted { get; set; }
    public bool LobingTweeterInverted { get; set; }

    // Slot port calculator
    public double SlotPortCalcVolumeLiters { get; set; } = 40.0;
    public double SlotPortCalcFbHz { get; set; } = 30.0;
    public double SlotPortCalcWidthCm { get; set; } = 5.0;
    public double SlotPortCalcHeightCm { get; set; } = 20.0;
    public int SlotPortCalcNumberOfPorts { get; set; } = 1;
    /// <summary>
    /// Null until a run succeeds, and set back to null by a failed run or a resync.
    /// </summary>
    public (double LengthCm, double AreaCm2, double EquivalentDiameterCm)? SlotPortCalcResult { get; set; }
    public double? SlotPortCalcVelocityMs { get; set; }
    /// <summary>
    /// Empty when there is nothing to flag; otherwise one of the keys set by RunSlotPortCalculator.
    /// </summary>
    public string SlotPortCalcStatusKey { get; set; } = "";

    /// <summary>
    /// The driver sync runs last, so the mirrored target frequency uses the new taper size. The
    /// enclosure sync has already cleared the baffle-step result, so no recalculation follows.
    /// </summary>
    public void ReseedCalculatorsFromCurrentDesign(SpeakerProject design)
    {
        SyncSlotPortCalculatorFromEnclosure(design.Enclosure);
        SyncBaffleStepCalculatorFromEnclosure(design.BoxGeometry);
        SyncBaffleStepDriverTaperSizeFromDriver(design.Driver);
    }

    /// <summary>
    /// Clears the result, speed and status so output from earlier inputs is not shown beside the
    /// new volume and tuning.
    /// </summary>
    public void SyncSlotPortCalculatorFromEnclosure(EnclosureConfig enclosure)
    {
        SlotPortCalcVolumeLiters = enclosure.BoxVolumeLiters;
        SlotPortCalcFbHz = enclosure.TuningFrequencyHz;
        SlotPortCalcResult = null;
        SlotPortCalcVelocityMs = null;
        SlotPortCalcStatusKey = "";
    }

    public void RunSlotPortCalculator(AcousticsEngine engine, Driver driver, EnclosureConfig enclosure)
    {
        var result = AcousticsEngine.SlotPortLength(SlotPortCalcVolumeLiters, SlotPortCalcFbHz, SlotPortCalcWidthCm, SlotPortCalcHeightCm, SlotPortCalcNumberOfPorts);
        // A null length means the inputs could not be turned into a slot; all output is cleared.
        if (result is null)
        {
            SlotPortCalcResult = null;
            SlotPortCalcVelocityMs = null;
            SlotPortCalcStatusKey = "tools_slotport_status_invalid";
            return;
        }

        SlotPortCalcResult = result;
        // A slot of 0.5 cm or less is flagged as too short, but the result is still kept and the
        // air speed is still worked out.
        SlotPortCalcStatusKey = result.Value.LengthCm <= 0.5 ? "tools_slotport_status_too_short" : "";

        // Works on a clone, so the design's enclosure is never changed. It is forced to vented and
        // tuned with the calculator's volume and Fb. The slot is stood in for by one round port of
        // the equivalent diameter.
        var probe = enclosure.Clone();
        probe.Type = EnclosureType.Vented;
        probe.BoxVolumeLiters = SlotPortCalcVolumeLiters;
        probe.TuningFrequencyHz = SlotPortCalcFbHz;
        probe.PortDiameterCm = result.Value.EquivalentDiameterCm;
        probe.NumberOfPorts = 1;
        var probeResult = engine.Simulate(driver, probe, null, null);
        // Takes the highest speed across the simulated sweep. An empty sweep, or any NaN or
        // infinite point, leaves the speed null.
        SlotPortCalcVelocityMs = probeResult.PortVelocityMsAtRatedPower.Count > 0 && probeResult.PortVelocityMsAtRatedPower.All(double.IsFinite)
            ? probeResult.PortVelocityMsAtRatedPower.Max()
            : null;
    }

    // Baffle-step calculator
    public double BaffleStepCalcWidthCm { get; set; } = 30.0;
    public double BaffleStepCalcImpedanceOhms { get; set; } = 8.0;
    public double BaffleStepCalcAttenuationDb { get; set; } = 6.0;
    public string BaffleStepCalcShape { get; set; } = "Rectangular";
    public double BaffleStepCalcDiameterCm { get; set; } = 30.0;
    /// <summary>Optional driver-taper terminus diameter (inches).</summary>
    public double BaffleStepCalcDriverTaperDiameterIn { get; set; } = 6.5;
    public double BaffleStepCalcHeightCm { get; set; } = 30.0;
    public double BaffleStepCalcTargetFrequencyHz { get; set; } = 300.0;
    /// <summary>
    /// Null until RunBaffleStepCalculator succeeds; resyncing from the enclosure clears it.
    /// </summary>
    public (double FrequencyHz, double ResistorOhms, double InductorMh)? BaffleStepCalcResult { get; set; }
    public bool BaffleStepCalcDriverTaper { get; set; }
    public double BaffleStepCalcChamferCm { get; set; }

    /// <summary>
    /// Width and height come from the external box size. The chamfer is then clamped to the new
    /// limit before the auto frequency is mirrored.
    /// </summary>
    public void SyncBaffleStepCalculatorFromEnclosure(BoxGeometryConfig boxGeometry)
    {
        BaffleStepCalcWidthCm = boxGeometry.ExternalWidthCm;
        BaffleStepCalcHeightCm = boxGeometry.ExternalHeightCm;
        BaffleStepCalcResult = null;
        ClampBaffleStepChamferCm();
        MirrorBaffleStepTargetFrequency();
    }

    public void SyncBaffleStepDriverTaperSizeFromDriver(Driver driver)
    {
        // A driver with no positive Sd keeps the previous taper diameter, but the geometry update
        // still runs.
        if (driver.Sd > 0)
        {
            // Sd/π gives the squared radius, so this is the radius in cm; doubling and dividing by
            // 2.54 gives the diameter in inches. For example, Sd 132 cm² gives radius 6.48 cm,
            // diameter 12.96 cm, about 5.10 in.
            var diameterCm = System.Math.Sqrt(driver.Sd / System.Math.PI);
            BaffleStepCalcDriverTaperDiameterIn = diameterCm * 2 / 2.54;
        }

        OnBaffleStepGeometryChanged();
    }

    /// <summary>Driver-taper terminus area (cm²) from the in-panel diameter (inches).</summary>
    public double BaffleStepDriverTaperSdCm2FromDiameterIn(double diameterIn)
    {
        // Inverse of the driver sync. For example, 6.5 in gives radius 8.255 cm and area about
        // 214.1 cm².
        if (diameterIn <= 0) return 0;
        var radiusCm = diameterIn * 2.54 / 2;
        return System.Math.PI * radiusCm * radiusCm;
    }

    /// <summary>Taper-terminus Sd (cm²) — 0 when the taper is off.</summary>
    public double EffectiveBaffleStepDriverSdCm2() =>
        BaffleStepCalcDriverTaper ? BaffleStepDriverTaperSdCm2FromDiameterIn(BaffleStepCalcDriverTaperDiameterIn) : 0;

    /// <summary>
    /// Uses chamfer and driver taper. Any shape other than "Circular" or "Spherical", including
    /// "Rectangular", falls to the width-and-height formula.
    /// </summary>
    public double ComputeAutoBaffleStepFrequencyHz() =>
        BaffleStepCalcShape switch
        {
            "Circular" => AcousticsEngine.CircularBaffleStepFrequencyHz(BaffleStepCalcDiameterCm, BaffleStepCalcChamferCm, EffectiveBaffleStepDriverSdCm2()),
            "Spherical" => AcousticsEngine.SphericalBaffleStepFrequencyHz(BaffleStepCalcDiameterCm),
            _ => AcousticsEngine.AdvancedBaffleStepFrequencyHz(BaffleStepCalcWidthCm, BaffleStepCalcHeightCm, BaffleStepCalcChamferCm, EffectiveBaffleStepDriverSdCm2(), true, true),
        };

    /// <summary>
    /// The same shapes without chamfer or taper terms.
    /// </summary>
    public double ComputeRawBaffleStepFrequencyHz() =>
        BaffleStepCalcShape switch
        {
            "Circular" => AcousticsEngine.CircularBaffleStepFrequencyHz(BaffleStepCalcDiameterCm, 0, 0),
            "Spherical" => AcousticsEngine.SphericalBaffleStepFrequencyHz(BaffleStepCalcDiameterCm),
            _ => AcousticsEngine.BaffleStepFrequencyHz(BaffleStepCalcWidthCm, BaffleStepCalcHeightCm),
        };

    /// <summary>
    /// The returned function reads the properties each time it is called, so later edits change the
    /// curve it draws.
    /// </summary>
    public System.Func<double, double> ComputeBaffleStepShapeCurve() =>
        BaffleStepCalcShape switch
        {
            "Circular" => f => AcousticsEngine.CircularBaffleStepResponseDb(f, BaffleStepCalcDiameterCm, BaffleStepCalcChamferCm, EffectiveBaffleStepDriverSdCm2()),
            "Spherical" => f => AcousticsEngine.SphericalBaffleStepResponseDb(f, BaffleStepCalcDiameterCm),
            _ => f => AcousticsEngine.AdvancedBaffleStepResponseDb(f, BaffleStepCalcWidthCm, BaffleStepCalcHeightCm, BaffleStepCalcChamferCm, EffectiveBaffleStepDriverSdCm2(), true, true),
        };

    public string ComputeBaffleStepShapeLegendKey() =>
        BaffleStepCalcShape switch
        {
            "Circular" => "tools_bsc_chart_legend_circular",
            "Spherical" => "tools_bsc_chart_legend_spherical",
            _ => "tools_bsc_chart_legend_advanced",
        };

    /// <summary>
    /// Overwrites the target only when the auto value is positive, rounded to whole hertz; 382.6 Hz
    /// becomes 383.
    /// </summary>
    public void MirrorBaffleStepTargetFrequency()
    {
        var fHz = ComputeAutoBaffleStepFrequencyHz();
        if (fHz > 0)
            BaffleStepCalcTargetFrequencyHz = System.Math.Round(fHz);
    }

    /// <summary>
    /// Uses the target frequency, whether mirrored or edited by hand. The result is kept only if
    /// frequency, resistor and inductor are all positive.
    /// </summary>
    public void RunBaffleStepCalculator()
    {
        var fHz = BaffleStepCalcTargetFrequencyHz;
        var (resistorOhms, inductorMh) = AcousticsEngine.BaffleStepCorrectionComponents(fHz, BaffleStepCalcImpedanceOhms, BaffleStepCalcAttenuationDb);
        BaffleStepCalcResult = (fHz > 0 && resistorOhms > 0 && inductorMh > 0) ? (fHz, resistorOhms, inductorMh) : null;
    }

    /// <summary>
    /// A chamfer can be at most half the diameter, or half the smaller side, and never below 0; for
    /// example 30 × 20 cm allows 10 cm. Spherical has no limit.
    /// </summary>
    public double MaxBaffleStepChamferCm() =>
        BaffleStepCalcShape switch
        {
            "Circular" => System.Math.Max(BaffleStepCalcDiameterCm / 2.0, 0),
            "Spherical" => double.MaxValue,
            _ => System.Math.Max(System.Math.Min(BaffleStepCalcWidthCm, BaffleStepCalcHeightCm) / 2.0, 0),
        };

    /// <summary>
    /// Only lowers the chamfer; a value under the limit, negative included, is left as it is.
    /// </summary>
    public void ClampBaffleStepChamferCm()
    {
        var maxCm = MaxBaffleStepChamferCm();
        if (BaffleStepCalcChamferCm > maxCm)
            BaffleStepCalcChamferCm = maxCm;
    }

    /// <summary>
    /// Clamping first keeps the auto frequency from using an oversized chamfer. Mirroring next
    /// means any rerun uses the new target.
    /// </summary>
    public void OnBaffleStepGeometryChanged()
    {
        ClampBaffleStepChamferCm();
        MirrorBaffleStepTargetFrequency();
        RunBaffleStepCalculatorIfCalculated();
    }

    /// <summary>
    /// A calculator that has never produced a result stays empty instead of showing an unrequested
    /// one.
    /// </summary>
    public void RunBaffleStepCalculatorIfCalculated()
    {
        if (BaffleStepCalcResult.HasValue)
            RunBaffleStepCalculator();
    }

    // T-S from impedance workspace — held in tools-scope so it survives
    // switching between tools operations.
    public TsFromImpedanceState TsFromImpedance { get; } = new();
}

/// <summary>T-S fit workspace for the Tools tab's "T-S from impedance" op:
/// the imported impedance curve(s) and the most recent fit's values.</summary>
public class TsFromImpedanceState
{
    public SpeakerBoxDesigner.Models.MeasuredCurve? FreeAir { get; set; }

    public string SecondKind { get; set; } = "mass";

    public SpeakerBoxDesigner.Models.MeasuredCurve? Second { get; set; }

    public string PresetName { get; set; } = "";

    /// <summary>
    /// Nullable so that a missing value stays distinct from zero.
    /// </summary>
    public double? ReOhms { get; set; }

    public double? AddedMassG { get; set; }

    public double? BoxLitres { get; set; }

    public double? SdCm2 { get; set; }

    public double? XmaxMm { get; set; }

    public double? PeWatts { get; set; }

    public string Status { get; set; } = "";
}
