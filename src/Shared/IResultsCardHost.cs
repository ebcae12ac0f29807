/*
 * Declares what the Results card calls back on its host beyond ICardHost: file exports, starting a
 * calculation, imported measurement overlays, chart visibility and smoothing, the frequency-range
 * sliders, and room-response and room-sensitivity state. Several handlers take Blazor's
 * ChangeEventArgs or InputFileChangeEventArgs, so the card passes on the raw input event and
 * reading the new value is left to the host. The read-only properties expose state the host has
 * already worked out.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

public interface IResultsCardHost : ICardHost
{
    /// <summary>
    /// The three exports are asynchronous and take no arguments, so what gets exported comes from
    /// the host's own state.
    /// </summary>
    Task ExportFrd();
    Task ExportZma();
    Task ExportCsv();
    string ChartFileName(string canvasId);
    bool IsCalculatingRoomResponse { get; }
    bool HasRoomResponseResults { get; }
    void AutoAlignMeasurement(ImportedMeasurement measurement);
    MarkupString BuildIsobaricChartMarkup();
    MarkupString BuildPolarChartMarkup();
    void ClearMeasurements();
    double? ComputeOperatingPowerWatts();
    IReadOnlyList<double> DesignFreeFieldSplForChartDb(SpeakerProject design, SimulationResult result, bool absolute);
    bool IsChartVisible(string key);
    bool IsSmoothingOptionResolvable(double fraction);
    Task OnCalculateClicked();
    /// <summary>
    /// Handlers from here on receive the raw ChangeEventArgs; the design, measurement or room
    /// argument identifies which item the event belongs to.
    /// </summary>
    void OnCompareInResultsChanged(SpeakerProject design, ChangeEventArgs e);
    void OnFreqRangeChanged();
    Task OnMeasurementFilesSelected(InputFileChangeEventArgs e);
    void OnMeasurementOffsetChanged(ImportedMeasurement measurement, ChangeEventArgs e);
    void OnMeasurementOverlayTargetChanged(bool roomChart, ChangeEventArgs e);
    void OnMeasurementUseAsFreeFieldChanged(ImportedMeasurement measurement, ChangeEventArgs e);
    void OnMeasurementValidAboveChanged(ImportedMeasurement measurement, ChangeEventArgs e);
    void OnMeasurementVisibilityChanged(ImportedMeasurement measurement, ChangeEventArgs e);
    Task OnRoomCompareChanged(RoomSetup room, ChangeEventArgs e);
    void OnRoomSensitivityShowRelativeChanged(ChangeEventArgs e);
    void OnSmoothingChanged();
    void RemoveMeasurement(ImportedMeasurement measurement);
    void ResetFrequencyRange();
    string RoomAxisLabelKey(string axis);
    /// <summary>
    /// Unlike OnMeasurementOffsetChanged, this takes an offset already given in dB.
    /// </summary>
    void SetMeasurementOffset(ImportedMeasurement measurement, double offsetDb);
    void ToggleChartVisibility(string key);
    void ToggleSplDisplayMode();
    void ToggleSplRoom();

    bool AnyComparedDesignUncalculated { get; }
    bool AnyFreeFieldPredictionActive { get; }
    double FreqRangeMinPercent { get; }
    double FreqRangeWidthPercent { get; }
    int FreqSliderResolution { get; }
    double MaxMeasurementOffsetDb { get; }
    bool MeasurementOverlaysNeedAbsolute { get; }
    bool RoomResponseIsStale { get; }
    bool RoomSensitivityIsStale { get; }
    (List<double> Frequencies, List<double> RoomSensitivityDb,
        List<(string Label, List<double> FreeFieldDb)> Wayspls)? RoomSensitivityRawResult { get; set; }
    (double Fraction, string Label)[] SmoothingFractionOptions { get; }
    /// <summary>
    /// Slider positions are integers and settable, so a slider can write its position straight
    /// back.
    /// </summary>
    int SweepFMaxSliderPos { get; set; }
    int SweepFMinSliderPos { get; set; }
    (List<double> WooferX, List<double> WooferY,
        List<double> TweeterX, List<double> TweeterY)? ThreeWayMolCurves { get; }
    (List<double> WooferX, List<double> WooferY, List<double> TpX)? TwoWayMolCurves { get; }
}
