/*
 * Turns a list of cabinet panels into two manufacturing outputs: DXF text and PDF bytes. Dxf
 * writes DXF group-code/value pairs into one builder, placing panel outlines side by side along X,
 * with holes positioned from each panel's centre and a label under each panel. Pdf writes one page
 * of content-stream operators (title, summary, tables and scaled drawings), adds cutting-map pages
 * from CuttingMapPages when the map has sheets, and passes every page stream to BuildPdf, which
 * numbers the objects and computes the xref byte offsets. Labels pass through Ascii for DXF and
 * PdfString for PDF. Numbers are formatted with the invariant culture, so decimals use '.'.
 */
using System.Globalization;
using System.Text;

namespace SpeakerBoxDesigner.Services;

/// <summary>Manufacturing files for a cut list: an ASCII DXF — one outline per panel,
/// laid out in a row with round cutouts, ready to open in any CAD/sign-cutting software,
/// and a plain PDF cut list. The DXF's size unit is millimetres.
///
/// PDF is built by hand — the PDF grammar is small, and the product otherwise needs no
/// document library for exports.</summary>
public static class CabinetExport
{
    /// <summary>
    /// Shared by every number formatter below, so a comma-decimal machine locale cannot write
    /// "12,5", which would break both the DXF and the PDF number syntax.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // DXF ---------------------------------------------------------------------

    public static string Dxf(IReadOnlyList<CabinetPanel> panels)
    {
        var sb = new StringBuilder();
        // A DXF group is the code on one line and the value on the next, each ending in '\n'.
        void Pair(int code, string value) => sb.Append(code.ToString(Inv)).Append('\n').Append(value).Append('\n');
        // Up to three decimals, with trailing zeros dropped: 123.4567 gives "123.457" and 100.0
        // gives "100".
        static string N(double mm) => mm.ToString("0.###", Inv);

        // The HEADER section sets only the units variable. No TABLES section is written, so layers
        // exist only as the group-8 names on entities.
        Pair(0, "SECTION");
        Pair(2, "HEADER");
        Pair(9, "$INSUNITS");
        Pair(70, "4"); // millimetres
        Pair(0, "ENDSEC");
        Pair(0, "SECTION");
        Pair(2, "ENTITIES");
        // Running X offset: each panel is shifted right by the widths of the earlier panels plus
        // 50 mm gaps. Panels 400 and 300 mm wide start at x 0 and x 450.
        double originX = 0;
        foreach (var c in panels)
        {
            var layer = LayerName(c.Name);
            // Captures originX and layer, so only X is shifted; Y is left as is, and every panel's
            // bottom edge sits on y = 0. Codes 10/20 are the start point, 11/21 the end.
            void Line(double x1, double y1, double x2, double y2)
            {
                Pair(0, "LINE");
                Pair(8, layer);
                Pair(10, N(originX + x1));
                Pair(20, N(y1));
                Pair(11, N(originX + x2));
                Pair(21, N(y2));
            }
            // Panel sizes are stored in cm; the DXF is written in mm.
            var w = c.WidthCm * 10;
            var h = c.HeightCm * 10;
            // The rectangle is four separate LINE entities, counter-clockwise from the panel's
            // lower-left corner.
            Line(0, 0, w, 0);
            Line(w, 0, w, h);
            Line(w, h, 0, h);
            Line(0, h, 0, 0);
            // A pocketed hole's layer name carries its depth: a 1.25 cm pocket on a panel layer
            // FRONT goes on FRONT_POCKET_12_5mm.
            foreach (var hole in c.Holes)
            {
                // Pocketed holes go on their own layer — set the CNC to a shallower depth
                // there instead of routing those circles all the way through.
                var holeLayer = hole.Through ? layer
                    : layer + "_POCKET_" + N(hole.DepthCm * 10).Replace('.', '_') + "mm";
                // Hole offsets are in cm from the panel centre, with Y growing downward, so Y is
                // subtracted because DXF Y points up. On a 400 × 300 mm panel, XCm 5 and YCm 3
                // give a centre of (250, 120).
                var cx = w / 2 + hole.XCm * 10;
                var cy = h / 2 - hole.YCm * 10;
                var outline = hole.Outline;
                // An outline needs at least three points to form a polygon. A null or shorter
                // outline falls back to a circle sized by DiameterCm.
                if (outline is { Count: > 2 })
                {
                    // A shaped baffle-step face: the closed polyline, edge by edge.
                    for (var i = 0; i < outline.Count; i++)
                    {
                        var (x1, y1) = outline[i];
                        // The modulo wraps the last point back to the first, which closes the
                        // shape. Outline points are cm offsets from the hole centre, with Y
                        // flipped as above.
                        var (x2, y2) = outline[(i + 1) % outline.Count];
                        Pair(0, "LINE");
                        Pair(8, holeLayer);
                        Pair(10, N(originX + cx + x1 * 10));
                        Pair(20, N(cy - y1 * 10));
                        Pair(11, N(originX + cx + x2 * 10));
                        Pair(21, N(cy - y2 * 10));
                    }
                }
                else
                {
                    Pair(0, "CIRCLE");
                    Pair(8, holeLayer);
                    Pair(10, N(originX + cx));
                    Pair(20, N(cy));
                    // Group 40 is the radius, so the diameter in mm is halved.
                    Pair(40, N(hole.DiameterCm * 10 / 2));
                }
            }
            // The label sits 30 mm below the panel's bottom edge with text height 12. Ascii keeps
            // it to printable ASCII.
            var note = $"{c.Name}  {N(w)} x {N(h)} x {N(c.ThicknessCm * 10)} mm  x{c.Quantity}";
            Pair(0, "TEXT");
            Pair(8, layer);
            Pair(10, N(originX));
            Pair(20, N(-30));
            Pair(40, "12");
            Pair(1, Ascii(note));
            // Advances past this panel plus the 50 mm gap, so panels never overlap.
            originX += w + 50;
        }
        Pair(0, "ENDSEC");
        Pair(0, "EOF");
        return sb.ToString();
    }

    /// <summary>
    /// Example: "Side (L)" becomes "Side__L_" and then, after trimming, "Side__L". A name with no
    /// letters or digits falls back to PANEL.
    /// </summary>
    private static string LayerName(string name)
    {
        var s = new string(Ascii(name).Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        return s.Length > 0 ? s : "PANEL";
    }

    private static string Ascii(string text)
    {
        var sb = new StringBuilder();
        // FormD splits an accented letter into its base letter and a combining mark, and the mark
        // is dropped, so "é" becomes "e". Other characters outside printable ASCII become '?',
        // except '×', which becomes 'x'.
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c is >= ' ' and <= '~' ? c : c == '×' ? 'x' : '?');
        }
        return sb.ToString();
    }

    // PDF ---------------------------------------------------------------------

    /// <summary>A one-section cut list: a summary block, a panel table, then one drawing
    /// per panel with its holes marked in dashes — the printed sheet a CNC operator reads
    /// while the DXF cuts the wood. <paramref name="drawnPanels"/> is what got drawn to
    /// scale: the panels that fit the page, not necessarily all of them. When the cut has
    /// a sheet layout, its plan is appended on further pages.</summary>
    public static byte[] Pdf(
        string title,
        IReadOnlyList<(string Label, string Value)> summary,
        IReadOnlyList<CabinetPanel> panelRows,
        IReadOnlyList<CabinetPanel> drawnPanels,
        IReadOnlyList<string> headings,
        (string Heading, CuttingMap.Layout Layout, double SheetWmm, double SheetLmm,
            IReadOnlyList<string> SheetTitles, IReadOnlyList<string> Lines)? cuttingMap = null)
    {
        // PDF coordinates are rounded to two decimals.
        static string N(double v) => v.ToString("0.##", Inv);
        var content = new StringBuilder();
        // F1 and F2 name the Helvetica and Helvetica-Bold resources that BuildPdf attaches to
        // every page. Td positions text in points from the page's bottom-left corner.
        void Text(double x, double atY, double size, bool bold, string text)
            => content.Append(Inv, $"BT /{(bold ? "F2" : "F1")} {N(size)} Tf {N(x)} {N(atY)} Td ({PdfString(text)}) Tj ET\n");
        // A light grey 0.5 pt line across the text column, from x 50 to 545. The stroke colour is
        // then set back to black.
        void Rule(double atY)
            => content.Append(Inv, $"0.6 G 0.5 w {N(50)} {N(atY)} m 545 {N(atY)} l S 0 G\n");

        // Running baseline from the top of the 842 pt page. It drops 14 pt per table row and is
        // never reset.
        double y = 800;
        Text(50, y, 16, true, title);
        y -= 24;
        foreach (var (label, value) in summary)
        {
            Text(50, y, 10, false, label);
            Text(200, y, 10, false, value);
            y -= 14;
        }
        y -= 10;
        // Column X positions. headings[0..3] title the panel table and headings[4..6] the hole
        // table, so headings needs seven entries when there are holes. headings[7] is optional and
        // defaults to "deep".
        var cols = new[] { 50.0, 250, 390, 480 };
        for (var i = 0; i < 4; i++) Text(cols[i], y, 10, true, headings[i]);
        y -= 4; Rule(y); y -= 13;
        foreach (var p in panelRows)
        {
            Text(cols[0], y, 10, false, p.Name);
            // The '×' here reaches PdfString, which writes it as the octal escape \327.
            Text(cols[1], y, 10, false, N(p.WidthCm) + " × " + N(p.HeightCm) + " cm");
            Text(cols[2], y, 10, false, N(p.ThicknessCm) + " cm");
            Text(cols[3], y, 10, false, p.Quantity.ToString(Inv));
            y -= 14;
        }
        // Only the drawn panels' holes are listed, each paired with its panel's name.
        var allHoles = drawnPanels.SelectMany(p => p.Holes.Select(h => (p.Name, h))).ToList();
        if (allHoles.Count > 0)
        {
            y -= 10;
            var holeCols = new[] { 50.0, 250, 390 };
            Text(holeCols[0], y, 10, true, headings[4]);
            Text(holeCols[1], y, 10, true, headings[5]);
            Text(holeCols[2], y, 10, true, headings[6]);
            y -= 4; Rule(y); y -= 13;
            foreach (var (panel, hole) in allHoles)
            {
                Text(holeCols[0], y, 10, false, hole.Label + ", " + panel);
                var (w, l) = hole.Size;
                // A shaped hole is described by its Size and a round one by its diameter.
                var shape = hole.Outline is { Count: > 2 }
                    ? N(w) + " × " + N(l) + " cm"
                    : N(hole.DiameterCm) + " cm";
                if (!hole.Through) shape += ", " + N(hole.DepthCm) + " cm " + (headings.ElementAtOrDefault(7) ?? "deep");
                Text(holeCols[1], y, 10, false, shape);
                Text(holeCols[2], y, 10, false, N(hole.XCm) + ", " + N(hole.YCm) + " cm");
                y -= 14;
            }
        }

        // One drawing per panel, scaled to fit the page, panels side by side.
        if (drawnPanels.Count > 0)
        {
            // top is the height left for the drawings. The scale fits the summed widths, less 20
            // pt gaps, into 495 pt, and the tallest panel into top. Two panels 40 and 30 cm wide
            // and 60 cm tall, with y = 500: top = 410, width gives 475/70 ≈ 6.79 and height gives
            // 410/60 ≈ 6.83, so the scale is 6.79 pt per cm.
            var top = y - 30 - 60; // leave a gap under the tables
            var scale = Math.Min(
                (495d - 20d * (drawnPanels.Count - 1)) / Math.Max(drawnPanels.Sum(p => p.WidthCm), 1),
                top / Math.Max(drawnPanels.Max(p => p.HeightCm), 1));
            // With less than 40 pt of room, no drawings are emitted at all.
            if (scale > 0 && top > 40)
            {
                var originX = 50.0;
                var originTop = y - 20; // leave room for each drawing's name
                foreach (var c in drawnPanels)
                {
                    var w = c.WidthCm * scale;
                    var h = c.HeightCm * scale;
                    // The re operator takes the lower-left corner, so the rectangle hangs down
                    // from originTop.
                    content.Append(Inv, $"0.8 w {N(originX)} {N(originTop - h)} {N(w)} {N(h)} re S\n");
                    foreach (var hole in c.Holes)
                    {
                        // Same centre-offset convention as the DXF, with Y subtracted because PDF
                        // Y also points up.
                        var cx = originX + w / 2 + hole.XCm * scale;
                        var cy = originTop - h / 2 - hole.YCm * scale;
                        if (!hole.Through) content.Append("[2 2] 0 d "); // dashes = "stops short"
                        var outline = hole.Outline;
                        if (outline is { Count: > 2 })
                        {
                            // A shaped baffle-step face, traced as its closed polyline.
                            for (var i = 0; i < outline.Count; i++)
                                content.Append(Inv, $"{N(cx + outline[i].X * scale)} {N(cy - outline[i].Y * scale)} {(i == 0 ? "m" : "l")} ");
                            content.Append("h S\n");
                        }
                        else
                            // Bezier circle (kappa ≈ 0.5522847).
                            Circle(content, cx, cy, hole.DiameterCm / 2 * scale);
                        // Resets to a solid line so the dash pattern does not carry into the next
                        // panel or hole.
                        if (!hole.Through) content.Append("[] 0 d\n");
                    }
                    Text(originX, originTop - h - 12, 8, false, c.Name);
                    originX += w + 20;
                }
            }
        }

        // Page one is always the tables and drawings; the map pages follow it.
        var pages = new List<string> { content.ToString() };
        if (cuttingMap is { Layout.Sheets.Count: > 0 } map)
            pages.AddRange(CuttingMapPages(map.Heading, map.Layout, map.SheetWmm, map.SheetLmm, map.SheetTitles, map.Lines));
        return BuildPdf(pages);
    }

    /// <summary>The sheet-layout plan, two sheets a page so 4 ft × 8 ft reads at a
    /// legible scale while the part lists stay readable beneath.</summary>
    private static IEnumerable<string> CuttingMapPages(
        string heading, CuttingMap.Layout layout, double sheetWmm, double sheetLmm,
        IReadOnlyList<string> titles, IReadOnlyList<string> lines)
    {
        const double colW = 232.5;
        static string N(double v) => v.ToString("0.##", Inv);
        // One scale serves every sheet: the width fits a 232.5 pt column and the length fits 610
        // pt. A 1220 × 2440 mm sheet gives min(0.1906, 0.25) ≈ 0.19 pt per mm.
        var scale = Math.Min(colW / Math.Max(sheetWmm, 1), 610d / Math.Max(sheetLmm, 1));
        // Two sheets per page, in columns at x 50 and 312.5. An odd last sheet gets a page to
        // itself.
        for (var first = 0; first < layout.Sheets.Count; first += 2)
        {
            var content = new StringBuilder();
            void Text(double x, double atY, double size, bool bold, string text)
                => content.Append(Inv, $"BT /{(bold ? "F2" : "F1")} {N(size)} Tf {N(x)} {N(atY)} Td ({PdfString(text)}) Tj ET\n");
            Text(50, 800, 14, true, heading);
            for (var k = 0; k < 2 && first + k < layout.Sheets.Count; k++)
            {
                var index = first + k;
                var s = layout.Sheets[index];
                var left = 50 + k * (colW + 30);
                var width = sheetWmm * scale;
                var length = sheetLmm * scale;
                Text(left, 768, 10, true, index < titles.Count ? titles[index] : "");
                // The sheet boundary is dashed grey, with its top edge at y 760.
                content.Append(Inv, $"0.5 G [3 2] 0 d 0.6 w {N(left)} {N(760 - length)} {N(width)} {N(length)} re S [] 0 d 0 G\n");
                foreach (var piece in s.Pieces)
                {
                    var x = left + piece.XMm * scale;
                    var w = piece.WidthMm * scale;
                    var h = piece.HeightMm * scale;
                    // Piece positions are measured down from the sheet's top edge, so they are
                    // converted to PDF's upward Y.
                    var y = 760 - piece.YMm * scale - h;
                    content.Append(Inv, $"0.88 g {N(x)} {N(y)} {N(w)} {N(h)} re f 0 g 0.6 w {N(x)} {N(y)} {N(w)} {N(h)} re S\n");
                    // Pieces 40 × 18 pt or smaller stay unlabelled, because the two 6 pt text
                    // lines would not fit.
                    if (w > 40 && h > 18)
                    {
                        Text(x + 3, y + h / 2 + 1, 6, false, piece.Name);
                        Text(x + 3, y + h / 2 - 7, 6, false, N(piece.WidthMm) + " × " + N(piece.HeightMm));
                    }
                }
                var line = 760 - length - 16;
                // Each sheet's part list is wrapped at 62 characters, at 11 pt line spacing, below
                // that sheet.
                foreach (var wrapped in Wrap(index < lines.Count ? lines[index] : "", 62))
                {
                    Text(left, line, 8, false, wrapped);
                    line -= 11;
                }
            }
            yield return content.ToString();
        }
    }

    /// <summary>
    /// Greedy word wrap: "aa bb cc" at width 5 gives "aa bb" and "cc". A word longer than the width
    /// gets a line of its own, unbroken, and repeated spaces produce empty words.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, int width)
    {
        var line = new StringBuilder();
        foreach (var word in text.Split(' '))
        {
            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
                yield return line.ToString();
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    private static void Circle(StringBuilder content, double cx, double cy, double r)
    {
        // Control-point distance 4(√2−1)/3 for drawing a quarter circle as one cubic Bézier. Four
        // curves run counter-clockwise from the rightmost point back to it.
        const double k = 0.5522847498;
        static string N(double v) => v.ToString("0.##", Inv);
        content.Append(Inv, $"{N(cx + r)} {N(cy)} m ");
        content.Append(Inv, $"{N(cx + r)} {N(cy + k * r)} {N(cx + k * r)} {N(cy + r)} {N(cx)} {N(cy + r)} c ");
        content.Append(Inv, $"{N(cx - k * r)} {N(cy + r)} {N(cx - r)} {N(cy + k * r)} {N(cx - r)} {N(cy)} c ");
        content.Append(Inv, $"{N(cx - r)} {N(cy - k * r)} {N(cx - k * r)} {N(cy - r)} {N(cx)} {N(cy - r)} c ");
        content.Append(Inv, $"{N(cx + k * r)} {N(cy - r)} {N(cx + r)} {N(cy - k * r)} {N(cx + r)} {N(cy)} c S\n");
    }

    /// <summary>
    /// Parentheses and backslashes are escaped so the string literal stays balanced. U+00A0 to
    /// U+00FF become three-digit octal escapes, and anything else becomes '?', so the stream is
    /// pure ASCII.
    /// </summary>
    private static string PdfString(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text)
        {
            if (c is '(' or ')' or '\\') sb.Append('\\').Append(c);
            else if (c is >= ' ' and <= '~') sb.Append(c);
            else if (c is >= '\u00A0' and <= 'ÿ') sb.Append('\\').Append(Convert.ToString((int)c, 8).PadLeft(3, '0'));
            else sb.Append('?');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Objects are numbered from 1 in list order, and every page uses the same two font objects.
    /// </summary>
    private static byte[] BuildPdf(IReadOnlyList<string> pages)
    {
        var latin1 = Encoding.Latin1;
        // Object layout: 1 catalog, 2 pages, 3 Helvetica, 4 Helvetica-Bold,
        // then per page: 5+2i page dict, 6+2i content stream.
        var pageRefs = string.Join(" ", pages.Select((_, i) => $"{5 + 2 * i} 0 R"));
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{pageRefs}] /Count {pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
        };
        for (var i = 0; i < pages.Count; i++)
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents {6 + 2 * i} 0 R " +
                        "/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> >>");
            // /Length is the stream's byte count between "stream\n" and "endstream"; every page
            // string ends in '\n'.
            objects.Add($"<< /Length {latin1.GetByteCount(pages[i])} >>\nstream\n{pages[i]}endstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // Each object's byte offset is taken before the object is written, by re-measuring the
            // whole document so far.
            offsets.Add(latin1.GetByteCount(pdf.ToString()));
            pdf.Append(Inv, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = latin1.GetByteCount(pdf.ToString());
        // Entry 0 is the head of the free list. The other entries are fixed-width, ten-digit
        // offsets, in the same order as the objects.
        pdf.Append(Inv, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append(o.ToString("0000000000", Inv)).Append(" 00000 n \n");
        // startxref gives the byte position of the "xref" keyword, measured before the table was
        // appended.
        pdf.Append(Inv, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return latin1.GetBytes(pdf.ToString());
    }
}
