namespace SpeakerBoxDesigner.Models;

/// <summary>
/// Measured directivity of one driver — 1/12-octave points, horizontal and both vertical
/// orbits every 10°, levels in dB.
/// </summary>
public sealed class MeasuredDirectivity
{
    public string Source { get; set; } = "";
    public int HorizontalAnglesMeasured { get; set; }
    public int VerticalAnglesMeasured { get; set; }
    public List<double> FrequencyHz { get; set; } = new();
    public List<List<double>> HorizontalDb { get; set; } = new();
    public List<List<double>> VerticalUpDb { get; set; } = new();
    public List<List<double>> VerticalDownDb { get; set; } = new();
    public const int PointsPerOctave = 12;
    public const int AngleStepDeg = 10;
    public const int AngleCount = 19;
    /// <summary>
    /// Needs at least two frequencies. Each of the three orbits needs 19 angle rows, 0° to 180° in
    /// 10° steps, and each row as long as FrequencyHz.
    /// </summary>
    public bool IsUsable =>
        FrequencyHz.Count >= 2 && Complete(HorizontalDb) && Complete(VerticalUpDb) && Complete(VerticalDownDb);

    private bool Complete(List<List<double>> orbit) =>
        orbit.Count == AngleCount && orbit.All(a => a != null && a.Count == FrequencyHz.Count);

    /// <summary>The measured pattern at a frequency: each orbit's rows interpolated
    /// log-frequency (linear in dB) and converted to linear gain; above the last row the last
    /// row is used. Null below the measured band or when the data is incomplete.</summary>
    public MeasuredPatternAtFrequency? AtFrequency(double frequencyHz)
    {
        // The negated comparison also rejects NaN. FrequencyHz is expected in ascending order.
        if (!IsUsable || !(frequencyHz >= FrequencyHz[0])) return null;
        int n = FrequencyHz.Count;
        // hi starts at 1 and stops at n − 1, so lo and hi stay valid indices even above the last
        // row.
        int hi = 1;
        while (hi < n - 1 && FrequencyHz[hi] < frequencyHz) hi++;
        int lo = hi - 1;
        // Fraction in log frequency: with rows at 100 and 200 Hz, 141 Hz gives t ≈ 0.5.
        double t = frequencyHz >= FrequencyHz[n - 1]
            ? 1.0
            : Math.Log(frequencyHz / FrequencyHz[lo]) / Math.Log(FrequencyHz[hi] / FrequencyHz[lo]);
        double[] Row(List<List<double>> orbit)
        {
            var r = new double[AngleCount];
            for (int a = 0; a < AngleCount; a++)
            {
                double db = orbit[a][lo] + (orbit[a][hi] - orbit[a][lo]) * t;
                // dB to linear amplitude: 0 dB → 1, −6 dB → ≈ 0.5.
                r[a] = Math.Pow(10.0, db / 20.0);
            }
            return r;
        }
        // Row reads t through the closure, so this clamp applies because it runs before the Row
        // calls below.
        t = Math.Clamp(t, 0.0, 1.0);
        return new MeasuredPatternAtFrequency(Row(HorizontalDb), Row(VerticalUpDb), Row(VerticalDownDb));
    }

    public MeasuredDirectivity Clone() => new()
    {
        Source = Source,
        HorizontalAnglesMeasured = HorizontalAnglesMeasured,
        VerticalAnglesMeasured = VerticalAnglesMeasured,
        FrequencyHz = new List<double>(FrequencyHz),
        HorizontalDb = HorizontalDb.Select(a => new List<double>(a)).ToList(),
        VerticalUpDb = VerticalUpDb.Select(a => new List<double>(a)).ToList(),
        VerticalDownDb = VerticalDownDb.Select(a => new List<double>(a)).ToList()
    };
}
