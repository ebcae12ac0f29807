/*
 * Renders the box builder's cabinet drawing as inline SVG markup for the component.
 * BuildBoxDiagramMarkup collects port, rear port, transmission-line, chamfer and placement data
 * from component state, then writes the front, side and top views into one StringBuilder. The
 * views sit side by side, each in its own 260 by 220 area. Each view first calls
 * AppendBoxDiagramFrame, which picks a pixel-per-cm scale and returns the cavity centre; every
 * later shape is placed as a cm offset from that centre times the scale. Problems such as depth
 * misfits, collisions or overlaps are shown only by switching CSS classes to their warning
 * variants.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace SpeakerBoxDesigner.Shared;

public partial class BoxBuilderCard : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Builds the SVG with the front, side and top views of the cabinet, using the cut list's outside and
    /// inside sizes and the current port, rear port, line and placement data.
    /// </summary>
    private MarkupString BuildBoxDiagramMarkup(BoxBuildCutList bb)
    {
        // The three view writers append into this one builder in order, so the closing tag at the
        // end must come after all of them.
        var sb = new StringBuilder();
        sb.Append("<svg viewBox=\"0 0 860 300\" class=\"boxdiagram-svg\" role=\"img\">");
        // A transmission-line box never draws the reflex vent, even when a port diameter and count
        // are set. Instead the line's own end opening is drawn from the line data.
        var hasPort = Geometry.PortDiameterCm > 0 && Geometry.NumberOfPorts > 0 && !IsLineBox;
        // With no depth-fit result yet, the vent is drawn as fitting rather than in the warning
        // tone.
        var portDepthFits = BoxBuildDepthFit?.Item1 ?? true;

        (int Sections, IReadOnlyList<double> SectionLengthsCm, double PanelThicknessCm, double BackWallCm, Services.AcousticsEngine.TransmissionLineEndLayout? EndLayout, double TopBottomWallCm)? line =
            bb.LineSections <= 0
                ? null
                : (bb.LineSections,
                    bb.LineRunGapsCm.Count != bb.LineSections
                        ? (IReadOnlyList<double>)Enumerable.Repeat(bb.LineGapCm, bb.LineSections).ToList()
                        : bb.LineRunGapsCm,
                    Geometry.ThicknessCm, Geometry.BackWallCm, bb.LineEnd, Geometry.TopBottomWallCm);

        // Any wall name other than bottom or side(s), including an empty one, is treated as the
        // back wall for the rear port's wall thickness.
        var rearPortWallCm = RearPortWall switch
        {
            "bottom" => Geometry.TopBottomWallCm,
            "side" or "sides" => Geometry.SideWallCm,
            _ => Geometry.BackWallCm,
        };
        (double DiameterCm, double LengthCm, double OffsetXCm, double OffsetYCm, double WallCm, bool DepthFits, string WallAxis)? rearPort =
            HasRearPortBox && Enclosure.RearPortDiameterCm > 0 && RearPortLengthCm > 0
                ? (Enclosure.RearPortDiameterCm, RearPortLengthCm, Geometry.RearPortOffsetXCm, Geometry.RearPortOffsetYCm, rearPortWallCm, RearPortProblems.Count == 0, RearPortWall)
                : null;

        // The main vent defaults to the front wall thickness for any unrecognised wall name.
        var portWallCm = Geometry.PortWall switch
        {
            "back" => Geometry.BackWallCm,
            "bottom" => Geometry.TopBottomWallCm,
            "side" or "sides" => Geometry.SideWallCm,
            _ => Geometry.FrontWallCm,
        };

        var placement = BoxBuildPlacement ?? new List<Services.AcousticsEngine.BafflePlacementResult>();
        var driverItems = GetBoxBuildDriverItems(true);
        var driverDepthFits = BoxBuildDriverDepthFits ?? new List<(string, bool, double)>();
        // Ports on any wall other than the front are not on the baffle, so their placement entries
        // are dropped from the front view. Drivers always stay.
        var frontPlacement = Geometry.PortWall == "front" ? placement : placement.Where(p => p.Kind != "port").ToList();

        // Each view gets a 260 by 220 area; only the left edge differs, at 20, 320 and 620.
        // Captions sit at y 264, under the areas.
        AppendBoxDiagramFrontView(sb, bb.ExternalWidthCm, bb.ExternalHeightCm, bb.InternalWidthCm, bb.InternalHeightCm,
            20, 20, 260, 220, 264, T("tools_boxbuild_diagram_front"), frontPlacement);
        // The side view shows top and bottom edges, so it only gets the chamfer when those edges
        // are chamfered. The top view below uses the side-edge flag instead.
        AppendBoxDiagramSideView(sb, bb.ExternalDepthCm, bb.ExternalHeightCm, bb.InternalDepthCm, bb.InternalHeightCm,
            320, 20, 260, 220, 264, T("tools_boxbuild_diagram_side"), driverItems, driverDepthFits, BoxBuildDriverPortCollisions,
            hasPort, Geometry.PortWall, Geometry.PortDiameterCm, Geometry.PortLengthCm, Geometry.PortOffsetXCm, Geometry.PortOffsetYCm,
            portDepthFits, Geometry.FrontWallCm, HasChamfer && BaffleStep.ChamferTopBottomEdges ? BaffleStep.ChamferCm : 0,
            portWallCm, bb.DividerCm, bb.FrontChamberDepthCm, rearPort, line);
        AppendBoxDiagramTopView(sb, bb.ExternalWidthCm, bb.ExternalDepthCm, bb.InternalWidthCm, bb.InternalDepthCm,
            620, 20, 260, 220, 264, T("tools_boxbuild_diagram_top"), driverItems, driverDepthFits, BoxBuildDriverPortCollisions,
            hasPort, Geometry.PortWall, Geometry.PortDiameterCm, Geometry.PortLengthCm, Geometry.PortOffsetXCm, Geometry.PortOffsetYCm,
            portDepthFits, Geometry.FrontWallCm, HasChamfer && BaffleStep.ChamferSideEdges ? BaffleStep.ChamferCm : 0,
            portWallCm, bb.DividerCm, bb.FrontChamberDepthCm, rearPort, line);
        sb.Append("</svg>");
        return new MarkupString(sb.ToString());
    }

    /// <summary>
    /// Draws the outer wall rectangle, the inner cavity and (optionally) the chamfered edges of one view,
    /// scaled to fit the given area. Returns the cavity centre and the scale in pixels per cm.
    /// </summary>
    private static (double CentreX, double CentreY, double Scale) AppendBoxDiagramFrame(StringBuilder sb,
        double horizAxisExtCm, double vertAxisExtCm, double horizAxisIntCm, double vertAxisIntCm,
        double areaX, double areaY, double areaW, double areaH, double horizStartWallCm, double vertStartWallCm,
        double chamferCm = 0, bool frontIsLeft = false)
    {
        // Fit the larger relative dimension to the area, then use 72% of it to leave margin.
        // Example: 40 by 60 cm in 260 by 220 gives min(6.5, 3.667) × 0.72 = 2.64 px/cm. The 0.01
        // floor stops a zero size from dividing by zero.
        var scale = 0.72 * Math.Min(areaW / Math.Max(horizAxisExtCm, 0.01), areaH / Math.Max(vertAxisExtCm, 0.01));
        var outerW = horizAxisExtCm * scale;
        var outerH = vertAxisExtCm * scale;
        // Centre the outer rectangle in the area. With the example, the outer box is 105.6 by
        // 158.4 px, placed at x = 20 + (260 − 105.6) / 2 = 97.2 and y = 50.8.
        var outerX = areaX + (areaW - outerW) / 2;
        var outerY = areaY + (areaH - outerH) / 2;
        // The cavity is offset from the outer corner by the start walls, which are the wall on the
        // left and on the top of the view. So asymmetric walls, such as a thick front baffle,
        // shift the cavity off-centre.
        var wallX = horizStartWallCm * scale;
        var wallY = vertStartWallCm * scale;
        // A negative internal size, from walls thicker than the box, is clamped to an empty
        // cavity.
        var innerW = Math.Max(horizAxisIntCm * scale, 0);
        var innerH = Math.Max(vertAxisIntCm * scale, 0);
        // Invariant formatting keeps a dot as the decimal separator in SVG attributes under any UI
        // culture. "0.##" trims to two decimals.
        sb.Append(FormattableString.Invariant($"<rect x=\"{outerX:0.##}\" y=\"{outerY:0.##}\" width=\"{outerW:0.##}\" height=\"{outerH:0.##}\" class=\"boxdiagram-wall\" />"));
        sb.Append(FormattableString.Invariant($"<rect x=\"{outerX + wallX:0.##}\" y=\"{outerY + wallY:0.##}\" width=\"{innerW:0.##}\" height=\"{innerH:0.##}\" class=\"boxdiagram-cavity\" />"));
        if (chamferCm > 0)
        {
            // The chamfer triangle leg is capped at half of the shorter outer side, so two
            // triangles on one edge cannot cross.
            var chamferPx = Math.Min(chamferCm * scale, Math.Min(outerW, outerH) / 2);
            var outerRight = outerX + outerW;
            var outerBottom = outerY + outerH;
            // The warning tone is used when the chamfer is at least as large as the two start
            // walls added together.
            var chamferCls = chamferCm >= horizStartWallCm + vertStartWallCm ? "boxdiagram-chamfer boxdiagram-chamfer-warn" : "boxdiagram-chamfer";
            // Builds a right triangle with its square corner at (x, y) and legs dx and dy;
            // negative legs point left or up.
            string Triangle(double x, double y, double dx, double dy) =>
                FormattableString.Invariant($"<polygon points=\"{x:0.##},{y:0.##} {x + dx:0.##},{y:0.##} {x:0.##},{y + dy:0.##}\" class=\"{chamferCls}\" />");
            // The top-left corner is always chamfered. The second corner depends on where the
            // front is. In the side view the front is on the left, so the bottom-left corner is
            // used. Otherwise the front is the top edge, so the top-right corner is used.
            sb.Append(Triangle(outerX, outerY, chamferPx, chamferPx));
            sb.Append(frontIsLeft ? Triangle(outerX, outerBottom, chamferPx, -chamferPx) : Triangle(outerRight, outerY, -chamferPx, chamferPx));
        }
        // Returns the cavity centre, not the outer centre, because all offsets in the callers are
        // measured from the cavity centre.
        return (outerX + wallX + innerW / 2, outerY + wallY + innerH / 2, scale);
    }

    /// <summary>
    /// Draws the front baffle: each placed driver's cutout (and its flange or non-round faceplate outline)
    /// and each front port, in the warning tone when it is out of bounds or overlapping another part.
    /// </summary>
    private static void AppendBoxDiagramFrontView(StringBuilder sb,
        double extWidthCm, double extHeightCm, double intWidthCm, double intHeightCm,
        double areaX, double areaY, double areaW, double areaH, double captionY, string caption,
        List<Services.AcousticsEngine.BafflePlacementResult> placement)
    {
        // The front view assumes side walls of equal thickness and top and bottom walls of equal
        // thickness. Each start wall is half the outside-minus-inside difference.
        var (cx, cy, scale) = AppendBoxDiagramFrame(sb, extWidthCm, extHeightCm, intWidthCm, intHeightCm, areaX, areaY, areaW, areaH,
            (extWidthCm - intWidthCm) / 2, (extHeightCm - intHeightCm) / 2);
        foreach (var p in placement)
        {
            var x = cx + p.OffsetXCm * scale;
            var y = cy + p.OffsetYCm * scale;
            // Cutouts are at least 1 px in radius, so tiny or zero diameters still show up.
            var radiusPx = Math.Max(p.DiameterCm / 2 * scale, 1);
            var warn = !p.WithinBounds || p.Overlapping;
            var cutoutClass = p.Kind != "port"
                ? (warn ? "boxdiagram-cutout-warn" : "boxdiagram-cutout")
                : (warn ? "boxdiagram-port-warn" : "boxdiagram-port");
            var flangeClass = warn ? "boxdiagram-flange-warn" : "boxdiagram-flange";
            // A non-round faceplate is drawn as a 72-point outline path instead of a flange
            // circle.
            if (!Services.AcousticsEngine.FaceplateIsRound(p.Faceplate, p.FrontDiameterCm, p.FlatsCm))
            {
                var outline = Services.AcousticsEngine.FaceplateOutline(p.Faceplate, p.FrontDiameterCm, p.FlatsCm, 72);
                var path = new StringBuilder();
                for (var i = 0; i < outline.Count; i++)
                {
                    // The outline's second coordinate is subtracted, so positive values point up
                    // on screen even though SVG y grows downward.
                    path.Append(FormattableString.Invariant($"{(i == 0 ? "M" : "L")}{x + outline[i].Item1 * scale:0.##} {y - outline[i].Item2 * scale:0.##} "));
                }
                sb.Append(FormattableString.Invariant($"<path d=\"{path}Z\" class=\"{flangeClass}\" />"));
            }
            else if (p.FlangeDiameterCm > p.DiameterCm)
            {
                var flangeRadiusPx = p.FlangeDiameterCm / 2 * scale;
                sb.Append(FormattableString.Invariant($"<circle cx=\"{x:0.##}\" cy=\"{y:0.##}\" r=\"{flangeRadiusPx:0.##}\" class=\"{flangeClass}\" />"));
            }
            // The cutout is appended after its flange or faceplate, so it paints on top of it.
            sb.Append(FormattableString.Invariant($"<circle cx=\"{x:0.##}\" cy=\"{y:0.##}\" r=\"{radiusPx:0.##}\" class=\"{cutoutClass}\" />"));
        }
        // The caption is HTML-encoded because it is pasted into markup that is rendered without
        // further escaping.
        sb.Append(FormattableString.Invariant($"<text x=\"{areaX + areaW / 2:0.##}\" y=\"{captionY:0.##}\" class=\"boxdiagram-label\" text-anchor=\"middle\">")).Append(WebUtility.HtmlEncode(caption)).Append("</text>");
    }

    /// <summary>
    /// The depth-fit flag of the driver of the given kind; a kind without an entry counts as fitting.
    /// </summary>
    private static bool LookUpDriverDepthFits(List<(string Kind, bool DepthFits, double RequiredDepthCm)> driverDepthFits, string kind)
    {
        // FirstOrDefault on a value tuple yields a default tuple with a null Kind when nothing
        // matches. The Kind comparison below turns that case into "fits".
        var match = driverDepthFits.FirstOrDefault(f => f.Kind == kind);
        return match.Kind != kind || match.DepthFits;
    }

    /// <summary>
    /// Draws the side view (front wall on the left): the wall frame, the transmission-line panels and
    /// their end opening, the chamber divider, the rear reflex tube, each driver as a bar from its
    /// mounting face back to its depth, and the vent tube. A driver that doesn't fit the depth or
    /// collides with the vent, and a port with a problem, are drawn in the warning tone.
    /// </summary>
    private static void AppendBoxDiagramSideView(StringBuilder sb,
        double extDepthCm, double extHeightCm, double intDepthCm, double intHeightCm,
        double areaX, double areaY, double areaW, double areaH, double captionY, string caption,
        List<(string Kind, double OuterDiameterCm, double OffsetXCm, double OffsetYCm, double DepthCm, double FrontDiameterCm)> driverItems,
        List<(string Kind, bool DepthFits, double RequiredDepthCm)> driverDepthFits,
        List<string> driverPortCollisions,
        bool hasPort, string portWall, double portDiameterCm, double portLengthCm, double portOffsetXCm, double portOffsetYCm,
        bool portDepthFits, double frontWallCm, double chamferCm, double portWallCm, double dividerCm, double frontChamberDepthCm,
        (double DiameterCm, double LengthCm, double OffsetXCm, double OffsetYCm, double WallCm, bool DepthFits, string WallAxis)? rearPort = null,
        (int Sections, IReadOnlyList<double> SectionLengthsCm, double PanelThicknessCm, double BackWallCm, Services.AcousticsEngine.TransmissionLineEndLayout? EndLayout, double TopBottomWallCm)? line = null)
    {
        // In the side view, the horizontal axis is depth with the front wall on the left, and the
        // vertical axis is height. The chamfer triangles land on the two front corners.
        var (cx, cy, scale) = AppendBoxDiagramFrame(sb, extDepthCm, extHeightCm, intDepthCm, intHeightCm, areaX, areaY, areaW, areaH,
            horizStartWallCm: frontWallCm, vertStartWallCm: (extHeightCm - intHeightCm) / 2, chamferCm, frontIsLeft: true);
        // The line panels are laid out from the cavity's inner top-left corner. Section lengths
        // run from front to back, with one panel thickness between neighbours.
        if (line is { } line_)
        {
            var innerLeftCm = -intDepthCm / 2;
            var innerTopCm = -intHeightCm / 2;
            var panelX = cx + innerLeftCm * scale;
            var panelY = cy + innerTopCm * scale;
            // Panels are at least 1 px thick so thin boards stay visible.
            var panelThicknessPx = Math.Max(line_.PanelThicknessCm * scale, 1d);
            var panelHeightPx = intHeightCm * scale;
            var lastGapPx = line_.SectionLengthsCm[^1] * scale;
            for (var dividerIndex = 1; dividerIndex < line_.Sections; dividerIndex++)
            {
                // Divider k starts after the first k sections and k−1 panels. Example: sections
                // [10, 10, 10] cm with 1.8 cm panels put divider 1 at 10 cm and divider 2 at 21.8
                // cm from the cavity's front face.
                var dividerX = panelX + (line_.SectionLengthsCm.Take(dividerIndex).Sum() + (dividerIndex - 1) * line_.PanelThicknessCm) * scale;
                // The opening past a divider is the mean of the two sections it separates. Odd
                // dividers hang from the top with the opening at the bottom; even ones rise from
                // the bottom with the opening at the top. This alternation draws the folded path.
                var gapPx = (line_.SectionLengthsCm[dividerIndex - 1] + line_.SectionLengthsCm[dividerIndex]) / 2 * scale;
                var dividerY = dividerIndex % 2 == 1 ? panelY : panelY + gapPx;
                sb.Append(FormattableString.Invariant($"<rect x=\"{dividerX:0.##}\" y=\"{dividerY:0.##}\" width=\"{panelThicknessPx:0.##}\" height=\"{(panelHeightPx - gapPx):0.##}\" class=\"boxdiagram-wall\" />"));
            }
            // finalX is the inner face of the back wall. With an odd section count, the last run
            // ends at the bottom of the box.
            var finalX = panelX + intDepthCm * scale;
            var finalInlet = line_.Sections % 2 == 1;
            var end = line_.EndLayout;
            switch (end?.End)
            {
                case "slot":
                {
                    // The slot's vertical position is its centre offset from the back wall's
                    // middle, minus half its height, measured from the cavity centre. It is drawn
                    // through the full back-wall thickness.
                    var slotY = cy + (end!.SlotCentreFromBackMiddleCm - end.SlotHeightCm / 2) * scale;
                    sb.Append(FormattableString.Invariant($"<rect x=\"{finalX:0.##}\" y=\"{slotY:0.##}\" width=\"{line_.BackWallCm * scale:0.##}\" height=\"{end.SlotHeightCm * scale:0.##}\" class=\"boxdiagram-slot\" />"));
                    break;
                }
                case "panel":
                {
                    // A panel exit is a plate as wide as the last section, at the back end. It is
                    // drawn in the bottom wall for an odd section count and in the top wall for an
                    // even one.
                    var plateY = finalInlet
                        ? panelY + panelHeightPx
                        : panelY - line_.TopBottomWallCm * scale;
                    sb.Append(FormattableString.Invariant($"<rect x=\"{finalX - lastGapPx:0.##}\" y=\"{plateY:0.##}\" width=\"{lastGapPx:0.##}\" height=\"{line_.TopBottomWallCm * scale:0.##}\" class=\"boxdiagram-slot\" />"));
                    break;
                }
                default:
                {
                    // With no end layout or an unknown end type, the exit is an opening in the
                    // back wall as tall as the last section. It sits at the bottom for odd counts
                    // and at the top for even ones.
                    var endRunY = finalInlet
                        ? panelY + panelHeightPx - lastGapPx
                        : panelY;
                    sb.Append(FormattableString.Invariant($"<rect x=\"{finalX:0.##}\" y=\"{endRunY:0.##}\" width=\"{line_.BackWallCm * scale:0.##}\" height=\"{lastGapPx:0.##}\" class=\"boxdiagram-slot\" />"));
                    break;
                }
            }
        }
        // These hold pixel positions. backLeftCm is the x of the cavity's back inner face, despite
        // its suffix.
        var frontWallLeftPx = cx - intDepthCm * scale / 2;
        var cavityBottomPx = cy + intHeightCm * scale / 2;
        var backLeftCm = cx + intDepthCm * scale / 2;

        // The front plate's outer face is where driver bars and front vents begin.
        var frontPlateLeftPx = frontWallLeftPx - frontWallCm * scale;
        var portWallPx = portWallCm * scale;
        // The chamber divider starts frontChamberDepthCm behind the inner face of the front wall.
        var dividerRightPx = frontWallLeftPx + frontChamberDepthCm * scale;

        if (dividerCm > 0)
        {
            sb.Append(FormattableString.Invariant($"<rect x=\"{dividerRightPx:0.##}\" y=\"{cy - intHeightCm * scale / 2:0.##}\" width=\"{dividerCm * scale:0.##}\" height=\"{intHeightCm * scale:0.##}\" class=\"boxdiagram-wall\" />"));
        }

        if (rearPort is { } rearPort_)
        {
            var tubeLengthPx = rearPort_.LengthCm * scale;
            var tubeDiameterPx = Math.Max(rearPort_.DiameterCm * scale, 2d);
            var rearTubeClass = rearPort_.DepthFits ? "boxdiagram-porttube" : "boxdiagram-porttube-warn";
            // A side-wall tube points across this view, so it is seen end-on as a circle at its X
            // and Y offsets.
            if (rearPort_.WallAxis is "side" or "sides")
            {
                sb.Append(FormattableString.Invariant($"<circle cx=\"{cx + rearPort_.OffsetXCm * scale:0.##}\" cy=\"{cy + rearPort_.OffsetYCm * scale:0.##}\" r=\"{Math.Max(tubeDiameterPx / 2, 1):0.##}\" class=\"{(rearPort_.DepthFits ? "boxdiagram-port" : "boxdiagram-port-warn")}\" />"));
            }
            else if (rearPort_.WallAxis == "bottom")
            {
                // A bottom tube rises from the outer bottom face by its length. Its horizontal
                // position comes from OffsetYCm, which is the depth-wise offset in this view.
                var tubeRefYPx = cavityBottomPx + rearPort_.WallCm * scale;
                var tubeTopPx = tubeRefYPx - tubeLengthPx;
                sb.Append(FormattableString.Invariant($"<rect x=\"{(cx + rearPort_.OffsetYCm * scale) - tubeDiameterPx / 2:0.##}\" y=\"{tubeTopPx:0.##}\" width=\"{tubeDiameterPx:0.##}\" height=\"{tubeLengthPx:0.##}\" class=\"{rearTubeClass}\" />"));
            }
            else
            {
                // A back tube runs forward from the outer back face, so its left edge is that face
                // minus the tube length.
                var tubeLeftPx = backLeftCm + rearPort_.WallCm * scale - tubeLengthPx;
                var tubeY = cy + rearPort_.OffsetYCm * scale;
                sb.Append(FormattableString.Invariant($"<rect x=\"{tubeLeftPx:0.##}\" y=\"{tubeY - tubeDiameterPx / 2:0.##}\" width=\"{tubeLengthPx:0.##}\" height=\"{tubeDiameterPx:0.##}\" class=\"{rearTubeClass}\" />"));
            }
        }

        var inFrontOfDivider = dividerCm > 0;
        foreach (var item in driverItems)
        {
            // A driver is drawn in the warning tone when it lacks depth or when its kind is listed
            // as colliding with the vent.
            var depthFits = LookUpDriverDepthFits(driverDepthFits, item.Kind) && !driverPortCollisions.Contains(item.Kind);
            var outerDiameterPx = Math.Max(item.OuterDiameterCm * scale, 2);
            var rightPx = item.DepthCm * scale;
            var topPx = cy + item.OffsetYCm * scale - outerDiameterPx / 2;
            var cssClass = depthFits ? "boxdiagram-driverbar" : "boxdiagram-driverbar-warn";
            // When there is a chamber divider, items of kind "driver" are drawn starting at the
            // divider. Every other kind starts at the front plate's outer face.
            var leftPlatePx = inFrontOfDivider && item.Kind == "driver" ? dividerRightPx : frontPlateLeftPx;
            sb.Append(FormattableString.Invariant($"<rect x=\"{leftPlatePx:0.##}\" y=\"{topPx:0.##}\" width=\"{rightPx:0.##}\" height=\"{outerDiameterPx:0.##}\" class=\"{cssClass}\" />"));
        }

        if (hasPort)
        {
            var tubeDiameterPx = Math.Max(portDiameterCm * scale, 2);
            var tubeLengthPx = portLengthCm * scale;
            // Any driver collision marks the vent as well as the driver, even if the vent's own
            // depth fits.
            var tubeClass = portDepthFits && driverPortCollisions.Count == 0 ? "boxdiagram-porttube" : "boxdiagram-porttube-warn";
            if (portWall is "side" or "sides")
            {
                var smallCirclePortClass = portDepthFits && driverPortCollisions.Count == 0 ? "boxdiagram-port" : "boxdiagram-port-warn";
                sb.Append(FormattableString.Invariant($"<circle cx=\"{cx + portOffsetXCm * scale:0.##}\" cy=\"{cy + portOffsetYCm * scale:0.##}\" r=\"{Math.Max(tubeDiameterPx / 2, 1):0.##}\" class=\"{smallCirclePortClass}\" />"));
            }
            else if (portWall == "bottom")
            {
                // A bottom vent is drawn the same way as the bottom rear tube: upward from the
                // outer bottom face, placed horizontally by the Y offset.
                var tubeLeftPx = cx + portOffsetYCm * scale - tubeDiameterPx / 2;
                var tubeRectTopPx = cavityBottomPx + portWallPx - tubeLengthPx;
                sb.Append(FormattableString.Invariant($"<rect x=\"{tubeLeftPx:0.##}\" y=\"{tubeRectTopPx:0.##}\" width=\"{tubeDiameterPx:0.##}\" height=\"{tubeLengthPx:0.##}\" class=\"{tubeClass}\" />"));
            }
            else
            {
                var tubeCentreYPx = cy + portOffsetYCm * scale;
                // A back vent runs forward from the outer back face. A front vent, the default for
                // any other wall name, runs back from the front plate's outer face.
                var tubeLeftPx = portWall == "back"
                    ? backLeftCm + portWallCm * scale - tubeLengthPx
                    : frontPlateLeftPx;
                sb.Append(FormattableString.Invariant($"<rect x=\"{tubeLeftPx:0.##}\" y=\"{tubeCentreYPx - tubeDiameterPx / 2:0.##}\" width=\"{tubeLengthPx:0.##}\" height=\"{tubeDiameterPx:0.##}\" class=\"{tubeClass}\" />"));
            }
        }
        sb.Append(FormattableString.Invariant($"<text x=\"{areaX + areaW / 2:0.##}\" y=\"{captionY:0.##}\" class=\"boxdiagram-label\" text-anchor=\"middle\">")).Append(WebUtility.HtmlEncode(caption)).Append("</text>");
    }
}
