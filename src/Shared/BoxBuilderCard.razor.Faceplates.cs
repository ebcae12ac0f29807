using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

public partial class BoxBuilderCard : ComponentBase, IAsyncDisposable
{
    /// <summary>The six panels to buy and cut — wall sets left/right, top/bottom, front/back —
    /// under the name the person would look for: label, finished width and height, the wall that fits
    /// it, how many. The transmission line's dividing wall counts among them, and when the line's end
    /// is closed with its own panel that panel joins the list too.</summary>
    private List<(string Label, double WidthCm, double HeightCm, double ThicknessCm, int Quantity)> CutListPanels(BoxBuildCutList bb)
    {
        // "X (× 2)" to "X", the count riding in the quantity column.
        string Pair(string key) => T(key).Replace("(× 2)", "").Trim();

        // Left and right are always a pair of identical panels.
        var panels = new List<(string, double, double, double, int)>
        {
            (Pair("tools_boxbuild_panel_leftright"), bb.LeftRightWCm, bb.LeftRightHCm, Geometry.SideWallCm, 2)
        };
        var lineEnd = bb.LineEnd;
        // When the line is closed by its own panel, top and bottom differ. The wall carrying the
        // end is cut to EndPanelDepthCm and the other to the full TopBottomHCm, so each is listed
        // once under its own label.
        if (lineEnd?.End == "panel")
        {
            // Two top/bottom wall widths, the one the end fits told from the one it leaves bare.
            panels.Add((T(lineEnd.AtBottom ? "tools_boxbuild_panel_top" : "tools_boxbuild_panel_top_line"),
                        bb.TopBottomWCm, lineEnd.AtBottom ? bb.TopBottomHCm : lineEnd.EndPanelDepthCm,
                        Geometry.TopBottomWallCm, 1));
            panels.Add((T(lineEnd.AtBottom ? "tools_boxbuild_panel_bottom_line" : "tools_boxbuild_panel_bottom"),
                        bb.TopBottomWCm, lineEnd.AtBottom ? lineEnd.EndPanelDepthCm : bb.TopBottomHCm,
                        Geometry.TopBottomWallCm, 1));
        }
        else
        {
            panels.Add((Pair("tools_boxbuild_panel_topbottom"), bb.TopBottomWCm, bb.TopBottomHCm, Geometry.TopBottomWallCm, 2));
        }
        // A transmission line always lists front and back apart, because the back is shorter. Its
        // height comes from the line end, or from the front height minus LineGapCm when there is
        // none. Dividers appear only with two or more sections.
        if (bb.LineSections > 0)
        {
            panels.Add((T("tools_boxbuild_panel_front"), bb.FrontBackWCm, bb.FrontBackHCm, Geometry.FrontWallCm, 1));
            panels.Add((T(LineBackPanelKey(bb.LineEnd)), bb.FrontBackWCm,
                        bb.LineEnd?.BackPanelHeightCm ?? bb.FrontBackHCm - bb.LineGapCm, Geometry.BackWallCm, 1));
            if (bb.LineSections > 1)
                foreach (var (height, quantity) in LineDividerRows(bb))
                    panels.Add((T("tools_boxbuild_panel_line_divider"), bb.FrontBackWCm, height,
                                Geometry.ThicknessCm, quantity));
        }
        else if (Geometry.FrontWallCm == Geometry.BackWallCm)
        {
            // Front and back share one row with quantity 2 only when both walls have the same
            // thickness.
            panels.Add((Pair("tools_boxbuild_panel_frontback"), bb.FrontBackWCm, bb.FrontBackHCm, Geometry.FrontWallCm, 2));
        }
        else
        {
            panels.Add((T("tools_boxbuild_panel_front"), bb.FrontBackWCm, bb.FrontBackHCm, Geometry.FrontWallCm, 1));
            panels.Add((T("tools_boxbuild_panel_back"), bb.FrontBackWCm, bb.FrontBackHCm, Geometry.BackWallCm, 1));
        }
        // The divider is cut to DividerCm itself, not to a wall thickness; at 0 none is listed.
        if (bb.DividerCm > 0)
            panels.Add((T("tools_boxbuild_panel_divider"), bb.FrontBackWCm, bb.FrontBackHCm, bb.DividerCm, 1));
        return panels;
    }

    /// <summary>
    /// The drivers drawn into the front cut layout and the exports: kind, cutout diameter,
    /// offsets, depth and flange diameter.
    /// Passed <c>reachFromFace = true</c>, each depth also includes the rebate the driver is sunk by.</summary>
    private List<(string Kind, double CutoutDiameterCm, double OffsetXCm, double OffsetYCm, double DepthCm,
        double FlangeDiameterCm)> GetBoxBuildDriverItems(bool reachFromFace = false)
    {
        if (reachFromFace)
        {
            // Recurses with the default false, so the rebate is added exactly once on top of the
            // plain mounting depth.
            return GetBoxBuildDriverItems().Select(d => (d.Kind, d.CutoutDiameterCm, d.OffsetXCm, d.OffsetYCm,
                d.DepthCm + RebateOf(d.Kind), d.FlangeDiameterCm)).ToList();
        }

        var items = new List<(string, double, double, double, double, double)>();
        // Tweeter and midrange are drawn only when present and given a positive cutout.
        if (HasTweeter && Geometry.TweeterCutoutDiameterCm > 0)
            items.Add(("tweeter", Geometry.TweeterCutoutDiameterCm, Geometry.TweeterOffsetXCm,
                Geometry.TweeterOffsetYCm, Geometry.TweeterDepthCm, Geometry.TweeterFlangeDiameterCm));
        if (HasMidrange && Geometry.MidrangeCutoutDiameterCm > 0)
            items.Add(("midrange", Geometry.MidrangeCutoutDiameterCm, Geometry.MidrangeOffsetXCm,
                Geometry.MidrangeOffsetYCm, Geometry.MidrangeDepthCm, Geometry.MidrangeFlangeDiameterCm));
        // The main driver — one cutout, or a row of them when the box holds several,
        // spaced by the faceplate's size along the row.
        var frontFaceplate = FrontSizeOf("driver", Geometry.CutoutDiameterCm, Geometry.DriverFlangeDiameterCm);
        // At least one main driver is laid out even when DriversPerBox is 0 or negative. The pitch
        // along the row is the faceplate's width for a horizontal row and its height for a
        // vertical one.
        foreach (var pos in AcousticsEngine.LayoutPortGroup(
            Math.Max(DriversPerBox, 1), Geometry.DriversHorizontal ? frontFaceplate.Width : frontFaceplate.Height,
            Geometry.DriverOffsetXCm, Geometry.DriverOffsetYCm, Geometry.DriversHorizontal))
            items.Add(("driver", Geometry.CutoutDiameterCm, pos.Item1, pos.Item2, Geometry.DriverDepthCm, Geometry.DriverFlangeDiameterCm));
        return items;
    }

    /// <summary>A cutout's faceplate: its shape and flats width. Ports have one only in radiator
    /// mode; everything else is round.</summary>
    private (string Shape, double FlatsCm) FaceplateOf(string kind) => kind switch
    {
        "tweeter" => (Geometry.TweeterFaceplate, Geometry.TweeterFlatsCm),
        "midrange" => (Geometry.MidrangeFaceplate, Geometry.MidrangeFlatsCm),
        "driver" => (Geometry.DriverFaceplate, Geometry.DriverFlatsCm),
        "port" or "radiator" when IsRadiator => (Geometry.PortFaceplate, Geometry.PortFlatsCm),
        _ => ("round", 0)
    };

    /// <summary>Along-x size a port's round front face needs: the tube cut, or its flange if bigger.</summary>
    private double PortAlongCm(bool horizontal)
    {
        var faceplate = FrontSizeOf("port", Geometry.PortDiameterCm, Geometry.PortFlangeDiameterCm);
        return horizontal ? faceplate.Width : faceplate.Height;
    }

    /// <summary>The full width and height a faceplate takes on the panel — sized from its flange,
    /// or from the cut when that is bigger.</summary>
    private (double Width, double Height) FrontSizeOf(string kind, double cutoutCm, double flangeCm)
    {
        var (shape, flats) = FaceplateOf(kind);
        // The larger of flange and cutout sizes the plate, so a flange of 0 or one smaller than
        // the cut still covers the hole.
        var half = AcousticsEngine.FaceplateHalfExtents(shape, Math.Max(flangeCm, cutoutCm), flats);
        return (2 * half.Item1, 2 * half.Item2);
    }

    /// <summary>Preview-only cutout shape for a rebate — the rebate's opening around its cut, same
    /// shape, so the ring between is exact. Null when it's no rebate.</summary>
    private CabinetHole? RebateHole(string kind, double cutoutCm, double flangeCm, double xCm, double yCm)
    {
        var depth = RebateOf(kind);
        var bigger = Math.Max(flangeCm, cutoutCm);
        // No rebate, or nothing to size it from, gives no preview shape.
        if (depth <= 0 || bigger <= 0) return null;
        var (shape, flats) = FaceplateOf(kind);

        // Non-round plates carry their outline, flipped vertically for the preview.
        var stretch = !AcousticsEngine.FaceplateIsRound(shape, bigger, flats);
        var outline = stretch
            ? AcousticsEngine.FaceplateOutline(shape, bigger, flats, 72).Select(p => (p.Item1, -p.Item2)).ToList()
            : null;
        return new CabinetHole($"{T("tools_boxbuild_row_" + kind)} {T("tools_boxbuild_rebate_word")}", bigger, xCm, yCm, outline, depth);
    }

    /// <summary>
    /// A square plate is sized by its side, so its size field is labelled that way.
    /// </summary>
    private string FlangeLabel(string kind) =>
        T(FaceplateOf(kind).Shape == "square" ? "tools_boxbuild_faceplate_side" : "tools_boxbuild_flange");

    private RenderFragment FaceplateFields(string kind) => builder =>
    {
        // Sequence numbers are fixed literals that rise through the code, and each conditional
        // block keeps its own range. This lets Blazor's diff match the same element across renders
        // whichever branches run, so they must never come from a counter.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field");
        builder.OpenElement(2, "label");
        builder.AddContent(3, T("tools_boxbuild_faceplate"));
        builder.OpenComponent<HelpNote>(4);
        builder.AddComponentParameter(5, "Lang", Lang);
        builder.AddComponentParameter(6, "Text", T("tools_boxbuild_faceplate_help"));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "value", FaceplateOf(kind).Shape);
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => SetFaceplate(kind, e.Value?.ToString()!)));
        builder.OpenElement(10, "option");
        builder.AddAttribute(11, "value", "round");
        builder.AddContent(12, T("tools_boxbuild_faceplate_round"));
        builder.CloseElement();
        builder.OpenElement(13, "option");
        builder.AddAttribute(14, "value", "square");
        builder.AddContent(15, T("tools_boxbuild_faceplate_square"));
        builder.CloseElement();
        builder.OpenElement(16, "option");
        builder.AddAttribute(17, "value", "truncated");
        builder.AddContent(18, T("tools_boxbuild_faceplate_truncated"));
        builder.CloseElement();
        builder.OpenElement(19, "option");
        builder.AddAttribute(20, "value", "truncated-sides");
        builder.AddContent(21, T("tools_boxbuild_faceplate_truncated_sides"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (AcousticsEngine.FaceplateIsTruncated(FaceplateOf(kind).Shape))
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "field");
            builder.AddAttribute(24, "data-unit", "cm");
            builder.OpenElement(25, "label");
            builder.AddContent(26, T("tools_boxbuild_faceplate_flats"));
            builder.CloseElement();
            builder.OpenElement(27, "input");
            builder.AddAttribute(28, "type", "number");
            builder.AddAttribute(29, "step", "0.1");
            builder.AddAttribute(30, "min", "0");
            builder.AddAttribute(31, "value", FaceplateOf(kind).FlatsCm.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => SetFlats(kind, e.Value)));
            builder.CloseElement();
            builder.CloseElement();
        }

        // A radiator gets only shape and flats; frame thickness and flush mounting aren't offered
        // for it.
        if (kind != "radiator")
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "field");
            builder.AddAttribute(35, "data-unit", "cm");
            builder.OpenElement(36, "label");
            builder.AddContent(37, T("tools_boxbuild_frame_thickness"));
            builder.OpenComponent<HelpNote>(38);
            builder.AddComponentParameter(39, "Lang", Lang);
            builder.AddComponentParameter(40, "Text", T("tools_boxbuild_frame_thickness_help"));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "type", "number");
            builder.AddAttribute(43, "step", "0.05");
            builder.AddAttribute(44, "min", "0");
            builder.AddAttribute(45, "value", Geometry.FrameThicknessOf(kind).ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(46, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => SetFrameThickness(kind, e.Value)));
            builder.CloseElement();
            builder.CloseElement();

            // Flush mount: rebate the driver's flange into the wall by the frame's own thickness.
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "field");
            builder.OpenElement(49, "label");
            builder.OpenElement(50, "input");
            builder.AddAttribute(51, "type", "checkbox");
            builder.AddAttribute(52, "checked", IsFlush(kind));
            builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => OnFlushToggled(kind, e.Value is true)));
            builder.CloseElement();
            builder.AddContent(54, " ");
            builder.AddContent(55, T("tools_boxbuild_flush"));
            builder.OpenComponent<HelpNote>(56);
            builder.AddComponentParameter(57, "Lang", Lang);
            builder.AddComponentParameter(58, "Text", T("tools_boxbuild_rebate_help"));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Flush is on but nothing gives the rebate a depth, so the warning replaces the ripple
            // readout.
            if (IsFlush(kind) && Geometry.FrameThicknessOf(kind) <= 0)
            {
                builder.OpenElement(59, "p");
                builder.AddAttribute(60, "class", "warning field-wide");
                builder.AddContent(61, T("tools_boxbuild_flush_needs_thickness"));
                builder.CloseElement();
            }
            else if (FrameEdgeRipple(kind) is { } ripple)
            {
                // What the frame's own edge costs (see AcousticsEngine.FrameEdgeResponseDb) —
                // shown so the frame doesn't read as free.
                builder.OpenElement(62, "p");
                builder.AddAttribute(63, "class", "help field-wide");
                // Frequency is shown in kHz with at most one decimal, e.g. 3456 Hz shows as "3.5".
                // The dB value always has one decimal.
                builder.AddContent(64, T("tools_boxbuild_frame_edge_readout",
                    ripple.DB.ToString("0.0", CultureInfo.InvariantCulture),
                    (ripple.Hz / 1000).ToString("0.#", CultureInfo.InvariantCulture)));
                builder.CloseElement();
            }
        }
    };

    private (double CutoutCm, double DepthCm, bool Assumed) DriverCutout =>
        AcousticsEngine.WithStatedCutout(AcousticsEngine.ConeCutoutEstimate(Driver.Sd, Driver.SizeIn), Driver.CutoutDiameterCm, Driver.MountingDepthCm);
    private (double CutoutCm, double DepthCm, bool Assumed) TweeterCutout =>
        AcousticsEngine.WithStatedCutout(AcousticsEngine.TweeterCutoutEstimate(Tweeter.Sd, Tweeter.SizeIn), Tweeter.CutoutDiameterCm, Tweeter.MountingDepthCm);
    private (double CutoutCm, double DepthCm, bool Assumed) MidrangeCutout =>
        AcousticsEngine.WithStatedCutout(AcousticsEngine.ConeCutoutEstimate(Midrange.Sd, Midrange.SizeIn, 4), Midrange.CutoutDiameterCm, Midrange.MountingDepthCm);
    private static double EstimateCutoutDiameterCm(double? sdCm2, double? sizeInInches) =>
        AcousticsEngine.ConeCutoutEstimate(sdCm2, sizeInInches).Item1;

    private async Task SyncBoxBuildFromCurrentSetup()
    {
        Geometry.Specified = true;
        // A transmission line's volume isn't a target the build can size from, so it is left alone.
        if (Enclosure.Type != EnclosureType.TransmissionLine)
            BoxBuildTargetVolumeLiters = Enclosure.BoxVolumeLiters;    // keep the build's baffle width in step

        // Driver cutout / depth / flange -- pre-fill, user keeps editing free.
        var driver = DriverCutout;
        // Without a positive cutout, the main driver's earlier cutout, depth and flange are left
        // as they were.
        if (driver.CutoutCm > 0)
        {
            Geometry.CutoutDiameterCm = driver.CutoutCm;
            // A stated mounting depth wins; otherwise half the cutout rounded to 0.1 cm is used,
            // e.g. 18.6 cm gives 9.3 cm.
            Geometry.DriverDepthCm = Driver.MountingDepthCm is > 0 and var mountingDepth ? mountingDepth
                : Math.Round(Geometry.CutoutDiameterCm / 2, 1);
            Geometry.DriverFlangeDiameterCm = AcousticsEngine.FlangeEstimateCm(Geometry.CutoutDiameterCm, false, Driver.FlangeDiameterCm);
        }

        if (HasTweeter)
        {
            var tweeter = TweeterCutout;
            // Written even when the cutout is 0; GetBoxBuildDriverItems then leaves the tweeter
            // out. The midrange below behaves the same.
            Geometry.TweeterCutoutDiameterCm = tweeter.CutoutCm;
            Geometry.TweeterDepthCm = tweeter.DepthCm;
            Geometry.TweeterFlangeDiameterCm = AcousticsEngine.FlangeEstimateCm(tweeter.CutoutCm, true, Tweeter.FlangeDiameterCm);
        }

        if (HasMidrange)
        {
            var midrange = MidrangeCutout;
            Geometry.MidrangeCutoutDiameterCm = midrange.CutoutCm;
            Geometry.MidrangeDepthCm = midrange.DepthCm;
            Geometry.MidrangeFlangeDiameterCm = AcousticsEngine.FlangeEstimateCm(midrange.CutoutCm, false, Midrange.FlangeDiameterCm);
        }

        if (Enclosure.HasPort)
        {
            Geometry.PortDiameterCm = Enclosure.PortDiameterCm;
            Geometry.NumberOfPorts = Enclosure.NumberOfPorts;
        }
        // Always overwritten, so with no simulated length this becomes 0.
        Geometry.PortLengthCm = Math.Round(SimulationPortLengthCm ?? 0, 1);
        Geometry.PortIsRadiator = Enclosure.IsPassiveRadiator;
        // This block must follow the port block and the length line, because a passive radiator
        // overwrites the count, diameter and length they just wrote. The count is at least 1. The
        // length is a third of the diameter rounded to 0.1 cm, e.g. 21 cm gives 7.0 cm.
        if (Enclosure.IsPassiveRadiator)
        {
            Geometry.NumberOfPorts = Math.Max(1, Enclosure.PassiveRadiatorCount);
            Geometry.PortDiameterCm = EstimateCutoutDiameterCm(Enclosure.PassiveRadiatorSd, null);
            Geometry.PortLengthCm = Math.Round(Geometry.PortDiameterCm / 3, 1);
            Geometry.PortFlangeDiameterCm = AcousticsEngine.FlangeEstimateCm(Geometry.PortDiameterCm, false, null);
        }

        // Placement is arranged before the calculator runs so it works from the new sizes, and
        // listeners are told last.
        AutoArrangeBoxBuildPlacement();
        RunBoxBuildCalculator(true);
        await OnGeometryChanged.InvokeAsync();
    }

    private async Task SetFaceplate(string kind, string shape)
    {
        // Anything that isn't a known shape, null included, becomes round.
        shape = shape is "square" or "truncated" or "truncated-sides" ? shape : "round";
        switch (kind)
        {
            case "tweeter": Geometry.TweeterFaceplate = shape; break;
            case "midrange": Geometry.MidrangeFaceplate = shape; break;
            case "radiator": Geometry.PortFaceplate = shape; break;
            default: Geometry.DriverFaceplate = shape; break;
        }
        await RunBoxBuildCalculatorIfCalculated();
    }

    private async Task SetFlats(string kind, object? value)
    {
        // Text that doesn't parse under the invariant culture is ignored and the old value stays;
        // negatives become 0.
        if (!double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return;
        f = Math.Max(f, 0);
        switch (kind)
        {
            case "tweeter": Geometry.TweeterFlatsCm = f; break;
            case "midrange": Geometry.MidrangeFlatsCm = f; break;
            case "radiator": Geometry.PortFlatsCm = f; break;
            default: Geometry.DriverFlatsCm = f; break;
        }
        await RunBoxBuildCalculatorIfCalculated();
    }

    /// <summary>
    /// A negative stored rebate reads as 0.
    /// </summary>
    private double RebateOf(string kind) => Math.Max(kind switch
    {
        "tweeter" => Geometry.TweeterRebateCm,
        "midrange" => Geometry.MidrangeRebateCm,
        "driver" => Geometry.DriverRebateCm,
        _ => 0   // ports aren't mounted this way
    }, 0);

    /// <summary>
    /// Any kind other than tweeter or midrange writes the main driver's rebate.
    /// </summary>
    private void SetRebate(string kind, double depth)
    {
        switch (kind)
        {
            case "tweeter": Geometry.TweeterRebateCm = depth; break;
            case "midrange": Geometry.MidrangeRebateCm = depth; break;
            default: Geometry.DriverRebateCm = depth; break;
        }
    }

    /// <summary>Frame thickness field. Flushing, when already on, changes with it.</summary>
    private async Task SetFrameThickness(string kind, object? value)
    {
        // Same parsing and clamping as SetFlats.
        if (!double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return;
        f = Math.Max(f, 0);
        switch (kind)
        {
            case "tweeter": Geometry.TweeterFrameThicknessCm = f; break;
            case "midrange": Geometry.MidrangeFrameThicknessCm = f; break;
            default: Geometry.DriverFrameThicknessCm = f; break;
        }
        // A rebate that is already positive, or a flush choice remembered while the thickness was
        // unset, follows the new thickness. A thickness of 0 drops it to 0, so flush then stays
        // shown only if OnFlushToggled remembered it.
        if (IsFlush(kind)) SetRebate(kind, f);
        await RunBoxBuildCalculatorIfCalculated();
        await OnGeometryChanged.InvokeAsync();
    }

    /// <summary>Flush mount on/off — rebates the driver into the panel by the frame's thickness.</summary>
    private async Task SetFlush(string kind, bool flush)
    {
        // Stores the value FrameThicknessOf reports in the kind's own field, so the stored
        // thickness and the rebate set next agree.
        var thickness = Geometry.FrameThicknessOf(kind);
        switch (kind)
        {
            case "tweeter": Geometry.TweeterFrameThicknessCm = thickness; break;
            case "midrange": Geometry.MidrangeFrameThicknessCm = thickness; break;
            default: Geometry.DriverFrameThicknessCm = thickness; break;
        }
        SetRebate(kind, flush ? thickness : 0);
        await RunBoxBuildCalculatorIfCalculated();
        await OnGeometryChanged.InvokeAsync();
    }

    private bool IsFlush(string kind) => RebateOf(kind) > 0 || _flushWithoutThickness.Contains(kind);

    /// <summary>Remembers a flush choice made while the frame thickness is still unset, so the
    /// checkbox stays on until a thickness gives the rebate a depth.</summary>
    private async Task OnFlushToggled(string kind, bool flush)
    {
        // The set is updated before SetFlush, so IsFlush already sees the remembered choice on the
        // next render.
        if (flush && Geometry.FrameThicknessOf(kind) <= 0)
            _flushWithoutThickness.Add(kind);
        else
            _flushWithoutThickness.Remove(kind);
        await SetFlush(kind, flush);
    }

    /// <summary>The cone area (cm²) the frame-edge estimate tapers with, or 0 when the baffle-step
    /// settings turn the driver taper off.</summary>
    private double TaperSdOf(string kind)
    {
        // Only an explicit false turns the taper off; a missing BaffleStep or an unset flag keeps
        // it on.
        if (BaffleStep?.UseDriverTaper == false) return 0;
        return kind switch
        {
            "tweeter" => DirectivityProfile.ResolveTweeterSdCm2(Tweeter.Sd, Tweeter.SizeIn),
            "midrange" => DirectivityProfile.ResolveConeSdCm2(Midrange.Sd, Midrange.SizeIn, 52),
            _ => Math.Max(Driver.Sd, 0)
        };
    }

    /// <summary>The largest deviation the frame's own edge causes between 500 Hz and 20 kHz
    /// (see AcousticsEngine.FrameEdgeResponseDb), and the frequency it is worst at, or null when
    /// there is no frame.</summary>
    private (double DB, double Hz)? FrameEdgeRipple(string kind)
    {
        var (shape, plateCm, boreCm, thicknessCm) = Geometry.FrameOf(kind);
        // With no thickness or no plate size there is no frame edge to estimate.
        if (thicknessCm <= 0 || plateCm <= 0) return null;

        var tapered = TaperSdOf(kind);
        var worst = 0.0;
        var worstHz = 0.0;
        // Steps up 3 % at a time from 500 Hz, about 125 samples. The last lands near 19.5 kHz, so
        // 20 kHz itself is never sampled. Abs makes dips count as much as peaks. If every sample
        // is 0 the result is (0, 0), not null.
        for (var hz = 500.0; hz <= 20000; hz *= 1.03)
        {
            var hump = Math.Abs(AcousticsEngine.FrameEdgeResponseDb(hz, shape, plateCm, boreCm, thicknessCm, tapered));
            if (hump > worst) { worst = hump; worstHz = hz; }
        }
        return (worst, worstHz);
    }
}
