namespace SpeakerBoxDesigner.Models;

public class CircuitPart
{
    /// <summary>
    /// Kind sets the unit of Value: 2.2 mH is stored as 0.0022 and 10 µF as 0.00001.
    /// </summary>
    public PartKind Kind { get; set; }

    /// <summary>Value in the part's standard unit: Ω (Resistor), H (Inductor — NEVER mH), F (Capacitor).</summary>
    public double Value { get; set; }

    /// <summary>DC resistance of the part, Ω.</summary>
    public double DcResistanceOhms { get; set; }

    public CircuitPart Clone()
        => new()
        {
            Kind = Kind,
            Value = Value,
            DcResistanceOhms = DcResistanceOhms
        };
}
