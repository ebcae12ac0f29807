using System.Text.Json.Serialization;

namespace SpeakerBoxDesigner.Models;

/// <summary>
/// One speaker design: the woofer and its box, the single low-pass, tone shaping, tweeter and
/// midrange with their crossovers, the cabinet build, the baffle step, optional measurements, the
/// presets each role came from, and (in memory only) its last simulation in the current room.
/// A new project is a complete design that calculates as it is.
/// </summary>
public class SpeakerProject
{
    /// <summary>Blank shows as "Design N".</summary>
    public string Name { get; set; } = "";
    public Driver Driver { get; set; } = new();
    public EnclosureConfig Enclosure { get; set; } = new();
    public CrossoverConfig Crossover { get; set; } = new();
    public DriverToneShapingConfig DriverToneShaping { get; set; } = new();
    public TweeterConfig Tweeter { get; set; } = new();
    public TwoWayCrossoverConfig TwoWayCrossover { get; set; } = new();
    public MidrangeConfig Midrange { get; set; } = new();
    public ThreeWayCrossoverConfig ThreeWayCrossover { get; set; } = new();
    public BoxGeometryConfig BoxGeometry { get; set; } = new();
    public BaffleStepConfig BaffleStep { get; set; } = new();
    public MeasuredDirectivity? MeasuredDirectivity { get; set; }
    public MeasuredCurve? WooferMeasuredResponse { get; set; }
    /// <summary>Where the measured woofer response takes over; null = the crossover's default.</summary>
    public double? WooferSpliceHz { get; set; }

    // Presets the woofer, tweeter and midrange were loaded from; "" = none.
    public string? SelectedPresetName { get; set; } = "";
    public string? SelectedTweeterPresetName { get; set; } = "";
    public string? SelectedMidrangePresetName { get; set; } = "";

    /// <summary>Overlay this design on the results charts.</summary>
    public bool CompareInResults { get; set; }

    /// <summary>Last simulation of this design in the current room; null = needs calculating. Not stored.</summary>
    [JsonIgnore] public SimulationResult? Result { get; set; }
    /// <summary>The 1/N-octave smoothing Result was calculated with. Not stored.</summary>
    [JsonIgnore] public double ResultSmoothingFraction { get; set; }

    /// <summary>
    /// Deep copy of the design. Result and ResultSmoothingFraction are left out (the copy needs its
    /// own calculation), and so is CompareInResults: a duplicated design starts un-compared, and the
    /// session capture copies the flag itself.
    /// </summary>
    public SpeakerProject Clone() => new()
    {
        Name = Name,
        Driver = Driver.Clone(),
        Enclosure = Enclosure.Clone(),
        Crossover = Crossover.Clone(),
        DriverToneShaping = DriverToneShaping.Clone(),
        Tweeter = Tweeter.Clone(),
        TwoWayCrossover = TwoWayCrossover.Clone(),
        Midrange = Midrange.Clone(),
        ThreeWayCrossover = ThreeWayCrossover.Clone(),
        BoxGeometry = BoxGeometry.Clone(),
        BaffleStep = BaffleStep.Clone(),
        MeasuredDirectivity = MeasuredDirectivity?.Clone(),
        WooferMeasuredResponse = WooferMeasuredResponse?.Clone(),
        WooferSpliceHz = WooferSpliceHz,
        SelectedPresetName = SelectedPresetName,
        SelectedTweeterPresetName = SelectedTweeterPresetName,
        SelectedMidrangePresetName = SelectedMidrangePresetName
    };
}
