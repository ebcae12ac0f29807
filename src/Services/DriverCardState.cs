using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// UI memory for the Driver card and the page's driver handlers: the role being searched or
/// edited, the preset list and "save as" form, the T/S calculator and the last measured-file
/// message. Kept in the workspace so it survives the card being hidden.
/// </summary>
public class DriverCardState
{
    /// <summary>"woofer", "tweeter" or "mid"; any other value acts as the woofer.</summary>
    public string DriverSearchRole { get; set; } = "woofer";
    public bool ShowDriverSearch { get; set; }
    public bool ShowDriverFields { get; set; }

    public List<PresetSummary> PresetSummaries { get; set; } = new();
    public string NewPresetName { get; set; } = "";
    public string NewPresetManufacturer { get; set; } = "";
    /// <summary>A PresetService.DriverTypeLabels key, or "" for none.</summary>
    public string NewPresetDriverType { get; set; } = "";
    public double? NewPresetSizeIn { get; set; }

    public bool ShowCalculator { get; set; }
    public double? CalcFs { get; set; }
    public double? CalcQts { get; set; }
    public double? CalcQes { get; set; }
    public double? CalcQms { get; set; }
    public double? CalcVas { get; set; }
    public double? CalcRe { get; set; }
    public double? CalcSd { get; set; }
    public double? CalcMms { get; set; }
    public double? CalcCms { get; set; }
    public double? CalcRms { get; set; }
    public double? CalcBl { get; set; }
    public TsSolver.Result? CalcResult { get; set; }
    public string CalcStatus { get; set; } = "";

    public string MeasuredFileStatus { get; set; } = "";

    /// <summary>The role whose readout flashes after a preset load; null until the first load.</summary>
    public string? LoadedFlashRole { get; private set; }
    /// <summary>Counts the loads, so a reload of the same role still replays the flash.</summary>
    public int LoadedFlashCount { get; private set; }

    public void FlashLoaded(string role)
    {
        LoadedFlashRole = role;
        LoadedFlashCount++;
    }
}
