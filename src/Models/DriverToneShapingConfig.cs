using System.Text.Json.Serialization;

namespace SpeakerBoxDesigner.Models;

/// <summary>Tone shaping per physical driver: a bass shelf, a treble shelf and a Linkwitz
/// transform.</summary>
public class DriverToneShapingConfig
{
    public ShelfFilterConfig BassShelf { get; set; } = new ShelfFilterConfig(80);

    public ShelfFilterConfig TrebleShelf { get; set; } = new ShelfFilterConfig(2500);

    public LinkwitzTransformConfig LinkwitzTransform { get; set; } = new();

    /// <summary>
    /// Each member is copied through its own Clone, so the copy does not share the shelf or
    /// transform objects.
    /// </summary>
    public DriverToneShapingConfig Clone()
        => new()
        {
            BassShelf = BassShelf.Clone(),
            TrebleShelf = TrebleShelf.Clone(),
            LinkwitzTransform = LinkwitzTransform.Clone()
        };
}
