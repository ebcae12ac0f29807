using System.Text.Json.Serialization;

namespace SpeakerBoxDesigner.Models;

/// <summary>
/// A loaded CSV measurement curve: frequency points with their levels and optional phase.
/// </summary>
public sealed class MeasuredCurve
{
    /// <summary>Optional phase, degrees, parallel to FrequencyHz.</summary>
    public List<double>? PhaseDeg { get; set; }
    /// <summary>Whether the file's phase column should be used.</summary>
    public bool UseFilePhase { get; set; }
    /// <summary>Timing offset, ms.</summary>
    public double DelayMs { get; set; }
    /// <summary>User's whole-file level offset, dB.</summary>
    public double LevelOffsetDb { get; set; }
    /// <summary>Whether the measurement already contains the baffle-step contribution.</summary>
    public bool IncludesBaffleStep { get; set; }
    /// <summary>Cached minimum-phase data, not serialized.</summary>
    [JsonIgnore] public List<double>? MinimumPhaseDegCache { get; set; }
    /// <summary>
    /// File phase counts only when it is requested, non-empty and exactly as long as FrequencyHz. A
    /// list of another length is treated as no phase, so phases are never paired with the wrong
    /// frequencies.
    /// </summary>
    [JsonIgnore] public bool UsesFilePhase => UseFilePhase && PhaseDeg is { Count: > 0 } p && p.Count == FrequencyHz.Count;
    /// <summary>Deep copy of the curve lists; the phase cache is shared.</summary>
    public MeasuredCurve Clone() => new()
    {
        FileName = FileName,
        FrequencyHz = new List<double>(FrequencyHz),
        Values = new List<double>(Values),
        PhaseDeg = PhaseDeg is not null ? new List<double>(PhaseDeg) : null,
        UseFilePhase = UseFilePhase,
        DelayMs = DelayMs,
        LevelOffsetDb = LevelOffsetDb,
        IncludesBaffleStep = IncludesBaffleStep,
        MinimumPhaseDegCache = MinimumPhaseDegCache
    };

    public string FileName { get; set; } = "";

    /// <summary>
    /// Measurement frequency points in Hz.
    /// </summary>
    public List<double> FrequencyHz { get; set; } = new();

    /// <summary>
    /// Value at each frequency point.
    /// </summary>
    public List<double> Values { get; set; } = new();
}
