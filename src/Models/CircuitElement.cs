namespace SpeakerBoxDesigner.Models;

public class CircuitElement
{
    public ElementPosition Position { get; set; }
    public List<CircuitPart> Parts { get; set; } = new();

    /// <summary>Whether the element's parts are combined in parallel rather than in series.</summary>
    public bool PartsInParallel { get; set; }

    /// <summary>Optional label of the element.</summary>
    public string? Label { get; set; }

    /// <summary>
    /// Parts are cloned one by one, so a copied element's values can change without touching the
    /// original network.
    /// </summary>
    public CircuitElement Clone()
        => new()
        {
            Position = Position,
            PartsInParallel = PartsInParallel,
            Parts = Parts.Select(p => p.Clone()).ToList(),
            Label = Label
        };
}
