/*
 * Holds a list of circuit elements; Clone deep-copies every element and, through it, every part.
 */
namespace SpeakerBoxDesigner.Models;

public class PassiveNetwork
{
    public List<CircuitElement> Elements { get; set; } = new();

    public PassiveNetwork Clone()
        => new()
        {
            Elements = Elements.Select(e => e.Clone()).ToList()
        };
}
