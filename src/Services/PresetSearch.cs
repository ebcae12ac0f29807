using System.Globalization;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// The preset picker's search: every word typed must appear somewhere in a preset's name,
/// manufacturer, type or size, in any order and case.
/// </summary>
public static class PresetSearch
{
    /// <summary>The lower-cased words of the search box; none for a blank box.</summary>
    public static string[] Words(string? filter) =>
        (filter ?? "").ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    public static bool Matches(string key, string[] words) => words.All(key.Contains);

    /// <summary>The text a preset is searched in, lower-cased once.</summary>
    public static string Key(PresetSummary summary) => string.Join(" ",
        summary.Name,
        summary.Manufacturer,
        summary.DriverType,
        PresetService.DriverTypeLabels.TryGetValue(summary.DriverType ?? "", out var label) ? label : "",
        summary.SizeIn.HasValue ? summary.SizeIn.Value.ToString("G", CultureInfo.InvariantCulture) + "in" : "")
        .ToLowerInvariant();
}
