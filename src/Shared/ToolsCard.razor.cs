/*
 * Backs a Blazor tools panel whose inputs all live in the shared ToolsState reached through the
 * injected workspace, not in fields of this component. Bound wrapper properties clamp each edit
 * before writing it into the scratch enclosure, and calculator actions forward the current
 * design's driver, enclosure or box geometry into that state. The two lobing builders read the
 * lobing settings from the same state, ask the static AcousticsEngine methods for levels, and
 * return hand-built SVG plus an HTML legend as MarkupString. Rendering is suppressed while the
 * panel is hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

public partial class ToolsCard : ComponentBase
{
    [Inject]
    private DesignWorkspace Workspace
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// Used only by RunSlotPortCalculator; the lobing charts call static AcousticsEngine members
    /// instead.
    /// </summary>
    [Inject]
    private AcousticsEngine Engine
    {
        get;
        set;
    } = null!;

    [Parameter]
    public string DesignName
    {
        get;
        set;
    } = "";

    [Parameter]
    [EditorRequired]
    public SpeakerProject Design
    {
        get;
        set;
    } = null!;

    [Parameter]
    public string Lang
    {
        get;
        set;
    } = "en";

    [Parameter]
    public bool Visible
    {
        get;
        set;
    } = true;

    /// <summary>
    /// Must be supplied, because IsCollapsed calls it directly with no null check.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public Func<string, bool> IsSectionCollapsed
    {
        get;
        set;
    } = null!;

    [Parameter]
    public EventCallback<string> OnToggleSection
    {
        get;
        set;
    }

    /// <summary>
    /// Blazor ignores ShouldRender for the first render, so the panel still renders once; after
    /// that, parameter changes cause no re-render while Visible is false.
    /// </summary>
    protected override bool ShouldRender() => Visible;

    /// <summary>
    /// Read on every access, so each wrapper below always acts on the workspace's current Tools
    /// object.
    /// </summary>
    private ToolsState State => Workspace.Tools;

    private void ImportDrivers()
    {
        State.ImportDriversFrom(Design, DesignName);
    }

    private string ToolsWaysText()
    {
        // The woofer is always listed first; with both flags set the result is the translated
        // woofer, midrange and tweeter names joined by ", ".
        List<string> ways = new List<string> { T("driver_slot_woofer") };
        if (State.ToolsHasMidrange)
        {
            ways.Add(T("driver_slot_midrange"));
        }

        if (State.ToolsHasTweeter)
        {
            ways.Add(T("driver_slot_tweeter"));
        }

        return string.Join(", ", ways);
    }

    /// <summary>
    /// Every wrapper setter below writes into this scratch enclosure, never into Design.Enclosure.
    /// </summary>
    private EnclosureConfig ToolsBox => State.ToolsScratchEnclosure;

    private int ToolsDriversPerBox
    {
        get
        {
            return ToolsBox.DriversPerBox;
        }
        set
        {
            // Keeps the count between 1 and 8: 12 becomes 8, and 0 or a negative becomes 1.
            ToolsBox.DriversPerBox = Math.Clamp(value, 1, 8);
        }
    }

    private double ToolsBoxVolume
    {
        get
        {
            return ToolsBox.BoxVolumeLiters;
        }
        set
        {
            // Zero or negative volumes are raised to 0.1 litres.
            ToolsBox.BoxVolumeLiters = Math.Max(0.1, value);
        }
    }

    private double ToolsRearBoxVolume
    {
        get
        {
            return ToolsBox.RearBoxVolumeLiters;
        }
        set
        {
            ToolsBox.RearBoxVolumeLiters = Math.Max(0.1, value);
        }
    }

    private double ToolsRadiatorSd
    {
        get
        {
            return ToolsBox.PassiveRadiatorSd;
        }
        set
        {
            // Raises any area below 1.0 to 1.0.
            ToolsBox.PassiveRadiatorSd = Math.Max(1.0, value);
        }
    }

    private int ToolsRadiatorCount
    {
        get
        {
            return ToolsBox.PassiveRadiatorCount;
        }
        set
        {
            ToolsBox.PassiveRadiatorCount = Math.Clamp(value, 1, 8);
        }
    }

    private double ToolsLineAreaRatio
    {
        get
        {
            return ToolsBox.LineAreaRatio;
        }
        set
        {
            ToolsBox.LineAreaRatio = Math.Max(0.1, value);
        }
    }

    private double ToolsLineTaper
    {
        get
        {
            return ToolsBox.LineTaperRatio;
        }
        set
        {
            // Non-finite input falls back to 1.0; finite input is held in 0.1..4.0, so 5 becomes
            // 4.0 and 0.05 becomes 0.1.
            ToolsBox.LineTaperRatio = ((double.IsFinite(value) ? Math.Clamp(value, 0.1, 4.0) : 1.0));
        }
    }

    private double ToolsLineStuffing
    {
        get
        {
            return ToolsBox.LineStuffingDensity;
        }
        set
        {
            // Density is a fraction: 1.5 becomes 1.0 and -0.2 becomes 0.0.
            ToolsBox.LineStuffingDensity = Math.Clamp(value, 0.0, 1.0);
        }
    }

    private string T(string key, params object[] args)
    {
        // Every label goes through the current Lang, including those passed into the SVG builders
        // through Translator.
        return Translations.Get(Lang, key, args);
    }

    private bool IsCollapsed(string key)
    {
        return IsSectionCollapsed(key);
    }

    private Task ToggleSection(string key)
    {
        return OnToggleSection.InvokeAsync(key);
    }

    private void SyncSlotPortCalculatorFromEnclosure()
    {
        // Copies the design's enclosure values into the slot-port calculator inputs held in State.
        State.SyncSlotPortCalculatorFromEnclosure(Design.Enclosure);
    }

    private void RunSlotPortCalculator()
    {
        // The result stays in State; this component keeps nothing of it.
        State.RunSlotPortCalculator(Engine, Design.Driver, Design.Enclosure);
    }

    private void SyncBaffleStepCalculatorFromEnclosure()
    {
        State.SyncBaffleStepCalculatorFromEnclosure(Design.BoxGeometry);
    }

    private void SyncBaffleStepDriverTaperSizeFromDriver()
    {
        State.SyncBaffleStepDriverTaperSizeFromDriver(Design.Driver);
    }

    private MarkupString BuildBaffleStepSchematicMarkup(double resistorOhms, double inductorMh)
    {
        // Wrapping T lets the SVG helper label its drawing in the current language.
        return BaffleStepSvg.Schematic(new Translator(T), resistorOhms, inductorMh);
    }

    private MarkupString BuildBaffleStepChartMarkup(double frequencyHz, double resistorOhms, double inductorMh, double impedanceOhms, double attenuationDb, double rawFrequencyHz, Func<double, double> shapeCurve, string shapeCurveLegendKey)
    {
        return BaffleStepSvg.Chart(new Translator(T), frequencyHz, resistorOhms, inductorMh, impedanceOhms, attenuationDb, rawFrequencyHz, shapeCurve, shapeCurveLegendKey);
    }

    /// <summary>
    /// Draws nine level-versus-frequency curves on a log axis from 200 Hz to 20 kHz, sharing one dB
    /// range fitted to all of them. The local functions capture dbMin and dbMax, so they read the
    /// final rounded range even though they are declared before it is set.
    /// </summary>
    private MarkupString BuildLobingChartMarkup(double spacingCm, string ariaLabel)
    {
        double width = 620.0;
        double height = 210.0;
        double plotLeft = 42.0;
        double plotRight = width - 10.0;
        double plotTop = 14.0;
        double plotBottom = height - 32.0;
        // Maps a column index in 0..149 onto the plot's width of 568 px; column 74.5 gives 42 +
        // 284 = 326.
        double PixelX(double colFrac)
        {
            return plotLeft + colFrac / 149.0 * (plotRight - plotLeft);
        }

        double ColFracForFreq(double hz)
        {
            // Log scale across two decades: 200 Hz gives 0, 20 kHz gives 149, and 2 kHz gives 149
            // × 1/2 = 74.5.
            return 149.0 * Math.Log(hz / 200.0) / Math.Log(100.0);
        }

        (double, string)[] angles = new (double, string)[5]
        {
            (0.0, "#2ecc71"),
            (15.0, "#f39c12"),
            (30.0, "#e74c3c"),
            (45.0, "#9b59b6"),
            (60.0, "#3498db")
        };
        // Each entry holds the angle, colour, dashed flag, frequencies and levels, in the order
        // the legend later lists them.
        List<(double, string, bool, List<double>, List<double>)> curves = new List<(double, string, bool, List<double>, List<double>)>();
        double dbMin = double.MaxValue;
        double dbMax = double.MinValue;
        void AddCurve(double deg, string color, bool dashed)
        {
            // Every finite level, on-axis and off-axis, widens the range that all curves share.
            var (freqs, levels) = AcousticsEngine.LobingSplDbAtAngle(spacingCm, State.LobingFrequencyHz, State.LobingOrder, State.LobingAlignment, State.LobingCustomQ, deg, State.LobingTweeterDelayMs, State.LobingWooferInverted, State.LobingTweeterInverted);
            curves.Add((deg, color, dashed, freqs, levels));
            foreach (double level in levels)
            {
                if (!double.IsFinite(level))
                {
                    continue;
                }

                if (level < dbMin)
                {
                    dbMin = level;
                }

                if (level > dbMax)
                {
                    dbMax = level;
                }
            }
        }

        double PixelY(double db)
        {
            // dbMin lands on plotBottom (178) and dbMax on plotTop (14); only valid after the
            // range is widened below, which guarantees a nonzero span.
            return plotBottom - (db - dbMin) / (dbMax - dbMin) * (plotBottom - plotTop);
        }

        // Yields nine curves: 0° once, then +15/+30/+45/+60 solid and their negative mirrors
        // dashed in the same colour.
        for (int i = 0; i < angles.Length; i++)
        {
            var (deg, color) = angles[i];
            AddCurve(deg, color, dashed: false);
            if (deg != 0.0)
            {
                AddCurve(0.0 - deg, color, dashed: true);
            }
        }

        // This fallback is used when no finite levels came back.
        if (dbMin > dbMax || !double.IsFinite(dbMin) || !double.IsFinite(dbMax))
        {
            dbMin = -20.0;
            dbMax = 5.0;
        }

        // Rounds outward to multiples of 5 with at least 1 dB of margin: -23.4 becomes -25 and 3.2
        // becomes 5.
        dbMin = Math.Floor((dbMin - 1.0) / 5.0) * 5.0;
        dbMax = Math.Ceiling((dbMax + 1.0) / 5.0) * 5.0;
        // A narrow range can survive the rounding: equal levels of 2 give 0..5, which is stretched
        // to 0..10.
        if (dbMax - dbMin < 10.0)
        {
            dbMax = dbMin + 10.0;
        }

        StringBuilder svg = new StringBuilder();
        // Numbers use the invariant culture so the SVG always gets dot decimals; the caller's
        // label is HTML-encoded before it goes into the attribute.
        svg.Append(FormattableString.Invariant($"<svg viewBox=\"0 0 {width:0} {height:0}\" class=\"lobing-chart-svg\" role=\"img\" aria-label=\"")).Append(WebUtility.HtmlEncode(ariaLabel)).Append("\">");
        // The 0 dB reference line is drawn only when 0 lies inside the fitted range.
        if (dbMin <= 0.0 && dbMax >= 0.0)
        {
            double zeroY = PixelY(0.0);
            svg.Append(FormattableString.Invariant($"<line x1=\"{plotLeft:0.##}\" y1=\"{zeroY:0.##}\" x2=\"{plotRight:0.##}\" y2=\"{zeroY:0.##}\" class=\"lobing-zero-line\" />"));
        }

        double crossoverHz = State.LobingFrequencyHz;
        // The crossover marker is skipped when the crossover frequency lies off the 200 Hz–20 kHz
        // axis.
        if (crossoverHz >= 200.0 && crossoverHz <= 20000.0)
        {
            double crossoverX = PixelX(ColFracForFreq(State.LobingFrequencyHz));
            svg.Append(FormattableString.Invariant($"<line x1=\"{crossoverX:0.##}\" y1=\"{plotTop:0.##}\" x2=\"{crossoverX:0.##}\" y2=\"{plotBottom:0.##}\" class=\"lobing-fc-line\" />"));
        }

        foreach (var (_, color, dashed, freqs, levels) in curves)
        {
            StringBuilder points = new StringBuilder();
            for (int j = 0; j < freqs.Count; j++)
            {
                double x = PixelX(ColFracForFreq(freqs[j]));
                // NaN levels sit on the bottom edge; infinities and out-of-range values are
                // clamped to the plot limits.
                double y = PixelY(double.IsNaN(levels[j]) ? dbMin : Math.Clamp(levels[j], dbMin, dbMax));
                if (j > 0)
                {
                    points.Append(' ');
                }

                points.Append(FormattableString.Invariant($"{x:0.##},{y:0.##}"));
            }

            string dashAttribute = (dashed ? " stroke-dasharray=\"4,3\"" : "");
            svg.Append(FormattableString.Invariant($"<polyline points=\"{points}\" class=\"lobing-line\" fill=\"none\" style=\"stroke:{color}\"{dashAttribute} />"));
        }

        double[] tickFrequencies = new double[7] { 200.0, 500.0, 1000.0, 2000.0, 5000.0, 10000.0, 20000.0 };
        foreach (double tickHz in tickFrequencies)
        {
            double tickX = PixelX(ColFracForFreq(tickHz));
            // Labels are compact: 5000 gives "5k", 500 gives "500".
            string tickLabel = ((tickHz >= 1000.0) ? FormattableString.Invariant($"{tickHz / 1000.0:0.#}k") : FormattableString.Invariant($"{tickHz:0}"));
            svg.Append(FormattableString.Invariant($"<line x1=\"{tickX:0.##}\" y1=\"{plotBottom:0.##}\" x2=\"{tickX:0.##}\" y2=\"{plotBottom + 4.0:0.##}\" class=\"isobaric-tick\" />"));
            svg.Append(FormattableString.Invariant($"<text x=\"{tickX:0.##}\" y=\"{plotBottom + 15.0:0.##}\" class=\"isobaric-axis-label\">{tickLabel}</text>"));
        }

        for (int step = 0; step <= 5; step++)
        {
            // Six evenly spaced labels; for -25..5 they read -25, -19, -13, -7, -1 and 5.
            double tickDb = dbMin + (dbMax - dbMin) * step / 5.0;
            double tickY = PixelY(tickDb);
            svg.Append(FormattableString.Invariant($"<line x1=\"{plotLeft - 4.0:0.##}\" y1=\"{tickY:0.##}\" x2=\"{plotLeft:0.##}\" y2=\"{tickY:0.##}\" class=\"isobaric-tick\" />"));
            svg.Append(FormattableString.Invariant($"<text x=\"{plotLeft - 7.0:0.##}\" y=\"{tickY:0.##}\" class=\"isobaric-axis-label isobaric-axis-label-y\">{tickDb:0}</text>"));
        }

        svg.Append("</svg>");
        // The legend is appended after the closing svg tag, so the returned markup holds both
        // elements.
        svg.Append("<div class=\"polar-legend\">");
        foreach (var (deg, color, dashed, _, _) in curves)
        {
            // Gives "0°" for on-axis, "+15°" for positive angles and "-15° (dashed)" for the
            // mirrored curves.
            string legendText = ((deg == 0.0) ? "0°" : FormattableString.Invariant($"{((deg > 0.0) ? "+" : "")}{deg:0}°{(dashed ? " (dashed)" : "")}"));
            svg.Append("<span class=\"polar-legend-item\"><span class=\"polar-legend-swatch\" style=\"background:").Append(color).Append("\"></span>")
                .Append(legendText)
                .Append("</span>");
        }

        svg.Append("</div>");
        return new MarkupString(svg.ToString());
    }

    /// <summary>
    /// Draws a half-polar fan from -90° to +90° with one curve per frequency, each plotted as level
    /// against angle.
    /// </summary>
    private MarkupString BuildLobingPolarChartMarkup()
    {
        double centerX = 160.0;
        double centerY = 178.0;
        // 0° points straight up from the centre (160, 178) and +90° points right; the literals
        // repeat centerX and centerY because a static local function cannot capture them.
        static (double, double) PolarPoint(double angleDeg, double r)
        {
            double radians = angleDeg * Math.PI / 180.0;
            return (160.0 + r * Math.Sin(radians), 178.0 - r * Math.Cos(radians));
        }

        string PolylinePoints(Func<double, double> radiusAtAngle, double step)
        {
            List<string> points = new List<string>();
            // The 90.0001 limit keeps the +90° point despite floating-point drift in the
            // accumulated angle; a step of 5 gives 37 points, a step of 2 gives 91.
            for (double angle = -90.0; angle <= 90.0001; angle += step)
            {
                var (x, y) = PolarPoint(angle, radiusAtAngle(angle));
                points.Add(FormattableString.Invariant($"{x:0.#},{y:0.#}"));
            }

            return string.Join(" ", points);
        }

        // Multiples of the crossover, held to 20 Hz–20 kHz: at 8 kHz this gives 2k, 4k, 8k, 16k
        // and 20k, since 32k is clamped.
        var frequencies = new (double, string)[5]
        {
            (0.25, "#4f8cff"),
            (0.5, "#2ecc71"),
            (1.0, "#f1c40f"),
            (2.0, "#ff8c42"),
            (4.0, "#e74c3c")
        }.Select(((double, string) m) => (Math.Clamp(State.LobingFrequencyHz * m.Item1, 20.0, 20000.0), m.Item2)).ToArray();
        double dbMin = double.MaxValue;
        double dbMax = double.MinValue;
        for (int i = 0; i < frequencies.Length; i++)
        {
            double hz = frequencies[i].Item1;
            // The range is sampled every 5°, while curves are drawn every 2°, so a drawn level
            // between samples can fall outside it and be clamped by RadiusForDb.
            for (double angle = -90.0; angle <= 90.0001; angle += 5.0)
            {
                double db = AcousticsEngine.LobingSplDbAt(hz, State.LobingSpacingCm, State.LobingFrequencyHz, State.LobingOrder, State.LobingAlignment, State.LobingCustomQ, angle, State.LobingTweeterDelayMs, State.LobingWooferInverted, State.LobingTweeterInverted);
                if (double.IsFinite(db))
                {
                    if (db < dbMin)
                    {
                        dbMin = db;
                    }

                    if (db > dbMax)
                    {
                        dbMax = db;
                    }
                }
            }
        }

        // Only true when no finite level was seen, because both extremes are then still at their
        // start values.
        if (dbMin > dbMax)
        {
            dbMin = -20.0;
            dbMax = 5.0;
        }

        // Same outward rounding and 10 dB minimum span as the frequency chart.
        dbMin = Math.Floor((dbMin - 1.0) / 5.0) * 5.0;
        dbMax = Math.Ceiling((dbMax + 1.0) / 5.0) * 5.0;
        if (dbMax - dbMin < 10.0)
        {
            dbMax = dbMin + 10.0;
        }

        // Radius is 0 at dbMin and 150 at dbMax. Clamping keeps every curve inside the fan; a NaN
        // level sits at the centre.
        double RadiusForDb(double db)
        {
            return 150.0 * (Math.Clamp(double.IsNaN(db) ? dbMin : db, dbMin, dbMax) - dbMin) / (dbMax - dbMin);
        }

        StringBuilder svg = new StringBuilder();
        svg.Append("<svg viewBox=\"0 0 320 205\" class=\"polar-chart-svg\" role=\"img\" aria-label=\"").Append(WebUtility.HtmlEncode(T("tools_lobing_polar_title"))).Append("\">");
        // The background polygon starts at the centre and follows the 150 px semicircle, closing
        // into a filled fan.
        svg.Append(FormattableString.Invariant($"<polygon points=\"{centerX},{centerY} {PolylinePoints((double _) => 150.0, 5.0)}\" class=\"polar-fan-bg\" />"));
        // Five rings at 30, 60, 90, 120 and 150 px; the dbMin level is the centre itself, so it
        // gets no ring, and labels sit just left of the vertical at -8°.
        for (int j = 1; j <= 5; j++)
        {
            double ringDb = dbMin + (dbMax - dbMin) * j / 5.0;
            double r = RadiusForDb(ringDb);
            svg.Append("<polyline points=\"").Append(PolylinePoints((double _) => r, 5.0))
                .Append("\" class=\"polar-grid-ring\" />");
            var (labelX, labelY) = PolarPoint(-8.0, r);
            svg.Append(FormattableString.Invariant($"<text x=\"{labelX:0.#}\" y=\"{labelY:0.#}\" class=\"polar-db-label\">{ringDb:0}</text>"));
        }

        // Seven spokes from -90° to +90° in 30° steps, with angle labels 15 px beyond the fan
        // edge.
        for (double angle = -90.0; angle <= 90.0001; angle += 30.0)
        {
            var (spokeX, spokeY) = PolarPoint(angle, 150.0);
            svg.Append(FormattableString.Invariant($"<line x1=\"{centerX}\" y1=\"{centerY}\" x2=\"{spokeX:0.#}\" y2=\"{spokeY:0.#}\" class=\"polar-grid-spoke\" />"));
            var (labelX, labelY) = PolarPoint(angle, 165.0);
            svg.Append(FormattableString.Invariant($"<text x=\"{labelX:0.#}\" y=\"{labelY:0.#}\" class=\"polar-angle-label\">{angle:0}°</text>"));
        }

        for (int i = 0; i < frequencies.Length; i++)
        {
            (double hz, string color) = frequencies[i];
            // Each curve's radius is computed on demand for every 2° sample, calling the engine
            // once per point.
            string points = PolylinePoints(delegate (double a)
            {
                return RadiusForDb(AcousticsEngine.LobingSplDbAt(hz, State.LobingSpacingCm, State.LobingFrequencyHz, State.LobingOrder, State.LobingAlignment, State.LobingCustomQ, a, State.LobingTweeterDelayMs, State.LobingWooferInverted, State.LobingTweeterInverted));
            }, 2.0);
            svg.Append(FormattableString.Invariant($"<polyline points=\"{points}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"1.6\" />"));
        }

        svg.Append("</svg>");
        svg.Append("<div class=\"polar-legend\">");
        foreach (var (hz, color) in frequencies)
        {
            // Frequencies of 1 kHz and above are shortened, so 2500 gives "2.5k Hz" and 625 gives
            // "625 Hz".
            svg.Append("<span class=\"polar-legend-item\"><span class=\"polar-legend-swatch\" style=\"background:").Append(color)
                .Append("\"></span>")
                .Append((hz >= 1000.0) ? FormattableString.Invariant($"{hz / 1000.0:0.#}k Hz") : FormattableString.Invariant($"{hz:0} Hz"))
                .Append("</span>");
        }

        svg.Append("</div>");
        return new MarkupString(svg.ToString());
    }
}
