namespace SpeakerBoxDesigner.Services;

/// <summary>
/// A null or empty Outline makes the hole round with DiameterCm; a DepthCm of zero or below makes
/// it a through-cut.
/// </summary>
public sealed record CabinetHole(
    string Label, double DiameterCm, double XCm, double YCm,
    IReadOnlyList<(double X, double Y)>? Outline = null, double DepthCm = 0)
{
    /// <summary>True = a through-cut; false = a pocket of <see cref="DepthCm"/> depth.</summary>
    public bool Through => DepthCm <= 0;

    /// <summary>Bounding width / height of <see cref="Outline"/>, or <c>(Diameter, Diameter)</c> for a round cut.</summary>
    public (double WidthCm, double HeightCm) Size => Outline is { Count: > 0 } o
        ? (o.Max(p => p.X) - o.Min(p => p.X), o.Max(p => p.Y) - o.Min(p => p.Y))
        : (DiameterCm, DiameterCm);
}

public sealed record CabinetPanel(
    string Name, double WidthCm, double HeightCm, double ThicknessCm, int Quantity,
    IReadOnlyList<CabinetHole> Holes);
