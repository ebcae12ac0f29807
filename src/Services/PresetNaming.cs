namespace SpeakerBoxDesigner.Services;

/// <summary>
/// A stored preset name may end in a note of the data its source leaves out,
/// "Name [missing: Xmax, Le]"; the picker shows the name without it and lists the fields.
/// </summary>
public static class PresetNaming
{
    private const string Marker = "[missing:";

    public static string DisplayName(string name)
    {
        int at = MarkerIndex(name);
        return at < 0 ? name : name[..at].TrimEnd();
    }

    public static IReadOnlyList<string> MissingFields(string name)
    {
        int at = MarkerIndex(name);
        if (at < 0) return [];
        return name[(at + Marker.Length)..^1]
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Where the note starts, or -1 when the name doesn't end in one.</summary>
    private static int MarkerIndex(string name) =>
        name.EndsWith(']') ? name.LastIndexOf(Marker, StringComparison.OrdinalIgnoreCase) : -1;
}
