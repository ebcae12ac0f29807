using System.Globalization;
using System.Text;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// Builds the text exports for Results curves: measurement-style .frd / .zma and a spreadsheet CSV.
/// Pure formatting (no I/O, no page state) so it stays unit-testable.
/// </summary>
public static class ResultExport
{
    // Invariant culture everywhere: these files feed other tools, and a comma-decimal locale would
    // produce semicolon-separated files nothing else reads.
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>REW/ARTA-style magnitude+phase: frequency, SPL in dB, phase in degrees. Non-finite
    /// samples are skipped rather than written out as NaN/Infinity.</summary>
    public static string Frd(string title, IReadOnlyList<double> frequencyHz, IReadOnlyList<double> splDb, IReadOnlyList<double> phaseDeg)
        => ThreeColumns(title, "Frequency (Hz), SPL (dB), phase (degrees)",
            frequencyHz, splDb, phaseDeg, "0.###");

    /// <summary>Electrical impedance magnitude + phase in the same frd-style layout (ohms).</summary>
    public static string Zma(string title, IReadOnlyList<double> frequencyHz, IReadOnlyList<double> impedanceOhms, IReadOnlyList<double> phaseDeg)
        => ThreeColumns(title, "Frequency (Hz), impedance (ohm), phase (degrees)",
            frequencyHz, impedanceOhms, phaseDeg, "0.####");

    /// <summary>
    /// Rows are tab-separated. The count is the shortest of the lists, so a length mismatch trims
    /// rows instead of throwing: 100 frequencies with 98 magnitudes write at most 98 rows.
    /// </summary>
    private static string ThreeColumns(string title, string columns,
        IReadOnlyList<double> frequencyHz, IReadOnlyList<double> magnitude, IReadOnlyList<double>? phaseDeg, string magnitudeFormat)
    {
        var sb = new StringBuilder();
        // Header lines start with "* " so importers read them as comments. OneLine keeps a
        // multi-line title from breaking out of that prefix.
        sb.Append("* ").Append(OneLine(title)).Append('\n');
        sb.Append("* ").Append(columns).Append('\n');
        if (phaseDeg == null)
        {
            sb.Append("* No phase is available for this curve; the phase column is zero.\n");
        }

        // Phase is optional: a missing one exports as 0, not as a shorter file.
        int count = Math.Min(frequencyHz.Count, magnitude.Count);
        if (phaseDeg != null)
        {
            count = Math.Min(count, phaseDeg.Count);
        }

        for (int i = 0; i < count; i++)
        {
            double p = phaseDeg != null ? phaseDeg[i] : 0.0;
            // The phase is checked too, so one NaN in any column drops the whole row and the
            // columns stay aligned.
            if (!double.IsFinite(frequencyHz[i]) || !double.IsFinite(magnitude[i]) || !double.IsFinite(p))
            {
                continue;
            }

            // "0.####" drops trailing zeros and rounds to four places: 20.0 writes "20" and
            // 1234.56789 writes "1234.5679".
            sb.Append(frequencyHz[i].ToString("0.####", Invariant)).Append('\t');
            sb.Append(magnitude[i].ToString(magnitudeFormat, Invariant)).Append('\t');
            sb.Append(p.ToString("0.##", Invariant)).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Spreadsheet-friendly CSV: one header row, then one row per sample of the first column. A
    /// value with no finite sample (or one shorter than the first column) is left as an empty cell
    /// rather than aborting the whole export.
    /// </summary>
    public static string Csv(IReadOnlyList<(string Header, IReadOnlyList<double> Values)> columns)
    {
        var sb = new StringBuilder();
        sb.Append(string.Join(",", columns.Select(c => CsvCell(c.Header)))).Append('\n');

        // The first column alone sets the row count. Longer later columns are cut to it, and
        // shorter ones leave empty cells. With no columns, only the header line is written.
        int rows = columns.Count > 0 ? columns[0].Values.Count : 0;
        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < columns.Count; col++)
            {
                // A comma goes before every cell but the first, even when its value is skipped, so
                // an empty cell still holds its place under its header.
                if (col > 0)
                {
                    sb.Append(',');
                }

                var values = columns[col].Values;
                if (row < values.Count && double.IsFinite(values[row]))
                {
                    sb.Append(values[row].ToString("0.####", Invariant));
                }
            }

            sb.Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>A table export where rows may be unequal lengths: every row written out as it comes
    /// (cells quoted if needed).</summary>
    public static string CsvRows(IEnumerable<IReadOnlyList<string>> rows)
        => string.Concat(rows.Select(row => string.Join(",", row.Select(CsvCell)) + "\n"));

    /// <summary>
    /// A safe download file name for a saved design: replaces characters that are not legal everywhere
    /// (path separators, Windows-reserved punctuation, control characters), strips leading/trailing dots
    /// and spaces and caps the length, so a design name ending in a dot still downloads cleanly on Windows.
    /// </summary>
    public static string FileName(string designName, string suffix, string extension)
    {
        var sb = new StringBuilder();
        foreach (char c in designName.Trim())
        {
            sb.Append(c switch
            {
                '/' or '\\' or ':' or '|' => '-',
                '"' or '*' or '<' or '>' or '?' => '_',
                _ when char.IsControl(c) => '_',
                _ => c
            });
        }

        // The trim runs after the replacement, so a name such as " ..name.. " ends up as "name". A
        // name that trims to nothing becomes "design".
        string cleaned = sb.ToString().Trim(' ', '.');
        if (cleaned.Length == 0)
        {
            cleaned = "design";
        }

        // TrimEnd after the cut keeps a space at position 80 from ending the name.
        if (cleaned.Length > 80)
        {
            cleaned = cleaned[..80].TrimEnd();
        }

        return string.IsNullOrEmpty(suffix)
            ? cleaned + "." + extension
            : $"{cleaned} {suffix}.{extension}";
    }

    // Comma-separated fields with quoting only when needed.
    private static string CsvCell(string value)
    {
        // Only a comma, quote, CR or LF forces quoting. Inner quotes are doubled, so a"b becomes
        // "a""b".
        if (value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    // Frd comment lines are single-line by definition.
    private static string OneLine(string value) => value.Replace('\r', ' ').Replace('\n', ' ');
}
