/*
 * Builds inline SVG markup for a baffle step correction tool, returned as MarkupString so a Razor
 * page can emit it without escaping. Schematic draws an inductor and a resistor in parallel
 * feeding a driver box, all at fixed coordinates. Chart samples 150 log-spaced frequencies from 20
 * Hz to 20 kHz, fills reference and correction curves through AcousticsEngine, and derives the dB
 * axis range from them. It then writes gridlines, curves and axis labels, and places an HTML
 * legend after the closing svg tag. Numbers are formatted with the invariant culture so a comma
 * locale cannot break attribute syntax, and text returned by T is HTML-encoded.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Components;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// Server-rendered inline SVG markup for the Baffle Step Correction tool (schematic + curve example).
/// </summary>
public static class BaffleStepSvg
{
    public static MarkupString Schematic(Translator T, double resistorOhms, double inductorMh)
    {
        var sb = new StringBuilder();
        sb.Append("<svg viewBox=\"0 0 340 200\" class=\"schematic-svg\" role=\"img\">");

        // The vertical wires at x=90 and x=210 join the ends of L and R, so the two parts are
        // drawn in parallel between the top input wire and the driver lead.
        SchematicSvg.AppendSchemElement(sb, "Wire", "", 20, 50, 90, 50);
        SchematicSvg.AppendSchemElement(sb, "Wire", "", 90, 50, 90, 100);
        // The "0.00" format always shows two decimals, so 1.5 becomes "1.50 mH".
        SchematicSvg.AppendSchemElement(sb, "L", string.Create(CultureInfo.InvariantCulture, $"{inductorMh:0.00} mH"), 90, 50, 210, 50);
        SchematicSvg.AppendSchemElement(sb, "R", string.Create(CultureInfo.InvariantCulture, $"{resistorOhms:0.00} Ω"), 90, 100, 210, 100);
        SchematicSvg.AppendSchemElement(sb, "Wire", "", 210, 100, 210, 50);
        SchematicSvg.AppendSchemElement(sb, "Wire", "", 210, 50, 230, 50);
        SchematicSvg.AppendSchemElement(sb, "Wire", "", 20, 150, 230, 150);

        sb.Append(string.Create(CultureInfo.InvariantCulture, $"<text x=\"{20:0.##}\" y=\"{42:0.##}\" {"class=\"schematic-label\""} text-anchor=\"start\">"))
            .Append(WebUtility.HtmlEncode(T("schematic_amp_plus")))
            .Append("</text>");
        sb.Append(string.Create(CultureInfo.InvariantCulture, $"<text x=\"{20:0.##}\" y=\"{164:0.##}\" {"class=\"schematic-label\""} text-anchor=\"start\">"))
            .Append(WebUtility.HtmlEncode(T("schematic_amp_minus")))
            .Append("</text>");
        // The box spans x 232 to 322 and y 50 to 150, so its label at x=277, y=104 sits near the
        // centre.
        sb.Append(string.Create(CultureInfo.InvariantCulture, $"<rect x=\"{232:0.##}\" y=\"{50:0.##}\" width=\"{90:0.##}\" height=\"{100:0.##}\" rx=\"6\" class=\"schematic-driver\" />"));
        sb.Append(string.Create(CultureInfo.InvariantCulture, $"<text x=\"{277:0.##}\" y=\"{104:0.##}\" class=\"schematic-driver-label\" text-anchor=\"middle\">"))
            .Append(WebUtility.HtmlEncode(T("eq_topology_driver")))
            .Append("</text>");

        sb.Append("</svg>");
        return new MarkupString(sb.ToString());
    }

    public static MarkupString Chart(
        Translator T,
        double frequencyHz,
        double resistorOhms,
        double inductorMh,
        double impedanceOhms,
        double attenuationDb,
        double rawFrequencyHz,
        System.Func<double, double>? shapeCurve = null,
        string shapeCurveLegendKey = "tools_bsc_chart_legend_advanced")
    {
        const int chartW = 620;
        const int chartH = 210;
        const int leftPad = 42;
        const int rightPad = 10;
        // 620 - 42 - 10 gives a 568-pixel plot width.
        const int plotW = chartW - leftPad - rightPad;
        const int topPad = 14;
        const int plotH = 164;
        const int points = 150;
        const double fStart = 20;
        const double fEnd = 20000;

        // Column fraction 0 maps to the left edge and 149 to the right edge. For example, 1000 Hz
        // gives 149·log(50)/log(1000) ≈ 84.4, which lands at about x 363.6.
        double PixelX(double colFrac) => leftPad + colFrac / 149.0 * plotW;
        double ColFracForFreq(double freq) =>
            149.0 * Math.Log(freq / fStart) / Math.Log(fEnd / fStart);

        // Shape curve and the curves it inspects are in driver-relative coordinates, where the
        // 6 dB -octave roll-off crosses 0 dB at the natural-boundary frequency (the shelf design
        // frequency). Match the solver: shelf-tagged values are already the shelf design
        // frequency; the raw baffle-step F3 is lifted to that convention before computing the
        // boundary and the manual correction.
        (double boundaryHz, double manualDb) = AcousticsEngine.BaffleStepCorrectionComponents(
            AcousticsEngine.ShelfDesignFrequencyForHalfwayCrossing(rawFrequencyHz, 6.0),
            impedanceOhms,
            6.0);

        var freqs = new List<double>(points);
        var allZeroDb = new List<double>(points);
        var allCorrectionDb = new List<double>(points);
        var advancedCorrectionDb = new List<double>(points);
        var shapeCurveDb = shapeCurve != null ? new List<double>(points) : null;
        for (var i = 0; i < points; i++)
        {
            // Uses the same log spacing as ColFracForFreq, so sample i lands at column fraction i.
            // Sample 0 is 20 Hz and sample 149 is 20 kHz.
            var freq = fStart * Math.Pow(fEnd / fStart, i / (double)(points - 1));
            // The same engine call is used twice: once with the boundary frequency and correction
            // from above, and once with the caller's resistor and inductor values.
            var autoDb = AcousticsEngine.BaffleStepCorrectionDb(freq, boundaryHz, manualDb, impedanceOhms);
            var allZero = -6.0 - autoDb;
            var manualDbAt = AcousticsEngine.BaffleStepCorrectionDb(freq, resistorOhms, inductorMh, impedanceOhms);
            freqs.Add(freq);
            allZeroDb.Add(0);
            allCorrectionDb.Add(allZero);
            // With a shape curve, the green curve is the shape plus the resistor/inductor
            // correction. Without one, it is the red curve plus that correction.
            if (shapeCurve != null)
            {
                var shapeContribution = shapeCurve(freq);
                shapeCurveDb!.Add(shapeContribution);
                advancedCorrectionDb.Add(shapeContribution + manualDbAt);
            }
            else
            {
                advancedCorrectionDb.Add(allZero + manualDbAt);
            }
        }

        // Axis range tracks the -6 dB floor and the shape curve, with a small margin above/below.
        // The range is rounded to 5 dB steps so the axis labels stay human-friendly,
        // and is kept at >= 10 dB across so a flat curve still gets a readable grid
        // instead of collapsing to a sliver.
        var plottedMin = Math.Min(-6.0, shapeCurveDb != null ? shapeCurveDb.Min() : -6.0);
        var plottedMax = Math.Max(0, shapeCurveDb != null ? shapeCurveDb.Max() : 0);
        // Pads by 2 dB, then snaps outward to multiples of 5. With no shape curve, -6..0 becomes
        // -10..5. With a shape spanning -8.3..1.2, it becomes -15..5.
        var dbMin = Math.Floor((plottedMin - 2) / 5) * 5;
        var dbMax = Math.Ceiling((plottedMax + 2) / 5) * 5;
        if (dbMax - dbMin < 10)
        {
            dbMax = dbMin + 10;
        }

        var sb = new StringBuilder();

        // dbMax maps to y 14 and dbMin to y 178, because SVG y grows downward. For a -10..5 range,
        // 0 dB lands at about y 68.67.
        double PixelY(double db) => topPad + plotH - (db - dbMin) / (dbMax - dbMin) * plotH;

        // Every list passed in holds one value per entry in freqs, which keeps the index shared
        // with the x positions.
        void AppendCurve(List<double> valuesDb, string color)
        {
            var pts = new StringBuilder();
            for (var i = 0; i < freqs.Count; i++)
            {
                var x = PixelX(ColFracForFreq(freqs[i]));
                var y = PixelY(valuesDb[i]);
                if (i > 0)
                {
                    pts.Append(' ');
                }

                // "0.##" keeps at most two decimals, which keeps the points attribute short.
                pts.Append(string.Create(CultureInfo.InvariantCulture, $"{x:0.##},{y:0.##}"));
            }

            sb.Append(string.Create(CultureInfo.InvariantCulture, $"<polyline points=\"{pts}\" class=\"lobing-line\" fill=\"none\" style=\"stroke:{color}\" />"));
        }

        // The colour goes into the style attribute unencoded. Only the label text returned by T is
        // encoded.
        void AppendLegend(string color, string labelKey)
        {
            sb.Append("<span class=\"polar-legend-item\">")
                .Append("<span class=\"polar-legend-swatch\" style=\"background:").Append(color).Append("\"></span>")
                .Append(WebUtility.HtmlEncode(T(labelKey)))
                .Append("</span>");
        }

        // The aria-label is encoded like the visible text, so quotes in the returned title cannot
        // close the attribute early.
        sb.Append(string.Create(CultureInfo.InvariantCulture, $"<svg viewBox=\"0 0 {chartW:0} {chartH:0}\" class=\"lobing-chart-svg\" role=\"img\" aria-label=\""))
            .Append(WebUtility.HtmlEncode(T("tools_bsc_title")))
            .Append("\">");

        // The zero line is drawn only when 0 dB lies inside the axis range.
        if (dbMin <= 0 && dbMax >= 0)
        {
            var zeroY = PixelY(0);
            sb.Append(string.Create(CultureInfo.InvariantCulture, $"<line x1=\"{leftPad:0.##}\" y1=\"{zeroY:0.##}\" x2=\"{leftPad + plotW:0.##}\" y2=\"{zeroY:0.##}\" class=\"lobing-zero-line\" />"));
        }
        // The marker for the chosen frequency is skipped when it lies outside 20 Hz to 20 kHz,
        // where it would fall off the plot.
        if (frequencyHz is >= fStart and <= fEnd)
        {
            var x = PixelX(ColFracForFreq(frequencyHz));
            sb.Append(string.Create(CultureInfo.InvariantCulture, $"<line x1=\"{x:0.##}\" y1=\"{topPad:0.##}\" x2=\"{x:0.##}\" y2=\"{topPad + plotH:0.##}\" class=\"lobing-fc-line\" />"));
        }

        // Drawing order sets stacking, so each later curve paints over the earlier ones where they
        // overlap.
        AppendCurve(allZeroDb, "#7f8c8d");
        AppendCurve(allCorrectionDb, "#e74c3c");
        AppendCurve(advancedCorrectionDb, "#2ecc71");
        if (shapeCurveDb != null)
        {
            AppendCurve(shapeCurveDb, "#f39c12");
        }

        double[] decadeTicks = [20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000];
        foreach (var tick in decadeTicks)
        {
            var x = PixelX(ColFracForFreq(tick));
            // "0.#" gives 2000 → "2k" and 20000 → "20k", while values under 1000 print as whole
            // numbers.
            var label = tick >= 1000
                ? string.Create(CultureInfo.InvariantCulture, $"{tick / 1000.0:0.#}k")
                : string.Create(CultureInfo.InvariantCulture, $"{tick:0}");
            sb.Append(string.Create(CultureInfo.InvariantCulture, $"<line x1=\"{x:0.##}\" y1=\"{topPad + plotH:0.##}\" x2=\"{x:0.##}\" y2=\"{topPad + plotH + 4:0.##}\" class=\"isobaric-tick\" />"));
            sb.Append(string.Create(CultureInfo.InvariantCulture, $"<text x=\"{x:0.##}\" y=\"{topPad + plotH + 15:0.##}\" class=\"isobaric-axis-label\">{label}</text>"));
        }

        const int yTickCount = 5;
        // Draws six labels evenly spaced from dbMin to dbMax and rounded to whole dB. A -10..5
        // range gives -10, -7, -4, -1, 2 and 5.
        for (var t = 0; t <= yTickCount; t++)
        {
            var db = dbMin + (dbMax - dbMin) * t / (double)yTickCount;
            var y = PixelY(db);
            sb.Append(string.Create(CultureInfo.InvariantCulture, $"<line x1=\"{leftPad - 4:0.##}\" y1=\"{y:0.##}\" x2=\"{leftPad:0.##}\" y2=\"{y:0.##}\" class=\"isobaric-tick\" />"));
            sb.Append(string.Create(CultureInfo.InvariantCulture, $"<text x=\"{leftPad - 7:0.##}\" y=\"{y:0.##}\" class=\"isobaric-axis-label isobaric-axis-label-y\">{db:0}</text>"));
        }

        sb.Append("</svg>");

        // The legend is an HTML div placed after the svg, so the returned markup holds both
        // elements. The orange entry appears only when a shape curve was drawn, and its label
        // comes from shapeCurveLegendKey.
        sb.Append("<div class=\"polar-legend\">");
        AppendLegend("#7f8c8d", "tools_bsc_chart_legend_flat");
        AppendLegend("#e74c3c", "tools_bsc_chart_legend_raw");
        AppendLegend("#2ecc71", "tools_bsc_chart_legend_corrected");
        if (shapeCurveDb != null)
        {
            AppendLegend("#f39c12", shapeCurveLegendKey);
        }
        sb.Append("</div>");

        return new MarkupString(sb.ToString());
    }
}
