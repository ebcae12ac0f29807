using System.Globalization;
using System.Net;
using System.Text;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// Renders a crossover's filter circuit as the schematic-style circuit diagram an
/// engineer draws by hand in a notebook: capacitors as two plates, inductors as coils,
/// resistors as boxes, drivers as the speaker symbol, each labelled with its actual
/// computed value and a reference designator.
/// </summary>
/// <remarks>
/// The whole drawing is a pure function of the crossover parameters and the words, so
/// the host only places it and the layout stays testable without a browser.
/// </remarks>
public static class CrossoverSchematic
{
    /// <summary>
    /// One filter branch driving one driver.
    /// </summary>
    /// <param name="DriverLabel">Driver name, shown to the right of the driver symbol.</param>
    public sealed record Way(
        string Key,
        string Title,
        string DriverLabel,
        bool Reversed,
        IReadOnlyList<Part> Parts,
        IReadOnlyList<Notch> Notches);

    /// <summary>
    /// One two-terminal element across the section or in series along it.
    /// </summary>
    /// <param name="Role">Stable key the part's designator is assigned under.</param>
    /// <param name="AcrossDriver">True for a shunt element, false for a series element.</param>
    /// <param name="Kind">R, C, L or M (drawn as a rounded box and given no designator).</param>
    /// <param name="Value">Already formatted, e.g. "1.0 mH" or "9.1 Ω".</param>
    public sealed record Part(string Role, bool AcrossDriver, string Kind, string Value);

    /// <summary>
    /// One notch's R–L–C series branch, drawn across the section it notches.
    /// </summary>
    /// <param name="FrequencyHz">Marked on the branch so the notch is traceable to the driver's behaviour.</param>
    public sealed record Notch(
        double FrequencyHz,
        double CutDb,
        double ResistorOhms,
        double InductorMh,
        double CapacitorUf);

    /// <summary>Page copy. Passed in rather than read here so the shared project stays localisation-free.</summary>
    public sealed record Words(
        string AmpPlus,
        string AmpMinus,
        string Reversed,
        string ParallelNote);

    const double TermX       = 70;
    const double LaneTop     = 44;
    const double LaneHeight  = 120;
    // Every series element gets its own slot wide enough for its own designator and value, so
    // neighbouring labels never read as one component.
    const double SeriesSlot = 104;
    // Notch branches advance by a fixed step, independent of label width.
    const double NotchSlot = 66;
    const double CharWidth = 6.4;
    const double PartHalf    = 22;

    /// <summary>
    /// Standard circuit-symbol geometry, centred on the origin and 44 units long.
    /// </summary>
    const string CoilPath =
        "M-22 0 h4 " +
        "a4.5 4.5 0 0 1 9 0 " +
        "a4.5 4.5 0 0 1 9 0 " +
        "a4.5 4.5 0 0 1 9 0 " +
        "a4.5 4.5 0 0 1 9 0 " +
        "h4";

    const string CapacitorPath =
        "M-22 0 H-4 " +
        "M-4 -10 V10 " +
        "M4 -10 V10 " +
        "M4 0 H22";

    /// <summary>
    /// Leads stop at ±14, where the 28-wide box begins.
    /// </summary>
    const string ResistorLeadsPath = "M-22 0 H-14 M14 0 H22";

    /// <summary>
    /// Reference designators assigned once per crossover so a series element, an
    /// across-driver element and the notch branches can never share one.
    /// </summary>
    public static Dictionary<string, string> Designators(IReadOnlyList<Way> ways)
    {
        var counts = new Dictionary<string, int>();
        string Next(string kind)
        {
            // Counters are shared across all ways, so numbering continues from one way to the
            // next. For example, a first way with C and L and a second with C gives C1, L1, C2.
            int count = counts[kind] = counts.GetValueOrDefault(kind) + 1;
            return kind + count.ToString(CultureInfo.InvariantCulture);
        }

        var names = new Dictionary<string, string>();
        foreach (var way in ways)
        {
            foreach (var part in way.Parts)
                if (part.Kind is "L" or "C" or "R") names[part.Role] = Next(part.Kind);
            for (int i = 0; i < way.Notches.Count; i++)
            {
                // This key must match the prefix rebuilt in DrawWay, or the lookup there throws
                // KeyNotFoundException. The index is 1-based, like the N1, N2 labels.
                var prefix = $"{way.Key}_notch{i + 1}";
                names[prefix + "_r"] = Next("R");
                names[prefix + "_l"] = Next("L");
                names[prefix + "_c"] = Next("C");
            }
        }
        return names;
    }

    /// <summary>
    /// The whole schematic as one SVG. Ways are stacked top to bottom with the parallel
    /// note below them.
    /// </summary>
    public static string Svg(IReadOnlyList<Way> ways, Words words)
    {
        var names = Designators(ways);
        var sb = new StringBuilder();
        double y = 8, maxX = 0;
        foreach (var way in ways)
        {
            var (x, advance) = DrawWay(sb, way, names, y, words);
            maxX = Math.Max(maxX, x);
            y += advance;
        }

        // A single way needs no note about ways being in parallel.
        if (ways.Count > 1)
        {
            sb.Append(Text(16, y + 4, "schematic-note", words.ParallelNote));
            y += 18;
        }
        maxX = Math.Max(maxX, 16 + words.ParallelNote.Length * CharWidth);

        var svg = new StringBuilder();
        // The 16 and 6 add right and bottom margins. Ceiling keeps the view box whole so estimated
        // text is not clipped.
        svg.Append(Inv($"<svg viewBox=\"0 0 {Math.Ceiling(maxX + 16)} {Math.Ceiling(y + 6)}\" class=\"schematic-svg\" role=\"img\">"));
        svg.Append(sb);
        svg.Append("</svg>");
        return svg.ToString();
    }

    /// <summary>Draws one filter branch and returns the horizontal extent and vertical advance it used.</summary>
    static (double maxX, double height) DrawWay(StringBuilder sb, Way way, Dictionary<string, string> names, double y, Words words)
    {
        double top     = y + LaneTop;
        double bottom  = top + LaneHeight;
        double midY    = (top + bottom) / 2;

        sb.Append(Inv($"<g class=\"schematic-way schematic-way-{way.Key}\">"));
        sb.Append(Text(16, y + 14, "schematic-way-title", way.Title));

        // Terminals.
        sb.Append(Inv($"<circle cx=\"{TermX}\" cy=\"{F(top)}\" r=\"4\" class=\"schematic-terminal\" />"));
        sb.Append(Inv($"<circle cx=\"{TermX}\" cy=\"{F(bottom)}\" r=\"4\" class=\"schematic-terminal\" />"));
        // Labels end at 61, clear of the terminal circle of radius 4 at TermX.
        sb.Append(Text(61, top + 4, "schematic-label", words.AmpPlus, anchor: "end"));
        sb.Append(Text(61, bottom + 4, "schematic-label", words.AmpMinus, anchor: "end"));

        double chainX = TermX + 4;
        double railX  = TermX + 20;
        foreach (var part in way.Parts)
        {
            var label = Label(names, part);
            if (!part.AcrossDriver)
            {
                // Labels are not measured, so width is estimated at CharWidth per character. A
                // 10-character label needs 80, so the slot stays 104. A 15-character label needs
                // 112, so the slot widens to 112.
                double slot = Math.Max(SeriesSlot, label.Length * CharWidth + 16);
                double cx = railX + slot / 2;
                Wire(sb, chainX, top, cx - PartHalf, top);
                DrawPart(sb, part.Kind, cx, top, vertical: false);
                // The label carries the designator and the computed value.
                sb.Append(Text(cx, top - 15, "schematic-value", label, anchor: "middle"));
                // The next wire starts at the right lead of this element.
                chainX = cx + PartHalf;
                railX += slot;
            }
            else
            {
                double x0 = railX + 14;
                Wire(sb, chainX, top, x0, top);
                Dot(sb, x0, top);
                Dot(sb, x0, bottom);
                Wire(sb, x0, top, x0, midY - PartHalf);
                DrawPart(sb, part.Kind, x0, midY, vertical: true);
                Wire(sb, x0, midY + PartHalf, x0, bottom);
                sb.Append(Text(x0 + 16, midY + 4, "schematic-value", label, anchor: "start"));
                // Later elements connect from this junction on the top rail.
                chainX = x0;
                // Skips past the shunt label, which sits to the right of the element.
                railX = x0 + 16 + label.Length * CharWidth + 18;
            }
        }

        // Notches: a series R–L–C branch across the section, boxed so the grouping reads
        // as one branch rather than three stray components.
        for (int n = 0; n < way.Notches.Count; n++)
        {
            var notch = way.Notches[n];
            double x0 = railX + 33;
            Wire(sb, chainX, top, x0, top);
            Dot(sb, x0, top);
            Dot(sb, x0, bottom);

            sb.Append(Inv($"<rect x=\"{F(x0 - 18)}\" y=\"{F(top + 10)}\" width=\"36\" height=\"{F(LaneHeight - 20)}\" rx=\"4\" class=\"schematic-notch\" />"));

            var branch = new[] { top + 36, midY, bottom - 36 };
            // PartHalf * 0.62 is the scaled half-length, so wires end at the shrunk symbol's
            // leads.
            Wire(sb, x0, top, x0, branch[0] - PartHalf * 0.62);
            DrawPart(sb, "R", x0, branch[0], vertical: true, scale: 0.62);
            Wire(sb, x0, branch[0] + PartHalf * 0.62, x0, branch[1] - PartHalf * 0.62);
            DrawPart(sb, "L", x0, branch[1], vertical: true, scale: 0.62);
            Wire(sb, x0, branch[1] + PartHalf * 0.62, x0, branch[2] - PartHalf * 0.62);
            DrawPart(sb, "C", x0, branch[2], vertical: true, scale: 0.62);
            Wire(sb, x0, branch[2] + PartHalf * 0.62, x0, bottom);

            sb.Append(Text(x0, bottom + 17, "schematic-label schematic-strong", $"N{n + 1}", "middle"));
            // The minus sign is added here, so CutDb is printed as a magnitude.
            sb.Append(Text(x0, bottom + 31, "schematic-label", $"{Hz(notch.FrequencyHz)} −{notch.CutDb.ToString("0.#", CultureInfo.InvariantCulture)} dB", "middle"));

            chainX = x0;
            // Advance is fixed, so with x0 at railX + 33, consecutive notches sit 66 apart.
            railX += NotchSlot;
        }

        // Driver, then the return wire closing each node.
        double driverX = railX + 24;
        Wire(sb, chainX, top, driverX, top);
        // The return rail always starts at the minus terminal and runs to the driver, closing
        // every shunt element's bottom node.
        Wire(sb, TermX + 4, bottom, driverX, bottom);
        // Wires stop at the driver body, which spans midY ± 13.
        Wire(sb, driverX, top, driverX, midY - 13);
        Wire(sb, driverX, midY + 13, driverX, bottom);
        sb.Append(Inv($"<rect x=\"{F(driverX - 6)}\" y=\"{F(midY - 13)}\" width=\"12\" height=\"26\" class=\"schematic-driver\" />"));
        sb.Append(Inv($"<path d=\"M{F(driverX + 6)} {F(midY - 13)} L{F(driverX + 20)} {F(midY - 26)} V{F(midY + 26)} L{F(driverX + 6)} {F(midY + 13)}\" class=\"schematic-driver\" />"));

        // Polarity marks follow the way's Reversed flag.
        sb.Append(Text(driverX - 11, midY - 16, "schematic-polarity", way.Reversed ? "−" : "+", anchor: "end"));
        sb.Append(Text(driverX - 11, midY + 25, "schematic-polarity", way.Reversed ? "+" : "−", anchor: "end"));
        sb.Append(Text(driverX + 30, midY + 4, "schematic-driver-label", way.DriverLabel));
        if (way.Reversed) sb.Append(Text(driverX + 30, midY + 20, "schematic-label", words.Reversed));

        // The driver label uses a wider per-character estimate than CharWidth because it has its
        // own text class.
        double maxX = driverX + 30 + Math.Max(way.DriverLabel.Length * 7.4, words.Reversed.Length * CharWidth);
        // Base height covers the title, the lane and the notch labels below the bottom rail. Each
        // value row is placed at y + height - 6 before height grows. For example, one notch puts
        // its row at y+218 and ends at 241.
        double height = 194;
        if (way.Notches.Count > 0)
        {
            height += 30;
            for (int n = 0; n < way.Notches.Count; n++)
            {
                var notch = way.Notches[n];
                string prefix = $"{way.Key}_notch{n + 1}";
                var values = $"N{n + 1}   {names[prefix + "_r"]} {notch.ResistorOhms.ToString("0.0", CultureInfo.InvariantCulture)} Ω   {names[prefix + "_l"]} {notch.InductorMh.ToString("0.00", CultureInfo.InvariantCulture)} mH   {names[prefix + "_c"]} {notch.CapacitorUf.ToString("0.0", CultureInfo.InvariantCulture)} µF";
                // xml:space keeps the triple spaces between fields, which SVG would otherwise
                // collapse into one. Text() cannot be used here because it does not emit that
                // attribute.
                sb.Append(Inv($"<text x=\"{F(TermX + 4)}\" y=\"{F(y + height - 6)}\" class=\"schematic-value\" xml:space=\"preserve\">")).Append(WebUtility.HtmlEncode(values)).Append("</text>");
                maxX = Math.Max(maxX, TermX + 4 + values.Length * CharWidth);
                height += 17;
            }
        }

        sb.Append("</g>");
        return (maxX, height);
    }

    /// <summary>The designator leads, followed by the value.</summary>
    static string Label(Dictionary<string, string> names, Part part)
        => names.TryGetValue(part.Role, out var n) ? $"{n} {part.Value}" : part.Value;

    /// <summary>
    /// One two-terminal element centred on (cx, cy), scaled standard symbol path. An M is drawn as a rounded box.
    /// </summary>
    static void DrawPart(StringBuilder sb, string kind, double cx, double cy, bool vertical, double scale = 1.0)
    {
        // SVG applies transforms right to left, so the symbol is scaled, then rotated, then moved.
        // Rotating by 90 turns the left-to-right path into a top-to-bottom one.
        sb.Append(Inv($"<g transform=\"translate({F(cx)} {F(cy)}) rotate({(vertical ? 90 : 0)}) scale({F(scale)})\">"));
        switch (kind)
        {
            case "L":
                sb.Append(Inv($"<path d=\"{CoilPath}\" class=\"schematic-wire\" />"));
                break;
            case "C":
                sb.Append(Inv($"<path d=\"{CapacitorPath}\" class=\"schematic-wire\" />"));
                break;
            case "M":
                sb.Append(Inv($"<path d=\"{ResistorLeadsPath}\" class=\"schematic-wire\" />"));
                sb.Append("<rect x=\"-14\" y=\"-7\" width=\"28\" height=\"14\" " +
                          "rx=\"3\" class=\"schematic-wire schematic-multi\" />");
                break;
            // R and any unrecognised kind are drawn as a resistor box.
            default:
                sb.Append(Inv($"<path d=\"{ResistorLeadsPath}\" class=\"schematic-wire\" />"));
                sb.Append($"<rect x=\"-14\" y=\"-6\" width=\"28\" height=\"12\" " +
                              $"class=\"schematic-wire\" />");
                break;
        }

        sb.Append("</g>");
    }

    static void Wire(StringBuilder sb, double x1, double y1, double x2, double y2)
    {
        // Zero-length segments are skipped so that no degenerate line is emitted.
        if (Math.Abs(x2 - x1) < 0.01 && Math.Abs(y2 - y1) < 0.01) return;
        sb.Append(Inv($"<line x1=\"{F(x1)}\" y1=\"{F(y1)}\" x2=\"{F(x2)}\" y2=\"{F(y2)}\" class=\"schematic-wire\" />"));
    }

    static void Dot(StringBuilder sb, double x, double y)
        => sb.Append(Inv($"<circle cx=\"{F(x)}\" cy=\"{F(y)}\" r=\"3.2\" class=\"schematic-dot\" />"));

    static string Text(double x, double y, string cls, string text, string anchor = "start")
        => Inv($"<text x=\"{F(x)}\" y=\"{F(y)}\" class=\"{cls}\" text-anchor=\"{anchor}\">") + WebUtility.HtmlEncode(text) + "</text>";

    /// <summary>
    /// For example, 2500 gives "2.5 kHz" and 850 gives "850 Hz".
    /// </summary>
    public static string Hz(double hz) => hz >= 1000
        ? (hz / 1000).ToString("0.#", CultureInfo.InvariantCulture) + " kHz"
        : hz.ToString("0", CultureInfo.InvariantCulture) + " Hz";

    /// <summary>
    /// Trailing zeros are dropped: 70 gives "70", 12.5 gives "12.5" and 3.456 gives "3.46".
    /// </summary>
    static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// The invariant culture keeps a decimal point in coordinates under cultures that use a comma.
    /// </summary>
    static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
