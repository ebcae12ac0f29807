using System.Globalization;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// Reads imported measurement files: SPL responses (.frd, .txt, .csv, .dat) and impedance curves
/// (.zma), one point per line as frequency, then level in dB or impedance magnitude in ohms, then
/// an optional phase in degrees.
/// </summary>
public static class MeasurementImport
{
    /// <summary>The columns as the file gives them: LevelDb holds ohms for an impedance file.</summary>
    public class Result
    {
        public List<double> FrequencyHz { get; } = new();
        public List<double> LevelDb { get; } = new();
        /// <summary>Null unless every point has a phase.</summary>
        public List<double>? PhaseDeg { get; set; }
    }

    private static readonly string[] Palette =
        { "#e0b040", "#ff6e40", "#8bc34a", "#26c6da", "#ec407a", "#7e57c2", "#ffee58", "#bdbdbd" };

    /// <summary>
    /// Lines whose first two fields aren't numbers (comments such as REW's "*" lines, column
    /// headers, blank lines) are skipped. Fields are split by white space, commas or semicolons;
    /// in a semicolon-separated line a comma is the decimal mark. A file with no data lines gives
    /// empty lists.
    /// </summary>
    public static Result Parse(string text)
    {
        var result = new Result();
        var phase = new List<double>();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Contains(';')) line = line.Replace(',', '.');
            string[] fields = line.Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 2 || !Number(fields[0], out double f) || !Number(fields[1], out double level))
                continue;
            result.FrequencyHz.Add(f);
            result.LevelDb.Add(level);
            if (fields.Length >= 3 && Number(fields[2], out double deg)) phase.Add(deg);
        }
        if (phase.Count > 0 && phase.Count == result.FrequencyHz.Count) result.PhaseDeg = phase;
        return result;
    }

    private static bool Number(string field, out double value) =>
        double.TryParse(field.Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    /// <summary>
    /// REW's .mdat files are binary; a text file never holds a zero byte, so one in the first
    /// kilobyte marks the file as binary.
    /// </summary>
    public static bool LooksLikeRewBinary(byte[] bytes) =>
        Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, 1024)) >= 0;

    /// <summary>
    /// The layout of REW's .mdat files is not published, so they can't be decoded here; the
    /// importers report the file as unreadable. A REW text export reads with <see cref="Parse"/>.
    /// </summary>
    public static Result ParseRewBinary(byte[] bytes) =>
        throw new InvalidDataException("REW .mdat files can't be read; export the measurement as text.");

    public static bool IsImpedanceFileName(string fileName) =>
        Path.GetExtension(fileName).Equals(".zma", StringComparison.OrdinalIgnoreCase);

    /// <summary>The file name without its extension, or the whole name when that leaves nothing.</summary>
    public static string LabelFromFileName(string fileName)
    {
        string label = Path.GetFileNameWithoutExtension(fileName).Trim();
        return label.Length > 0 ? label : fileName;
    }

    /// <summary>The overlay colour for the index-th import; the palette repeats after eight.</summary>
    public static string ColorForIndex(int index) => Palette[index % Palette.Length];
}
