using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// The driver preset library: one JSON file per <see cref="DesignPreset"/> in the folder the
/// PresetLibraryPath setting names (the desktop app fills it in; otherwise a folder beside the
/// shared links). The file name is the preset name with the characters a file name can't hold
/// escaped, and the name itself is kept inside the file.
/// </summary>
public class PresetService
{
    /// <summary>Driver type codes stored in a preset, with the label the picker and the save form show.</summary>
    public static IReadOnlyDictionary<string, string> DriverTypeLabels { get; } = new Dictionary<string, string>
    {
        ["S"] = "Subwoofer",
        ["W"] = "Woofer",
        ["M"] = "Midrange",
        ["T"] = "Tweeter",
        ["F"] = "Full range",
    };

    private readonly string _folder;
    // One instance serves every circuit, so file access goes one at a time.
    private readonly object _lock = new();

    public PresetService(IConfiguration configuration)
    {
        string? configured = configuration["PresetLibraryPath"];
        _folder = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                           "SpeakerBoxDesigner", "Presets")
            : configured;
        Directory.CreateDirectory(_folder);
    }

    /// <summary>The stored preset with that name, read afresh on every call; null when there is none.</summary>
    public DesignPreset? Load(string name)
    {
        lock (_lock)
        {
            string path = PathFor(name);
            return File.Exists(path) ? JsonSerializer.Deserialize<DesignPreset>(File.ReadAllText(path)) : null;
        }
    }

    /// <summary>Stores the preset; one with the same name is overwritten.</summary>
    public void Save(DesignPreset preset)
    {
        lock (_lock)
            File.WriteAllText(PathFor(preset.Name), JsonSerializer.Serialize(preset));
    }

    public void Delete(string name)
    {
        lock (_lock)
            File.Delete(PathFor(name));
    }

    /// <summary>
    /// A new list on every call, ordered by name. A file that doesn't read as a preset is left
    /// out rather than hiding the whole library.
    /// </summary>
    public List<PresetSummary> ListPresetSummaries()
    {
        var summaries = new List<PresetSummary>();
        lock (_lock)
        {
            foreach (string path in Directory.EnumerateFiles(_folder, "*.json"))
            {
                DesignPreset? preset;
                try { preset = JsonSerializer.Deserialize<DesignPreset>(File.ReadAllText(path)); }
                catch (Exception ex) when (ex is JsonException or IOException) { continue; }
                if (preset?.Driver is null) continue;
                summaries.Add(Summarize(preset));
            }
        }
        return summaries.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Values of zero or less count as not given, and an assumed Xmax as unknown, as the loaders
    /// treat them.
    /// </summary>
    private static PresetSummary Summarize(DesignPreset preset)
    {
        Driver d = preset.Driver;
        static double? Given(double? v) => v > 0 ? v : null;
        // A blank manufacturer or type stays null: the picker shows "—" for it.
        return new PresetSummary(preset.Name, preset.Manufacturer!, preset.DriverType!, preset.SizeIn,
            Given(d.Fs), Given(d.Qts), Given(d.Vas), Given(d.SensitivityDb),
            Given(d.NominalImpedanceOhms) ?? (d.Re > 0 ? d.RoundedNominalImpedanceOhms() : null),
            Given(d.Pe), d.XmaxAssumed ? null : Given(d.Xmax), Given(d.Sd));
    }

    /// <summary>
    /// Characters that no file system allows (or that would leave the folder), and '%' itself,
    /// become %XX, so two different names never share a file.
    /// </summary>
    private string PathFor(string name)
    {
        var file = new StringBuilder();
        foreach (char c in name)
        {
            if (c < ' ' || "\\/:*?\"<>|%".Contains(c)) file.Append('%').Append(((int)c).ToString("X2"));
            else file.Append(c);
        }
        return Path.Combine(_folder, file + ".json");
    }
}
