/*
 * Builds an SVG top view of the cabinet as markup text and holds the card's parameters and
 * box-build state. AppendBoxDiagramTopView gets the centre point and pixels-per-centimetre scale
 * from AppendBoxDiagramFrame. It then appends, in order, the line dividers and slot, the chamber
 * divider, the rear port, the driver bars, the main port and the caption, so later shapes paint
 * over earlier ones. Parts that do not fit, or that are listed in the collision list, get "-warn"
 * CSS classes. BoxBuildCutList carries the computed cabinet and panel dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using BaffleOpening = SpeakerBoxDesigner.Services.AcousticsEngine.BaffleOpening;
using TransmissionLineEndLayout = SpeakerBoxDesigner.Services.AcousticsEngine.TransmissionLineEndLayout;

namespace SpeakerBoxDesigner.Shared;

public partial class BoxBuilderCard : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private string Cabinet3dMode = "assembled";

    [Parameter, EditorRequired] public BoxGeometryConfig Geometry { get; set; } = new BoxGeometryConfig();
    [Parameter] public Driver Driver { get; set; } = new Driver();
    [Parameter] public EnclosureConfig Enclosure { get; set; } = new EnclosureConfig();
    [Parameter] public TweeterConfig Tweeter { get; set; } = new TweeterConfig();
    [Parameter] public MidrangeConfig Midrange { get; set; } = new MidrangeConfig();
    [Parameter] public int DriversPerBox { get; set; } = 1;

    private List<string> RearPortProblems = new List<string>();
    private List<string> BandpassProblems = new List<string>();

    [Parameter] public string Lang { get; set; } = "en";
    [Parameter] public string ElementId { get; set; } = "tool-boxbuild";
    [Parameter] public string TitleKey { get; set; } = "tools_boxbuild_title";

    private readonly List<string> MissingCutoutParamKinds = new List<string>();
    private double BoxBuildTargetVolumeLiters = 40d;
    private string BoxBuildSolveFor = "none";
    private double BoxBuildTuningFrequencyHz = 30d;
    private List<string> BoxBuildDriverPortCollisions = new List<string>();
    private List<string> BoxBuildWarnings = new List<string>();
    private string BoxBuildStatus = "";

    [Parameter] public string ExportName { get; set; } = "";

    private readonly HashSet<string> _flushWithoutThickness = new HashSet<string>();

    /// <summary>
    /// Uses exact equality with no tolerance, so an offset computed as 10.000001 does not match a
    /// stored 10.
    /// </summary>
    private bool IsAtDriverOffset(double x, double y)
        => x == Geometry.DriverOffsetXCm && y == Geometry.DriverOffsetYCm;

    /// <summary>
    /// Reorders the tuple for the BaffleOpening constructor, which takes the flange before the
    /// offsets. The two items of FaceplateOf for the same kind become the last two arguments.
    /// </summary>
    private BaffleOpening OpeningOf((string Kind, double DiameterCm, double OffsetXCm, double OffsetYCm, double DepthCm, double FlangeCm) d)
        => new BaffleOpening(d.Kind, d.DiameterCm, d.FlangeCm, d.OffsetXCm, d.OffsetYCm, FaceplateOf(d.Kind).Item1, FaceplateOf(d.Kind).Item2);

    /// <summary>Top view of the cabinet: line dividers, chamber divider, rear port, driver bodies and port tube.</summary>
    private static void AppendBoxDiagramTopView(
        StringBuilder sb,
        double extWidthCm, double extDepthCm, double intWidthCm, double intDepthCm,
        double areaX, double areaY, double areaW, double areaH, double captionY, string caption,
        List<(string Kind, double DiameterCm, double OffsetXCm, double OffsetYCm, double DepthCm, double FlangeCm)> driverItems,
        List<(string Kind, bool Fits, double)> driverDepthFits,
        List<string> driverPortCollisions,
        bool hasPort, string portWall, double portDiameterCm, double portLengthCm, double portOffsetXCm, double portOffsetYCm, bool portDepthFits,
        double frontWallCm, double chamferCm, double portWallCm, double dividerCm, double frontChamberDepthCm,
        (double DiameterCm, double LengthCm, double OffsetXCm, double OffsetYCm, double WallCm, bool Fits, string Wall)? rearPort = null,
        (int Sections, IReadOnlyList<double> RunGapsCm, double DividerCm, double, TransmissionLineEndLayout EndLayout, double)? line = null)
    {
        // Side wall thickness is taken as half the width difference. For example, an external
        // width of 40 and an internal width of 36 give 2 cm per side.
        var (centerX, centerY, scale) = AppendBoxDiagramFrame(sb, extWidthCm, extDepthCm, intWidthCm, intDepthCm, areaX, areaY, areaW, areaH, (extWidthCm - intWidthCm) / 2d, frontWallCm, chamferCm, false);
        // Depth runs down the y axis, so innerTop is the inside of the front wall and innerBottom
        // is the inside of the back wall.
        double innerLeft = centerX - intWidthCm * scale / 2d;
        double innerRight = centerX + intWidthCm * scale / 2d;
        double innerTop = centerY - intDepthCm * scale / 2d;
        double innerBottom = centerY + intDepthCm * scale / 2d;

        if (line is { } tl)
        {
            // Sections runs need Sections - 1 dividers, so a single section draws none.
            for (int section = 1; section < tl.Sections; section++)
            {
                // Offset from the front is the sum of the first `section` run gaps plus the
                // dividers before this one. With gaps [10, 12, 10] and a 1.8 cm divider, the first
                // divider sits at 10 cm and the second at 10 + 12 + 1.8 = 23.8 cm.
                double dividerTop = innerTop + (tl.RunGapsCm.Take(section).Sum() + (section - 1) * tl.DividerCm) * scale;
                // Invariant formatting with "0.##" keeps a '.' decimal separator in the SVG
                // whatever the culture, with up to two decimals. The height is at least 1 px so
                // thin dividers stay visible.
                sb.Append(FormattableString.Invariant($"<rect x=\"{innerLeft:0.##}\" y=\"{dividerTop:0.##}\" width=\"{intWidthCm * scale:0.##}\" height=\"{Math.Max(tl.DividerCm * scale, 1d):0.##}\" class=\"boxdiagram-wall\" />"));
            }
            var endLayout = tl.EndLayout;
            // A panel end that is not at the bottom is shown by shading the last run gap against
            // the back wall. This indexes the last element, so RunGapsCm must not be empty here.
            if (endLayout is not null && endLayout.End == "panel" && !endLayout.AtBottom)
            {
                double lastGapCm = tl.RunGapsCm[tl.RunGapsCm.Count - 1];
                double slotTop = innerTop + (intDepthCm - lastGapCm) * scale;
                sb.Append(FormattableString.Invariant($"<rect x=\"{innerLeft:0.##}\" y=\"{slotTop:0.##}\" width=\"{intWidthCm * scale:0.##}\" height=\"{lastGapCm * scale:0.##}\" class=\"boxdiagram-slot\" />"));
            }
        }

        double frontFaceY = innerTop - frontWallCm * scale;
        double portWallPx = portWallCm * scale;
        double dividerY = innerTop + frontChamberDepthCm * scale;
        // The chamber divider sits frontChamberDepthCm behind the inner front face. It is drawn
        // only when its thickness is positive, and the driver bars below use the same test.
        if (dividerCm > 0d)
        {
            sb.Append(FormattableString.Invariant($"<rect x=\"{innerLeft:0.##}\" y=\"{dividerY:0.##}\" width=\"{intWidthCm * scale:0.##}\" height=\"{dividerCm * scale:0.##}\" class=\"boxdiagram-wall\" />"));
        }

        if (rearPort is { } rp)
        {
            double rearLengthPx = rp.LengthCm * scale;
            double rearBorePx = Math.Max(rp.DiameterCm * scale, 2d);
            string rearTubeClass = rp.Fits ? "boxdiagram-porttube" : "boxdiagram-porttube-warn";
            // Side tubes are drawn horizontally from the outer left face inward, with rp.OffsetXCm
            // setting their vertical position. "sides" adds a mirrored tube that ends at the outer
            // right face.
            if (rp.Wall is "side" or "sides")
            {
                double leftX = innerLeft - rp.WallCm * scale;
                double tubeY = centerY + rp.OffsetXCm * scale - rearBorePx / 2d;
                sb.Append(FormattableString.Invariant($"<rect x=\"{leftX:0.##}\" y=\"{tubeY:0.##}\" width=\"{rearLengthPx:0.##}\" height=\"{rearBorePx:0.##}\" class=\"{rearTubeClass}\" />"));
                if (rp.Wall == "sides")
                {
                    double rightX = innerRight + rp.WallCm * scale;
                    sb.Append(FormattableString.Invariant($"<rect x=\"{rightX - rearLengthPx:0.##}\" y=\"{tubeY:0.##}\" width=\"{rearLengthPx:0.##}\" height=\"{rearBorePx:0.##}\" class=\"{rearTubeClass}\" />"));
                }
            }
            else if (rp.Wall == "bottom")
            {
                string rearPortClass = rp.Fits ? "boxdiagram-port" : "boxdiagram-port-warn";
                sb.Append(FormattableString.Invariant($"<circle cx=\"{centerX + rp.OffsetXCm * scale:0.##}\" cy=\"{centerY + rp.OffsetYCm * scale:0.##}\" r=\"{Math.Max(rearBorePx / 2d, 1d):0.##}\" class=\"{rearPortClass}\" />"));
            }
            else
            {
                double tubeTop = innerBottom + rp.WallCm * scale - rearLengthPx;
                sb.Append(FormattableString.Invariant($"<rect x=\"{centerX + rp.OffsetXCm * scale - rearBorePx / 2d:0.##}\" y=\"{tubeTop:0.##}\" width=\"{rearBorePx:0.##}\" height=\"{rearLengthPx:0.##}\" class=\"{rearTubeClass}\" />"));
            }
        }

        foreach (var driver in driverItems)
        {
            // A driver is flagged if its depth check fails or if its kind appears in the collision
            // list.
            bool fits = LookUpDriverDepthFits(driverDepthFits, driver.Kind) && !driverPortCollisions.Contains(driver.Kind);
            // The minimum of 2 px keeps very small drivers visible at small scales.
            double barWidthPx = Math.Max(driver.DiameterCm * scale, 2d);
            double barDepthPx = driver.DepthCm * scale;
            double barX = centerX + driver.OffsetXCm * scale - barWidthPx / 2d;
            string barClass = fits ? "boxdiagram-driverbar" : "boxdiagram-driverbar-warn";
            // Only the "driver" kind starts at the chamber divider when one exists. Every other
            // kind, and the driver when there is no divider, starts at the outer front face.
            double barY = dividerCm > 0d && driver.Kind == "driver" ? dividerY : frontFaceY;
            sb.Append(FormattableString.Invariant($"<rect x=\"{barX:0.##}\" y=\"{barY:0.##}\" width=\"{barWidthPx:0.##}\" height=\"{barDepthPx:0.##}\" class=\"{barClass}\" />"));
        }

        if (hasPort)
        {
            // Any entry in the collision list flags the main port, whichever driver kind collided.
            bool portOk = portDepthFits && driverPortCollisions.Count == 0;
            string tubeClass = portOk ? "boxdiagram-porttube" : "boxdiagram-porttube-warn";
            if (portWall is "side" or "sides")
            {
                double borePx = Math.Max(portDiameterCm * scale, 2d);
                double leftX = innerLeft - portWallPx;
                double tubeY = centerY + portOffsetXCm * scale - borePx / 2d;
                sb.Append(FormattableString.Invariant($"<rect x=\"{leftX:0.##}\" y=\"{tubeY:0.##}\" width=\"{portLengthCm * scale:0.##}\" height=\"{borePx:0.##}\" class=\"{tubeClass}\" />"));
                if (portWall == "sides")
                {
                    double rightX = innerRight + portWallPx;
                    sb.Append(FormattableString.Invariant($"<rect x=\"{rightX - portLengthCm * scale:0.##}\" y=\"{tubeY:0.##}\" width=\"{portLengthCm * scale:0.##}\" height=\"{borePx:0.##}\" class=\"{tubeClass}\" />"));
                }
            }
            else if (portWall == "bottom")
            {
                double portX = centerX + portOffsetXCm * scale;
                double portY = centerY + portOffsetYCm * scale;
                double radiusPx = Math.Max(portDiameterCm / 2d * scale, 1d);
                string portClass = portOk ? "boxdiagram-port" : "boxdiagram-port-warn";
                sb.Append(FormattableString.Invariant($"<circle cx=\"{portX:0.##}\" cy=\"{portY:0.##}\" r=\"{radiusPx:0.##}\" class=\"{portClass}\" />"));
            }
            else
            {
                double borePx = Math.Max(portDiameterCm * scale, 2d);
                double lengthPx = portLengthCm * scale;
                double tubeX = centerX + portOffsetXCm * scale - borePx / 2d;
                // A "back" port is anchored at the outer back face and grows forward. Every other
                // wall in this branch, such as the front, starts at the outer front face and grows
                // backward.
                double tubeTop = portWall == "back" ? innerBottom + portWallPx - lengthPx : frontFaceY;
                sb.Append(FormattableString.Invariant($"<rect x=\"{tubeX:0.##}\" y=\"{tubeTop:0.##}\" width=\"{borePx:0.##}\" height=\"{lengthPx:0.##}\" class=\"{tubeClass}\" />"));
            }
        }

        // The caption is centred in the drawing area. It is HTML-encoded so that characters such
        // as '<' or '&' cannot break the SVG markup.
        sb.Append(FormattableString.Invariant($"<text x=\"{areaX + areaW / 2d:0.##}\" y=\"{captionY:0.##}\" class=\"boxdiagram-label\" text-anchor=\"middle\">"))
          .Append(WebUtility.HtmlEncode(caption))
          .Append("</text>");
    }

    /// <summary>
    /// Holds cabinet measurements: lengths in centimetres and volumes in litres, with the panel
    /// sizes stored as W/H pairs per opposite-panel pair. Numeric fields start at zero and the line
    /// lists start empty. LineEnd holds null until it is assigned, despite the `default!`.
    /// </summary>
    private class BoxBuildCutList
    {
        public double ExternalWidthCm;
        public double ExternalHeightCm;
        public double ExternalDepthCm;
        public double InternalWidthCm;
        public double InternalHeightCm;
        public double InternalDepthCm;
        public double InternalVolumeLiters;
        public double LeftRightWCm;
        public double LeftRightHCm;
        public double TopBottomWCm;
        public double TopBottomHCm;
        public double FrontBackWCm;
        public double FrontBackHCm;
        public double DividerCm;
        public double FrontChamberDepthCm;
        public double FrontChamberLiters;
        public double RearChamberLiters;
        public int LineSections;
        public TransmissionLineEndLayout LineEnd = default!;
        public double LineGapCm;
        public double LineDividerLengthCm;
        public IReadOnlyList<double> LineRunGapsCm = Array.Empty<double>();
        public IReadOnlyList<double> LineDividerLengthsCm = Array.Empty<double>();
    }
}
