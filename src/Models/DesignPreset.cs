namespace SpeakerBoxDesigner.Models;

/// <summary>
/// A stored preset: a driver with the design and room settings it was saved with. Loading applies
/// Driver, SizeIn, Manufacturer and DriverType; sections a preset was saved without stay null.
/// </summary>
public class DesignPreset
{
    public string Name { get; set; } = "";
    public string? Manufacturer { get; set; }
    /// <summary>A DriverTypeLabels key.</summary>
    public string? DriverType { get; set; }
    /// <summary>Nominal driver size in inches, applied onto the loaded driver.</summary>
    public double? SizeIn { get; set; }
    public Driver Driver { get; set; } = new();
    public EnclosureConfig? Enclosure { get; set; }
    public RoomGainConfig? RoomGain { get; set; }
    public RoomAdvancedPlacementConfig? AdvancedPlacement { get; set; }
    public CrossoverConfig? Crossover { get; set; }
    public TweeterConfig? Tweeter { get; set; }
    public TwoWayCrossoverConfig? TwoWayCrossover { get; set; }
    public MidrangeConfig? Midrange { get; set; }
    public ThreeWayCrossoverConfig? ThreeWayCrossover { get; set; }
}
