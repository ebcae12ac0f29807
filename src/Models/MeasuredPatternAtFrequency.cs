namespace SpeakerBoxDesigner.Models;

/// <summary>
/// One frequency's interpolated linear gains for the horizontal, vertical-up and
/// vertical-down orbits, one value per 10° step.
/// </summary>
public sealed class MeasuredPatternAtFrequency
{
    /// <summary>
    /// The arrays are stored as passed, not copied, and each needs at least 19 entries.
    /// </summary>
    private readonly double[] _horizontal, _up, _down;
    public MeasuredPatternAtFrequency(double[] horizontal, double[] up, double[] down)
    {
        _horizontal = horizontal;
        _up = up;
        _down = down;
    }

    /// <summary>Angle in 10° steps, clamped to [0, 18]; `verticalShare` in [-1, 1] blends
    /// linearly between the horizontal orbit and the up/down orbit. Linear between the 19
    /// measured rows.</summary>
    public double Gain(double angleSteps, double verticalShare)
    {
        double g = Math.Clamp(angleSteps, 0.0, 18.0);
        // Capping at 17 keeps i0 + 1 within the 19 rows. At 18 steps f becomes 1 and the last row
        // is returned. 4.5 steps (45°) falls halfway between rows 4 and 5.
        int i0 = Math.Min((int)g, 17);
        double f = g - i0;
        double h = _horizontal[i0] + (_horizontal[i0 + 1] - _horizontal[i0]) * f;
        if (verticalShare == 0.0) return h;
        double[] vert = verticalShare > 0.0 ? _up : _down;
        double v = vert[i0] + (vert[i0 + 1] - vert[i0]) * f;
        double w = Math.Min(Math.Abs(verticalShare), 1.0);
        return h * (1.0 - w) + v * w;
    }
}
