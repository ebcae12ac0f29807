/*
 * Holds one preset's identifying text and its driver figures in a positional record that compares
 * by value.
 */
namespace SpeakerBoxDesigner.Models;

/// <summary>
/// Any driver figure may be null, and XmaxMm and SdCm2 may be left out of construction, defaulting
/// to null.
/// </summary>
public record PresetSummary(string Name, string Manufacturer, string DriverType, double? SizeIn,
                            double? Fs, double? Qts, double? Vas, double? SensitivityDb,
                            double? ImpedanceOhms, double? PowerHandlingWatts,
                            double? XmaxMm = null, double? SdCm2 = null);
