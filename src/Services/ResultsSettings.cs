using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// View options and load-point selections for Results.
/// </summary>
public class ResultsSettings
{
    /// <summary>The user's edit mode (Simplified toggle). In Simplified mode the Results cards are
    /// collapsed: everything still computes, but the detail is hidden.</summary>
    public bool SimplifiedMode { get; set; } = false;

    /// <summary>Frequency sweep range for the Results charts, in Hz.</summary>
    public double SweepFMinHz { get; set; } = 10.0;
    /// <summary>
    /// The room card's slow-sweep warning compares this with HighResolutionSlowSweepFMaxHz (4000
    /// Hz). The 500 Hz default stays below it.
    /// </summary>
    public double SweepFMaxHz { get; set; } = 500.0;

    /// <summary>Chart-only SPL smoothing width, as a fraction of an octave (1/N octave). Default 3.</summary>
    public double SplSmoothingFractionOfOctave { get; set; } = 3.0;

    /// <summary>Results view mode: clean computed results by default, or show the full chrome when on.</summary>
    public bool ResultsCleanView { get; set; } = false;

    /// <summary>SPL chart: show the SPL at 2 m curve. Off by default.</summary>
    public bool SplChartShowAbsolute { get; set; } = false;

    /// <summary>SPL chart: show the SPL in room curve. Off by default.</summary>
    public bool SplChartShowRoom { get; set; } = false;

    /// <summary>Speaker chart: show the imported measurement overlays. Off by default.</summary>
    public bool MeasurementOverlaysOnSpeakerChart { get; set; } = false;

    /// <summary>Count of measurements whose first sweep point was dropped as measurement-system noise.</summary>
    public int MeasurementOffsetFixups { get; set; } = 0;

    /// <summary>Count of measurements whose frequencies outside their measured range were dropped.</summary>
    public int MeasurementValidAboveFixups { get; set; } = 0;

    /// <summary>Room sensitivity chart: show the level relative to the predicted on-axis SPL instead of
    /// the absolute estimate. Off by default.</summary>
    public bool RoomSensitivityShowRelative { get; set; } = false;

    /// <summary>Room chart: show the imported measured-response (SPL) curves. On by default.</summary>
    public bool MeasurementOverlaysOnRoomChart { get; set; } = true;

    /// <summary>The imported measurement curves shown as chart overlays.</summary>
    public System.Collections.Generic.List<ImportedMeasurement> ImportedMeasurements { get; } = new();

    /// <summary>Status of the last single-file measurement import, shown in the imported-measurement card.</summary>
    public string MeasurementImportStatus { get; set; } = "";

    /// <summary>Results tab operating-point controls: how the speaker is driven. Mode is "rated" or
    /// "voltage" (a chosen drive level); the defaults keep the standard rated assumption.</summary>
    public string OperatingPowerMode { get; set; } = "rated";
    /// <summary>
    /// OperatingPowerMode is a plain string, not an enum. Nothing here rejects a value other than
    /// "rated" or "voltage", so readers must handle one.
    /// </summary>
    public double OperatingPowerVoltageRms { get; set; } = 2.83;
    /// <summary>
    /// Voltage, watts and percent are kept as separate properties. Changing the mode leaves the
    /// other values as they were.
    /// </summary>
    public double OperatingPowerWatts { get; set; } = 10.0;
    /// <summary>
    /// No range is enforced here. A percent outside 0..100 reaches whatever reads it.
    /// </summary>
    public double OperatingPowerPercent { get; set; } = 100.0;

    /// <summary>
    /// When on (the default), every change redraws the Results curves; when off, the Results tab
    /// leaves its charts and numbers stale until the calculations are run again.
    /// </summary>
    public bool AutoUpdate { get; set; } = true;
}
