namespace SpeakerBoxDesigner.Services;

public static class CabinetScene
{
    public sealed record Input(
        double ExternalWidthCm, double ExternalHeightCm, double ExternalDepthCm,
        double SideWallCm, double TopBottomWallCm, double FrontWallCm, double BackWallCm,
        IReadOnlyList<string> PanelLabels,
        IReadOnlyList<Opening> Openings,
        IReadOnlyList<Chamber> Chambers,
        double DividerCm = 0, double FrontChamberDepthCm = 0, string DividerLabel = "",
        int LineSections = 0, double LineGapCm = 0, double LineDividerCm = 0, string LineDividerLabel = "",
        double ChamferCm = 0, bool ChamferSideEdges = false, bool ChamferTopBottomEdges = false,
        IReadOnlyList<string>? DimensionLabels = null,
        AcousticsEngine.TransmissionLineEndLayout? LineEnd = null,
        IReadOnlyList<double>? LineRunGapsCm = null);

    public sealed record Opening(string Kind, string Label, string Wall,
        double DiameterCm, double FlangeDiameterCm, double OffsetXCm, double OffsetYCm, double LengthCm, bool Warn,
        string Faceplate = "round", double FlatsCm = 0, double RebateCm = 0);
    public sealed record Chamber(string Text, string Where);

    // A cut in a panel: a round bore, or a rectangular slot when the half sizes are set. A non-zero
    // depth makes it a blind pocket cut from the side FromPlus names; an outline replaces the disc.
    public sealed record Hole(double U, double V, double Radius, double HalfWidth = 0, double HalfHeight = 0,
        double Depth = 0, bool FromPlus = true, IReadOnlyList<double[]>? Outline = null);
    public sealed record Panel(string Label, double[] Center, double[] Size,
        double[] Explode, int Axis, IReadOnlyList<Hole> Holes);
    public sealed record Part(string Kind, string Label, double[] Front, double[] Axis,
        double FrontRadius, double BackRadius, double Length, double FlangeRadius, bool Warn, double[] Explode,
        IReadOnlyList<double[]>? FlangeOutline = null, double Recess = 0);
    public sealed record Label(string Text, double[] At);
    // LinePath holds the line's centre points in cm, or is null when there is no line; Dimensions are
    // passed through as given.
    public sealed record Scene(IReadOnlyList<Panel> Panels, IReadOnlyList<Part> Parts,
        IReadOnlyList<Label> Chambers, IReadOnlyList<double[]>? LinePath, double[] Size,
        IReadOnlyList<double[]> ClipPlanes, IReadOnlyList<string> Dimensions);

    // Margin kept between a hole and the panel's edges or the holes already cut.
    public const double HoleClearanceCm = 0.1;
    // Share of a cone driver's front radius that its back end keeps.
    private const double ConeBackShare = 0.45;
    // Share of a tweeter's front radius that its back end keeps.
    private const double TweeterBackShare = 0.8;

    public static Scene Build(Input input)
    {
        var innerWidth = input.ExternalWidthCm - 2 * input.SideWallCm;
        var innerHeight = input.ExternalHeightCm - 2 * input.TopBottomWallCm;
        var innerDepth = input.ExternalDepthCm - input.FrontWallCm - input.BackWallCm;
        var mainFront = innerDepth / 2;
        var mainBack = -innerDepth / 2;
        // The outside box is off centre from the inside when front and back walls differ: front 2
        // and back 1.8 cm shift the side boards forward by 0.1 cm.
        var depthOffset = (input.FrontWallCm - input.BackWallCm) / 2;

        // A line needs both sections and a gap; without them any line-end layout is ignored.
        var lined = input.LineSections > 0 && input.LineGapCm > 0;

        // With a line the back board leaves the last gap open; a chosen line-end layout sets the
        // back board's height and position instead.
        var lastRunGap = lined && input.LineRunGapsCm is { Count: var runCount } && runCount == input.LineSections
            ? input.LineRunGapsCm[^1]
            : input.LineGapCm;
        var backPanelHeight = lined ? Math.Max(innerHeight - lastRunGap, 0) : innerHeight;
        // The open gap is at the bottom after an odd number of runs and at the top after an even
        // number, matching where the line path ends. Shifting by half the gap keeps the board
        // against the opposite wall.
        var backPanelShift = lined ? (input.LineSections % 2 == 1 ? lastRunGap / 2 : -lastRunGap / 2) : 0;
        var layoutEnd = lined ? input.LineEnd : null;
        if (layoutEnd != null)
        {
            backPanelHeight = layoutEnd.BackPanelHeightCm;
            // The layout's shift is negated to match this scene's Y.
            backPanelShift = -layoutEnd.BackPanelShiftCm;
        }

        // External front face.
        var outsideFront = mainFront + input.FrontWallCm;

        // With a panel end, the top or bottom board on that side takes the end panel's depth,
        // measured back from the front face.
        var panelAtBottom = layoutEnd != null && layoutEnd.End == "panel" && layoutEnd.AtBottom;
        var panelAtTop = layoutEnd != null && layoutEnd.End == "panel" && !layoutEnd.AtBottom;
        // Used only where a top or bottom board is shortened.
        var endDepth = layoutEnd?.EndPanelDepthCm ?? input.ExternalDepthCm;

        // Labels missing from the list become empty strings.
        string L(int index) => index < input.PanelLabels.Count ? input.PanelLabels[index] : "";

        // Side boards take the full outside height and depth. Top and bottom fit between them, and
        // front and back fit inside all four.
        var panels = new List<Panel>
        {
            new(L(0),
                V(0, 0, mainFront + input.FrontWallCm / 2),     // front plate
                V(innerWidth, innerHeight, input.FrontWallCm), V(0, 0, 1), 2, new List<Hole>()),
            new(L(1),
                V(0, backPanelShift, mainBack - input.BackWallCm / 2),
                V(innerWidth, backPanelHeight, input.BackWallCm), V(0, 0, -1), 2, new List<Hole>()),
            new(L(2),
                V(-innerWidth / 2 - input.SideWallCm / 2, 0, depthOffset),
                V(input.SideWallCm, input.ExternalHeightCm, input.ExternalDepthCm), V(-1, 0, 0), 0, new List<Hole>()),
            new(L(3),
                V(innerWidth / 2 + input.SideWallCm / 2, 0, depthOffset),
                V(input.SideWallCm, input.ExternalHeightCm, input.ExternalDepthCm), V(1, 0, 0), 0, new List<Hole>()),
            new(L(4),
                V(0, innerHeight / 2 + input.TopBottomWallCm / 2, panelAtTop ? outsideFront - endDepth / 2 : depthOffset),
                TopBottomSize(panelAtTop), V(0, 1, 0), 1, new List<Hole>()),
            new(L(5),
                V(0, -innerHeight / 2 - input.TopBottomWallCm / 2, panelAtBottom ? outsideFront - endDepth / 2 : depthOffset),
                TopBottomSize(panelAtBottom), V(0, -1, 0), 1, new List<Hole>()),
        };

        double[] TopBottomSize(bool shortOne) =>
            V(innerWidth, input.TopBottomWallCm, shortOne ? endDepth : input.ExternalDepthCm);

        if (layoutEnd != null && layoutEnd.End == "slot")
        {
            // The slot is stored in the back board's own coordinates: subtracting the board's
            // shift turns the slot centre's scene Y into a panel offset. A zero radius with half
            // sizes set makes it rectangular.
            var layout = layoutEnd;
            ((List<Hole>)panels[1].Holes).Add(new Hole(
                0, Math.Round(-layout.SlotCentreFromBackMiddleCm - backPanelShift, 3),
                0, Math.Round(layout.SlotWidthCm / 2, 3), Math.Round(layout.SlotHeightCm / 2, 3), 0, true));
        }

        // Front face of the main divider, behind the front chamber; divider parts start here.
        var frontChamberBack = mainFront - input.FrontChamberDepthCm;
        if (input.DividerCm > 0)
            panels.Add(new Panel(input.DividerLabel,
                V(0, 0, frontChamberBack - input.DividerCm / 2),
                V(innerWidth, innerHeight, input.DividerCm), V(0, 0, 0), 2, new List<Hole>()));

        // Line dividers stop short of the wall on alternating sides, leaving the gap the line turns
        // through. Per-run gaps are used when one is given for every section.
        List<double[]>? linePath = null;
        if (lined)
        {
            var divider = input.LineDividerCm;
            // Per-run gaps are used only when their count matches the section count; otherwise
            // every run takes LineGapCm.
            var runGaps = input.LineRunGapsCm is { Count: var g } && g == input.LineSections
                ? input.LineRunGapsCm
                : Enumerable.Repeat(input.LineGapCm, input.LineSections).ToList();

            // Each earlier run takes its gap plus one divider. Example: gaps 10 and 8 with 1.5 cm
            // dividers put run 2's front at mainFront − 19.5.
            double RunFront(int index) =>
                mainFront - (runGaps.Take(index).Sum() + index * divider);

            for (var i = 1; i < input.LineSections; i++)
            {
                // Divider i separates runs i − 1 and i, so its turn opening is the mean of their
                // two gaps. Odd dividers shift up and open at the bottom, even ones open at the
                // top, so the fold alternates.
                var y = (runGaps[i - 1] + runGaps[i]) / 2;
                // The divider sits directly in front of run i, against the back of run i − 1.
                var dividerFront = RunFront(i) + divider;
                var height = Math.Max(innerHeight - y, 0);
                var shift = i % 2 == 1 ? y / 2 : -y / 2;
                panels.Add(new Panel(input.LineDividerLabel,
                    V(0, shift, dividerFront - divider / 2),
                    V(innerWidth, height, divider), V(0, 0, 0), 2, new List<Hole>()));
            }

            // Centre line through every run, ending at the end panel or through the back board
            // (at the slot when there is one).
            linePath = [];
            for (var i = 0; i < input.LineSections; i++)
            {
                var runFront = RunFront(i);
                var gapHalf = runGaps[i] / 2;
                // Turning points sit half a gap in from the top and bottom walls, so each bend is
                // centred in its opening. Even runs go top to bottom, odd runs bottom to top.
                var topMargin = innerHeight / 2 - gapHalf;
                var bottomMargin = -innerHeight / 2 + gapHalf;
                var atTop = i % 2 == 0;
                var z = runFront - gapHalf;      // centred in the run's depth
                linePath.Add(V(0, atTop ? topMargin : bottomMargin, z));
                linePath.Add(V(0, atTop ? bottomMargin : topMargin, z));
            }
            var lineEndY = linePath[^1][1];
            if (layoutEnd != null && layoutEnd.End == "panel")
            {
                var layout = layoutEnd;
                // The line leaves through the shortened board and stops at its outside face, at
                // the last run's depth.
                linePath.Add(V(0, layout.AtBottom ? -innerHeight / 2 - input.TopBottomWallCm
                                                 : innerHeight / 2 + input.TopBottomWallCm, linePath[^1][2]));
            }
            else
            {
                if (layoutEnd != null && layoutEnd.End == "slot")
                {
                    var layout = layoutEnd;
                    // Negated into scene Y the same way as the slot cut into the back board.
                    lineEndY = -layout.SlotCentreFromBackMiddleCm;
                }
                // Without a slot the line leaves at the height where its last run ended.
                linePath.Add(V(0, lineEndY, mainBack - input.BackWallCm));
            }
        }

        // Every opening becomes a part; its bore is cut into the panel it sits on (the front plate
        // unless another wall is named), and a rebated part also gets its flange pocket.
        var orderedParts = new List<Part>();
        foreach (var opening in input.Openings)
        {
            // The part is kept even when its bore cannot be cut.
            var part = PartFor(opening, innerWidth, innerHeight, mainFront, mainBack, frontChamberBack, input);
            orderedParts.Add(part);

            // Indexes follow the order the panels are built in. 0 to 5 are the six walls, and 6 is
            // the main divider only when one was added, because line dividers are appended after
            // it. Without a divider, a divider opening keeps its part but cuts nothing.
            var holePanel = opening.Wall switch
            {
                "back" => 1,
                "left" => 2,
                "right" => 3,
                "bottom" => 5,
                "divider" when input.DividerCm > 0 => 6,
                "divider" => -1,
                _ => 0,
            };
            if (holePanel < 0 || !CutHole(panels[holePanel], part.Front, part.FrontRadius))
                continue;

            // AddPocket takes the last hole on the panel, so it must run right after a successful
            // CutHole. A rejected bore gets no pocket.
            if (part.Recess > 0)
                AddPocket(panels[holePanel], part);
        }

        var chambers = new List<Label>();
        var rearChamberDepth = innerDepth - input.FrontChamberDepthCm - input.DividerCm;
        foreach (var chamber in input.Chambers)
        {
            var at = chamber.Where switch
            {
                "front" => mainFront - input.FrontChamberDepthCm / 2,
                "rear" => mainBack + rearChamberDepth / 2,
                _ => 0.0,
            };
            // Rear labels sit 30% of the inside height below centre and the rest above. An unknown
            // Where puts the label at z 0.
            chambers.Add(new Label(chamber.Text, V(0, (chamber.Where == "rear" ? -1 : 1) * innerHeight * 0.3, at)));
        }

        return new Scene(panels, orderedParts, chambers, linePath, V(input.ExternalWidthCm, input.ExternalHeightCm, input.ExternalDepthCm),
            ChamferPlanes(input, outsideFront), input.DimensionLabels ?? []);
    }

    // Adds a through bore to the panel unless it would reach past the panel's edges or into a hole
    // already cut there.
    private static bool CutHole(Panel panel, double[] at, double radius)
    {
        if (radius <= 0 || panel.Holes is not List<Hole> holes)
            return false;

        var offset = new[] { at[0] - panel.Center[0], at[1] - panel.Center[1], at[2] - panel.Center[2] };
        // This maps the point into the panel's face coordinates and drops the offset through its
        // thickness. Side boards use −z for u, and top and bottom boards use −z for v.
        var (u, v, halfU, halfV) = panel.Axis switch
        {
            0 => (-offset[2], offset[1], panel.Size[2] / 2, panel.Size[1] / 2),
            1 => (offset[0], -offset[2], panel.Size[0] / 2, panel.Size[2] / 2),
            _ => (offset[0], offset[1], panel.Size[0] / 2, panel.Size[1] / 2),
        };
        var reach = radius + HoleClearanceCm;
        // Example: a 5 cm radius at u = 14.95 on a 20 cm half width needs 14.95 + 5.1 = 20.05, so
        // it is refused.
        if (Math.Abs(u) + reach > halfU || Math.Abs(v) + reach > halfV)
            return false;
        // Holes are compared by centre distance against their stored radius plus this bore's
        // reach, so a pocket's flange radius also keeps later bores away.
        if (holes.Any(h => Math.Sqrt((h.U - u) * (h.U - u) + (h.V - v) * (h.V - v)) < h.Radius + reach))
            return false;

        holes.Add(new Hole(Math.Round(u, 3), Math.Round(v, 3), Math.Round(radius, 3)));
        return true;
    }

    // Adds a blind pocket for the part's flange at the last bore of a front-facing panel, as deep as
    // the part's recess but never deeper than the panel.
    private static void AddPocket(Panel panel, Part part)
    {
        if (panel.Axis != 2 || panel.Holes is not List<Hole> holes || holes.Count == 0)
            return;

        var hole = holes[^1];
        // The pocket is never narrower than the bore.
        var radius = Math.Max(part.FlangeRadius, part.FrontRadius);
        // Depth is clipped to the board's thickness. Parts pointing −Z get their pocket from the
        // +Z side, and parts pointing +Z get it from the −Z side.
        var depth = Math.Min(part.Recess, panel.Size[2]);
        holes.Add(new Hole(hole.U, hole.V, Math.Round(radius, 3), 0, 0, Math.Round(depth, 3),
            part.Axis[2] < 0, part.FlangeOutline));
    }

    // Clip planes for the chamfered front edges: normal, constant, and whether the chamfer cuts
    // through the walls into the inside.
    private static List<double[]> ChamferPlanes(Input input, double frontFaceZ)
    {
        var planes = new List<double[]>();
        var c = input.ChamferCm;
        if (c <= 0)
            return planes;

        var cos = 1 / Math.Sqrt(2);
        var halfWidth = input.ExternalWidthCm / 2;
        var halfHeight = input.ExternalHeightCm / 2;

        if (input.ChamferSideEdges)
        {
            // The chamfer reaches the inside once it is at least as deep as the two walls it
            // crosses, e.g. 1.8 + 1.8 = 3.6 cm.
            var opens = c >= input.SideWallCm + input.FrontWallCm;
            // On each plane n·p + constant = 0, which puts the 45° cut c back from both faces that
            // meet at the edge. Example: half width 15, front face at 12 and c 2 give x + z = 25,
            // through (13, 12) and (15, 10).
            planes.Add(Plane(-cos, 0, -cos, (halfWidth + frontFaceZ - c) * cos, opens));
            planes.Add(Plane(cos, 0, -cos, (halfWidth + frontFaceZ - c) * cos, opens));
        }
        if (input.ChamferTopBottomEdges)
        {
            var opens = c >= input.TopBottomWallCm + input.FrontWallCm;
            planes.Add(Plane(0, -cos, -cos, (halfHeight + frontFaceZ - c) * cos, opens));
            planes.Add(Plane(0, cos, -cos, (halfHeight + frontFaceZ - c) * cos, opens));
        }

        return planes;
    }

    /// <summary>
    /// Normals are rounded to 6 places and the constant to 4. The last value is 1 when the chamfer
    /// opens into the inside, else 0.
    /// </summary>
    private static double[] Plane(double nx, double ny, double nz, double constant, bool opens) =>
        [Math.Round(nx, 6), Math.Round(ny, 6), Math.Round(nz, 6), Math.Round(constant, 4), opens ? 1 : 0];

    /// <summary>
    /// Positive OffsetY moves the point down, and on side walls positive OffsetX moves it toward
    /// the back. Each point lies on the outside face of its wall, or on the divider's front face.
    /// </summary>
    private static Part PartFor(Opening o, double wInt, double hInt,
        double front, double back, double dividerFront, Input input)
    {
        //   back:   bore starts on the outside back face and points +Z
        //   bottom: bore starts on the outside bottom face and points +Y
        var (at, axis) = o.Wall switch
        {
            "back" => (V(o.OffsetXCm, -o.OffsetYCm, back - input.BackWallCm), V(0, 0, 1)),
            "bottom" => (V(o.OffsetXCm, -hInt / 2 - input.TopBottomWallCm, -o.OffsetYCm), V(0, 1, 0)),
            "left" => (V(-wInt / 2 - input.SideWallCm, -o.OffsetYCm, -o.OffsetXCm), V(1, 0, 0)),
            "right" => (V(wInt / 2 + input.SideWallCm, -o.OffsetYCm, -o.OffsetXCm), V(-1, 0, 0)),
            "divider" => (V(o.OffsetXCm, -o.OffsetYCm, dividerFront), V(0, 0, -1)),
            _ => (V(o.OffsetXCm, -o.OffsetYCm, front + input.FrontWallCm), V(0, 0, -1)),
        };
        // Back end radius by kind of part.
        var halfDiameter = Math.Max(o.DiameterCm, 0) / 2;
        var backRadius = o.Kind switch
        {
            "driver" or "midrange" => halfDiameter * ConeBackShare,
            "tweeter" => halfDiameter * TweeterBackShare,
            _ => halfDiameter,
        };
        // Explode direction = away from the cabinet along the bore; a divider part stays in place.
        var explode = o.Wall == "divider" ? V(0, 0, 0) : V(-axis[0], -axis[1], -axis[2]);

        // A faceplate that is not round carries its outline; a round one is drawn as a disc.
        var flangeSpan = Math.Max(Math.Max(o.FlangeDiameterCm, 0), Math.Max(o.DiameterCm, 0));
        // Negative sizes count as zero, and the outline spans the larger of flange and bore in 48
        // points.
        IReadOnlyList<double[]>? outline = AcousticsEngine.FaceplateIsRound(o.Faceplate, flangeSpan, o.FlatsCm)
            ? null
            : AcousticsEngine.FaceplateOutline(o.Faceplate, flangeSpan, o.FlatsCm, 48)
                .Select(p => new[] { Math.Round(p.Item1, 3), Math.Round(p.Item2, 3) }).ToList();

        return new Part(o.Kind, o.Label, at, axis,
            Math.Max(o.DiameterCm, 0) / 2, backRadius, Math.Max(o.LengthCm, 0),
            Math.Max(o.FlangeDiameterCm, 0) / 2, o.Warn, explode, outline, Math.Max(o.RebateCm, 0));
    }

    /// <summary>
    /// Coordinates are rounded to 0.001 cm.
    /// </summary>
    private static double[] V(double x, double y, double z) =>
        [Math.Round(x, 3), Math.Round(y, 3), Math.Round(z, 3)];
}
