using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.StaticFiles;

namespace SpeakerBoxDesigner.Shared;

internal static class SchematicSvg
{
    /// <summary>
    /// EE resistor symbol (box) from (x0,y0) to (x1,y1), with the standard two lead stubs,
    /// halfWidth = half of the rectangle's perpendicular dimension.
    /// </summary>
    internal static void AppendSchemResistorBox(
        StringBuilder sb, double x0, double y0, double x1, double y1,
        double halfWidth, string strokeAttrs)
    {
        double ddx = x1 - x0, ddy = y1 - y0;
        double L = Math.Sqrt(ddx * ddx + ddy * ddy);
        // Below this length there is no direction to normalize by, so nothing is drawn.
        if (L < 0.000001) return;

        double nx = ddx / L, ny = ddy / L;
        // Half-length of the box along the branch is 32% of the slot, capped at 17. L = 40 gives a
        // 25.6 box with 7.2 leads, and L = 100 gives a 34 box with 33 leads.
        double HW = Math.Min(L * 0.32, 17);

        double mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
        double sAx = mx - nx * HW, sAy = my - ny * HW;
        double sBx = mx + nx * HW, sBy = my + ny * HW;

        double angle = Math.Atan2(ddy, ddx) * 180 / Math.PI;
        // Invariant formatting keeps a period as decimal separator under any culture, and "0.##"
        // keeps at most two decimals, so 3.14159 becomes 3.14.
        sb.Append(FormattableString.Invariant(
            $"<line x1=\"{x0:0.##}\" y1=\"{y0:0.##}\" x2=\"{sAx:0.##}\" y2=\"{sAy:0.##}\" {strokeAttrs} />"));
        // The box is laid out horizontally around the midpoint, then rotated about it so its width
        // follows the branch.
        sb.Append(FormattableString.Invariant(
            $"<rect x=\"{mx - HW:0.##}\" y=\"{my - halfWidth:0.##}\" width=\"{2 * HW:0.##}\" height=\"{2 * halfWidth:0.##}\" transform=\"rotate({angle:0.##} {mx:0.##} {my:0.##})\" {strokeAttrs} />"));
        sb.Append(FormattableString.Invariant(
            $"<line x1=\"{sBx:0.##}\" y1=\"{sBy:0.##}\" x2=\"{x1:0.##}\" y2=\"{y1:0.##}\" {strokeAttrs} />"));
    }

    /// <summary>
    /// EE-standard coil symbol (series of semicircular bumps), bulging to the upper side of the
    /// series branch, returned as an SVG path string. amp = bump amplitude, bumps = bump count.
    /// </summary>
    internal static string SchemCoilPath(double x0, double y0, double x1, double y1, double amp, int bumps = 4)
    {
        double ddx = x1 - x0, ddy = y1 - y0;
        double L = Math.Sqrt(ddx * ddx + ddy * ddy);
        // A bare move keeps the returned path data valid when nothing can be drawn.
        if (L < 0.000001) return FormattableString.Invariant($"M {x0:0.##},{y0:0.##}");

        double angle = Math.Atan2(ddy, ddx) * 180 / Math.PI;
        // This is the chord length per bump, so L = 80 with 4 bumps puts an endpoint every 20
        // units and the last one on (x1,y1).
        double rx = L / bumps;
        var p = new StringBuilder();
        p.Append(FormattableString.Invariant($"M {x0:0.##},{y0:0.##} "));
        for (int i = 0; i < bumps; i++)
        {
            // Endpoint of bump i: along the chord by (i+1) * L/bumps
            double t = (i + 1) / (double)bumps;
            double tx = x0 + t * ddx, ty = y0 + t * ddy;
            // Arc radius = L/(2*bumps) = rx/2, bulge along local -Y = upper side of the series branch
            p.Append(FormattableString.Invariant($"A {rx / 2:0.##},{amp:0.##} {angle:0.##} 0 1 {tx:0.##},{ty:0.##} "));
        }
        return p.ToString();
    }

    /// <summary>
    /// EE-standard capacitor symbol: two parallel plates with a gap along the series direction,
    /// each plate perpendicular to the direction of travel. gap = plate-to-plate distance,
    /// plateHalf = half the plate length (perpendicular to the series).
    /// </summary>
    internal static void AppendSchemCapacitorLines(
        StringBuilder sb, double x0, double y0, double x1, double y1,
        double gap, double plateHalf, string strokeAttrs)
    {
        void Line(double ax, double ay, double bx, double by) =>
            sb.Append(FormattableString.Invariant(
                $"<line x1=\"{ax:0.##}\" y1=\"{ay:0.##}\" x2=\"{bx:0.##}\" y2=\"{by:0.##}\" {strokeAttrs} />"));

        double ddx = x1 - x0, ddy = y1 - y0;
        double L = Math.Sqrt(ddx * ddx + ddy * ddy);
        if (L < 0.000001) return;

        double nx = ddx / L, ny = ddy / L;
        double px = -ny, py = nx;   // perpendicular direction

        double midX = (x0 + x1) / 2, midY = (y0 + y1) / 2;
        // The plates sit gap/2 either side of the midpoint, so gap 8 puts each one 4 units off
        // centre.
        double gx0 = midX - gap / 2 * nx, gy0 = midY - gap / 2 * ny;
        double gx1 = midX + gap / 2 * nx, gy1 = midY + gap / 2 * ny;

        Line(x0, y0, gx0, gy0);
        // Each plate extends plateHalf to both sides, so it is 2 * plateHalf long.
        Line(gx0 - plateHalf * px, gy0 - plateHalf * py, gx0 + plateHalf * px, gy0 + plateHalf * py);
        Line(gx1 - plateHalf * px, gy1 - plateHalf * py, gx1 + plateHalf * px, gy1 + plateHalf * py);
        Line(gx1, gy1, x1, y1);
    }

    /// <summary>
    /// Appends one element (R/L/C/Wire) that occupies the slot from (x0,y0) to (x1,y1).
    /// The label is placed right of x1 for shunt elements, or above for series; wires get no label.
    /// </summary>
    internal static void AppendSchemElement(
        StringBuilder sb, string kind, string label,
        double x0, double y0, double x1, double y1,
        bool isShunt = false, string strokeAttrs = "class=\"schematic-wire\"", string labelAttrs = "class=\"schematic-label\"")
    {
        // Any kind other than L, C or Wire is drawn as a resistor.
        switch (kind)
        {
            case "L":
                sb.Append(FormattableString.Invariant(
                    $"<path d=\"{SchemCoilPath(x0, y0, x1, y1, amp: 9, bumps: 4)}\" {strokeAttrs} />"));
                break;
            case "C":
                AppendSchemCapacitorLines(sb, x0, y0, x1, y1, gap: 8, plateHalf: 9, strokeAttrs: strokeAttrs);
                break;
            case "Wire":
                sb.Append(FormattableString.Invariant(
                    $"<line x1=\"{x0:0.##}\" y1=\"{y0:0.##}\" x2=\"{x1:0.##}\" y2=\"{y1:0.##}\" {strokeAttrs} />"));
                // Return, not break, so wires skip the label below.
                return;
            default:
                AppendSchemResistorBox(sb, x0, y0, x1, y1, halfWidth: 6.5, strokeAttrs: strokeAttrs);
                break;
        }

        // The label goes into the markup as element text, so it is HTML-encoded first.
        string safeLabel = WebUtility.HtmlEncode(label);
        double lx, ly;
        if (isShunt)
        {
            // Shunt: label goes right of the node at x1, vertically centered on the glyph.
            lx = x1 + 10;
            // SVG text y is the baseline, so 3 units down lowers the glyphs toward the slot's
            // midpoint.
            ly = (y0 + y1) / 2 + 3;
            sb.Append(FormattableString.Invariant(
                $"<text x=\"{lx:0.##}\" y=\"{ly:0.##}\" {labelAttrs} text-anchor=\"start\">")).Append(safeLabel).Append("</text>");
        }
        else
        {
            // Series: label centered above the slot.
            double mx = (x0 + x1) / 2;
            // Only y0 is used, so the label clears a horizontal slot by 13 units.
            ly = y0 - 13;
            sb.Append(FormattableString.Invariant(
                $"<text x=\"{mx:0.##}\" y=\"{ly:0.##}\" {labelAttrs} text-anchor=\"middle\">")).Append(safeLabel).Append("</text>");
        }
    }
}
