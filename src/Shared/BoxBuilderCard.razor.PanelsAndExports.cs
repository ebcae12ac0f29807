using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using static SpeakerBoxDesigner.Services.AcousticsEngine;

namespace SpeakerBoxDesigner.Shared;

/// <summary>Cabinet build card: works out the panels and their holes and
/// exports them as a CSV cut list, as DXF for a CNC router, and as a PDF for
/// the workbench.</summary>
public partial class BoxBuilderCard : ComponentBase, IAsyncDisposable
{
    // ---- Panel plan geometry helpers ----
    //
    // The plan beside the inputs shows the port offsets measured from the
    // panel's corner; the geometry stores them from the panel's centre.

    private double BoxBuildPortOffsetXDisplay
    {
        get => GetDisplayOffset(Geometry.PortOffsetXCm, Geometry.PortPlaneWidthCm);
        // The corner value is turned into a centre offset against the plane size at the moment of
        // setting. A later size change keeps the stored centre offset, so the displayed corner
        // value moves.
        set => Geometry.PortOffsetXCm = CornerToCenterOffset(value, Geometry.PortPlaneWidthCm);
    }

    private double BoxBuildPortOffsetYDisplay
    {
        get => GetDisplayOffset(Geometry.PortOffsetYCm, Geometry.PortPlaneHeightCm);
        set => Geometry.PortOffsetYCm = CornerToCenterOffset(value, Geometry.PortPlaneHeightCm);
    }

    // This cabinet's port group, laid out by the engine against its wall.
    private List<(double OffsetX, double OffsetY)> PortGroupOpenings() =>
        AcousticsEngine.LayoutPortGroup(Geometry.PortsPerWall, PortAlongCm(Geometry.PortsHorizontal),
            Geometry.PortOffsetXCm, Geometry.PortOffsetYCm, Geometry.PortsHorizontal);

    // A download file name base: the export name, or "cabinet" when there is
    // none, with the suffix, run through ResultExport.FileName with a dummy
    // extension that is then taken back off, since this caller appends its
    // own format.
    private string ExportFileBase(string suffix)
    {
        string withExtension = ResultExport.FileName(
            string.IsNullOrWhiteSpace(ExportName) ? "cabinet" : ExportName,
            suffix, "x");
        // The two-character cut matches the one-letter dummy "x" passed above. Changing that
        // argument means changing this slice too, or part of it stays in the name.
        return withExtension[..^2];
    }

    // Export the cut list as a CSV spreadsheet: the panels first, then the
    // cutouts, then the summary. JS saveText writes it out as a .csv file.
    private async Task ExportCutList()
    {
        // Without a calculated result there is nothing to export, and nothing happens.
        if (BoxBuildResult is not { } bb) return;

        // The invariant culture keeps a decimal point in the numbers whatever the user's culture
        // is.
        var inv = CultureInfo.InvariantCulture;
        var rows = new List<IReadOnlyList<string>>
        {
            new[] { "part", "width_cm", "height_cm", "thickness_cm", "quantity" },
        };

        foreach (var (name, w, h, t, qty) in CutListPanels(bb))
        {
            rows.Add(new[]
            {
                name,
                Xi(w, inv),
                Xi(h, inv),
                Xi(t, inv),
                qty.ToString(inv),
            });
        }

        // A blank separator row, then the cutout table.
        rows.Add(Array.Empty<string>());
        rows.Add(new[] { "cutout", "diameter_cm", "offset_x_cm", "offset_y_cm", "panel", "depth_cm" });

        foreach (var (visual, d, x, y, _, flangeDiameter) in GetBoxBuildDriverItems(reachFromFace: false))
        {
            // With a divider, the driver cutouts belong on the "divider"
            // panel; otherwise they are front cutouts.
            string panel = bb.DividerCm > 0 && visual == "driver" ? "divider" : "front";
            // The hole row has no depth cell. Only the rebate row below fills the depth column.
            rows.Add(new[] { visual, Xi(d, inv), Xi(x, inv), Xi(y, inv), panel });

            // The flange rebate is listed right after its hole.
            if (RebateHole(visual, d, flangeDiameter, x, y) is { } rebate)
            {
                var (faceplateShape, faceplateLengthCm) = FaceplateOf(visual);
                // A truncated shape with no length falls through to the square test and then to
                // the plain label.
                string counterbore = AcousticsEngine.FaceplateIsTruncated(faceplateShape)
                    && faceplateLengthCm > 0
                    ? $"{visual} rebate (truncated, flats {(faceplateShape == "truncated-sides"
                    ? "at the sides"
                    : "top and bottom")}, {Xi(faceplateLengthCm, inv)} cm across them)"
                    : faceplateShape == "square"
                    ? $"{visual} rebate (square)"
                    : $"{visual} rebate";
                rows.Add(new[] { counterbore, Xi(rebate.DiameterCm, inv), Xi(x, inv), Xi(y, inv), panel, Xi(rebate.DepthCm, inv) });
            }
        }

        // Both a diameter and a count must be positive before any port row is written.
        if (Geometry.PortDiameterCm > 0 && Geometry.NumberOfPorts > 0)
        {
            // A linked cabinet lists its port only when the enclosure has
            // one; a manual port box or radiator is listed as it is.
            if (!IsLinked || Enclosure.HasPort || IsRadiator)
            {
                // Each opening is converted from the engine's panel middle
                // into this box's own space.
                var openings = PortGroupOpenings();
                var groups = Geometry.PortWall == "sides"
                    // Both side walls share one list; the left takes all openings, the right the remainder of the port count.
                    ? new[] { ("left side", openings.Count), ("right side", Geometry.NumberOfPorts - openings.Count) }
                    : new[] { (Geometry.PortWall, openings.Count) };
                foreach (var (side, count) in groups)
                    foreach (var opening in openings.Take(count))
                    {
                        // The conversion is keyed on the configured wall, not the row's side, so
                        // "sides" moves the left and right rows alike.
                        var converted = FromPanelMiddle(Geometry.PortWall, opening.OffsetX, opening.OffsetY);
                        rows.Add(new[] { IsRadiator ? "radiator" : "port", Xi(Geometry.PortDiameterCm, inv), Xi(converted.X, inv), Xi(converted.Y, inv), side });
                    }
            }
        }

        // A rear-port box lists its holes at the engine's diameter and
        // positions, converted across as the ports are.
        if (HasRearPortBox && Enclosure.RearPortDiameterCm > 0)
        {
            var openings = RearPortGroupOpenings();
            var groups = RearPortWall == "sides"
                ? new[] { ("left side", openings.Count), ("right side", RearPortCount - openings.Count) }
                : new[] { (RearPortWall, openings.Count) };
            foreach (var (side, count) in groups)
                foreach (var opening in openings.Take(count))
                {
                    var converted = FromPanelMiddle(RearPortWall, opening.X, opening.Y);
                    rows.Add(new[] { "rear port", Xi(Enclosure.RearPortDiameterCm, inv), Xi(converted.X, inv), Xi(converted.Y, inv), side });
                }
        }

        // A summary of the cabinet at the end: the external size, the
        // internal size and the net internal volume.
        rows.Add(Array.Empty<string>());
        rows.Add(new[] { "external_cm", Xi(bb.ExternalWidthCm, inv), Xi(bb.ExternalHeightCm, inv), Xi(bb.ExternalDepthCm, inv), "W x H x D" });
        rows.Add(new[] { "internal_cm", Xi(bb.InternalWidthCm, inv), Xi(bb.InternalHeightCm, inv), Xi(bb.InternalDepthCm, inv), "W x H x D" });
        rows.Add(new[] { "net_volume_l", Xi(bb.InternalVolumeLiters, inv) });

        // Only JSException is swallowed, so the download quietly does nothing. Other exceptions
        // still propagate.
        try
        {
            await JS.InvokeVoidAsync(
                "downloadInterop.saveText",
                ExportFileBase("cut list") + ".csv",
                ResultExport.CsvRows(rows),
                "text/csv");
        }
        catch (JSException) { /* download unavailable */ }
    }

    // Per-panel thickness toggle: when switched on, every panel starts at the
    // main thickness; when switched off, the per-panel values are cleared.
    // The calculation then runs again.
    private async Task OnPerPanelThicknessToggled(ChangeEventArgs e)
    {
        // Only a boxed boolean true switches tracking on; null or any other value clears the
        // per-panel thicknesses.
        bool trackMain = e.Value is true;
        Geometry.FrontThicknessCm = trackMain ? Geometry.ThicknessCm : null;
        Geometry.BackThicknessCm = trackMain ? Geometry.ThicknessCm : null;
        Geometry.SideThicknessCm = trackMain ? Geometry.ThicknessCm : null;
        Geometry.TopBottomThicknessCm = trackMain ? Geometry.ThicknessCm : null;
        // The calculation runs only after all four thicknesses are set, so it sees them together.
        await RunBoxBuildCalculatorAndRetunePort();
    }

    // ---- Panel diagram ----

    // Half the difference between the front and back wall thicknesses: the
    // shift along the depth between the engine's space and this panel's.
    // Zero where the two walls are the same size.
    private double DepthFaceShiftCm => (Geometry.FrontWallCm - Geometry.BackWallCm) / 2.0;

    // An opening, taken from the engine's panel middle into this panel's own
    // space: on a side wall the first coordinate moves with the depth shift,
    // on the bottom the second; any other wall is unchanged.
    private (double X, double Y) FromPanelMiddle(string wall, double xCm, double yCm)
    {
        // Front, back and any unknown wall names pass through unchanged.
        return wall switch
        {
            "side" or "sides" => (xCm + DepthFaceShiftCm, yCm),
            "bottom" => (xCm, yCm + DepthFaceShiftCm),
            _ => (xCm, yCm),
        };
    }

    // The per-panel cut diagrams: driver cutouts in the front (or the
    // divider), ports in the panel their wall names, rear-port holes in the
    // back, side or bottom panel, and a line box's slot in the back panel.
    private List<CabinetPanel> PanelsWithHoles(BoxBuildCutList bb)
    {
        string portRowLabel = T(Pk("tools_boxbuild_row_port"));
        var frontHoles = new List<CabinetHole>();
        var backHoles = new List<CabinetHole>();
        var bottomHoles = new List<CabinetHole>();
        var sideHoles = new List<CabinetHole>();
        var sideHolesMirrored = new List<CabinetHole>();
        var dividerHoles = new List<CabinetHole>();

        // Drivers, and with a divider, their cutouts go on the divider.
        foreach (var (visual, d, x, y, _, flangeDiameter) in GetBoxBuildDriverItems(reachFromFace: false))
        {
            var hole = new CabinetHole(T("tools_boxbuild_row_" + visual), d, x, y);
            (bb.DividerCm > 0 && visual == "driver" ? dividerHoles : frontHoles).Add(hole);
            if (RebateHole(visual, d, flangeDiameter, x, y) is { } rebate)
                (bb.DividerCm > 0 && visual == "driver" ? dividerHoles : frontHoles).Add(rebate);
        }

        var faceShift = DepthFaceShiftCm;
        // In a line box no port holes are placed in the diagram.
        if (!IsLineBox)
        {
            // Outside a line box, a carried port is drilled in the panel its
            // wall names: back, bottom, one side or both sides, else the front.
            if (Geometry.PortDiameterCm > 0 && Geometry.NumberOfPorts > 0)
            {
                if (!IsLinked || Enclosure.HasPort || IsRadiator)
                {
                    var openings = PortGroupOpenings();
                    for (int i = 0; i < openings.Count; i++)
                    {
                        (double x, double y) = openings[i];
                        switch (Geometry.PortWall)
                        {
                            case "back": backHoles.Add(new CabinetHole(portRowLabel, Geometry.PortDiameterCm, x, y)); break;
                            case "bottom": bottomHoles.Add(new CabinetHole(portRowLabel, Geometry.PortDiameterCm, x, y + faceShift)); break;
                            // On a side panel the opening's two coordinates are swapped. The depth
                            // shift is added to the engine's first coordinate, which becomes the
                            // hole's second.
                            case "side": sideHoles.Add(new CabinetHole(portRowLabel, Geometry.PortDiameterCm, y, x + faceShift)); break;
                            case "sides":
                                sideHoles.Add(new CabinetHole(portRowLabel, Geometry.PortDiameterCm, y, x + faceShift));
                                // The right side wall's copy, straight from this same opening, so
                                // the two match exactly.
                                if (i < Geometry.NumberOfPorts - openings.Count)
                                    sideHolesMirrored.Add(new CabinetHole(portRowLabel, Geometry.PortDiameterCm, y, x + faceShift));
                                break;
                            default: frontHoles.Add(new CabinetHole(portRowLabel, Geometry.PortDiameterCm, x, y)); break;
                        }
                    }
                }
            }
        }

        if (HasRearPortBox && Enclosure.RearPortDiameterCm > 0)
        {
            var openings = RearPortGroupOpenings();
            for (int i = 0; i < openings.Count; i++)
            {
                (double ox, double oy) = openings[i];
                var hole = RearPortWall switch
                {
                    "bottom" => new CabinetHole(T("tools_boxbuild_row_rearport"), Enclosure.RearPortDiameterCm, ox, oy + faceShift),
                    "side" or "sides" => new CabinetHole(T("tools_boxbuild_row_rearport"), Enclosure.RearPortDiameterCm, oy, ox + faceShift),
                    _ => new CabinetHole(T("tools_boxbuild_row_rearport"), Enclosure.RearPortDiameterCm, ox, oy),
                };
                var list = RearPortWall switch
                {
                    "bottom" => bottomHoles,
                    "side" or "sides" => sideHoles,
                    _ => backHoles,
                };
                list.Add(hole);
                // The right side wall's copy, straight from this same opening, so
                // the two match exactly.
                if (RearPortWall == "sides" && i < RearPortCount - openings.Count)
                    sideHolesMirrored.Add(hole);
            }
        }

        // A line box's slot in the back panel.
        var lineEnd = bb.LineEnd;
        // Without a line end this is false, and no slot is added.
        if (lineEnd?.End == "slot")
        {
            var slot = lineEnd;
            // The slot is drawn as a rectangle centred on its hole position. For example, a 10 × 4
            // cm slot has corners at ±5 and ±2.
            double hw = slot.SlotWidthCm / 2.0, hh = slot.SlotHeightCm / 2.0;
            // The hole sits at zero across the width, with its width standing in as the diameter.
            backHoles.Add(new CabinetHole(T("tools_boxbuild_line_slot"), slot.SlotWidthCm, 0, slot.SlotCentreFromBackMiddleCm, new List<(double, double)> { (-hw, -hh), (hw, -hh), (hw, hh), (-hw, hh) }));
        }

        // A line box's back panel height and, where the line ends in an end
        // panel, the shortened top or bottom panel.
        double lineBackH = lineEnd?.BackPanelHeightCm ?? bb.FrontBackHCm;
        // An end panel shortens only the top or the bottom, depending on AtBottom. The other keeps
        // TopBottomHCm.
        double lineTop = lineEnd is { End: "panel" } le && !le.AtBottom ? le.EndPanelDepthCm : bb.TopBottomHCm;
        double lineBot = lineEnd is { End: "panel" } le2 && le2.AtBottom ? le2.EndPanelDepthCm : bb.TopBottomHCm;

        var panels = new List<CabinetPanel>
        {
            new(T("tools_boxbuild_panel_front"), bb.FrontBackWCm, bb.FrontBackHCm, Geometry.FrontWallCm, 1, frontHoles),
            // The back panel is named after the line box's exit, with the
            // same key the cut list uses (LineBackPanelKey).
            new(T(LineBackPanelKey(lineEnd)), bb.FrontBackWCm, lineBackH, Geometry.BackWallCm, 1, backHoles),
            new(T("tools_boxbuild_panel_left"), bb.LeftRightWCm, bb.LeftRightHCm, Geometry.SideWallCm, 1, sideHoles),
            new(T("tools_boxbuild_panel_right"), bb.LeftRightWCm, bb.LeftRightHCm, Geometry.SideWallCm, 1, sideHolesMirrored),
            new(T(lineTop < bb.TopBottomHCm ? "tools_boxbuild_panel_top_line" : "tools_boxbuild_panel_top"), bb.TopBottomWCm, lineTop, Geometry.TopBottomWallCm, 1, []),
            new(T(lineBot < bb.TopBottomHCm ? "tools_boxbuild_panel_bottom_line" : "tools_boxbuild_panel_bottom"), bb.TopBottomWCm, lineBot, Geometry.TopBottomWallCm, 1, bottomHoles),
        };

        if (bb.DividerCm > 0)
        {
            // The divider is cut to the front and back outline.
            panels.Add(new CabinetPanel(T("tools_boxbuild_panel_divider"), bb.FrontBackWCm, bb.FrontBackHCm, bb.DividerCm, 1, dividerHoles));
        }

        // A line box's interior divider shelves: rows which share a length
        // collapse into one row with a count.
        if (bb.LineSections > 1)
        {
            foreach (var (length, count) in LineDividerRows(bb))
            {
                // Shelves use the main thickness, not a per-panel one.
                panels.Add(new CabinetPanel(
                    T("tools_boxbuild_panel_line_divider"),
                    bb.FrontBackWCm, length, Geometry.ThicknessCm, count, []));
            }
        }

        return panels;
    }

    // The distinct lengths of a line box's interior divider shelves, as
    // (length, count) rows in the order they are first met. Without per-shelf
    // lengths, every shelf has the single divider length.
    private static List<(double Length, int Count)> LineDividerRows(BoxBuildCutList bb)
    {
        // The fallback is one shelf fewer than the sections, clamped at zero. For example, 4
        // sections give 3 shelves of LineDividerLengthCm.
        IEnumerable<double> lengths = bb.LineDividerLengthsCm.Count > 0
            ? bb.LineDividerLengthsCm
            : Enumerable.Repeat(bb.LineDividerLengthCm, Math.Max(bb.LineSections - 1, 0)).ToList();
        return lengths
            .GroupBy(l => Math.Round(l, 2))
            .Select(g => (Length: g.Key, Count: g.Count()))
            .ToList();
    }

    // A line box's exit line, as the card and the sheet state it: where the
    // Transmission Line ends and what it is closed with at that end.
    private string LineEndText(AcousticsEngine.TransmissionLineFold fold)
    {
        var inv = CultureInfo.InvariantCulture;
        // The "0.#" format gives at most one decimal with a point, so 2.36 prints as "2.4" and 3.0
        // as "3".
        string gap = fold.MouthGapCm.ToString("0.#", inv);
        // An odd section count ends the line at the bottom and an even one at the top. For
        // example, 3 sections end at the bottom and 2 at the top.
        string atBottom = T(fold.Sections % 2 == 1
            ? "tools_boxbuild_line_where_bottom"
            : "tools_boxbuild_line_where_top");

        // With no result or no line end, the text falls back to the open-edge wording.
        return BoxBuildResult?.LineEnd is { } le
            ? le.End switch
            {
                // The slot cuts through the back panel.
                "slot" => T("tools_boxbuild_line_ends_slot", le.SlotWidthCm.ToString("0.#", inv),
                    le.SlotHeightCm.ToString("0.#", inv), atBottom),
                // An end panel at the bottom or at the top.
                "panel" => T(le.AtBottom
                    ? "tools_boxbuild_line_ends_bottom"
                    : "tools_boxbuild_line_ends_top", gap),
                _ => T("tools_boxbuild_line_ends_edge", gap, atBottom),
            }
            : T("tools_boxbuild_line_ends_edge", gap, atBottom);
    }

    // The name of the back panel: plain without a line box, otherwise after
    // the line box's exit kind.
    private static string LineBackPanelKey(AcousticsEngine.TransmissionLineEndLayout? lineEnd) =>
        lineEnd?.End switch
        {
            null => "tools_boxbuild_panel_back",
            "slot" => "tools_boxbuild_panel_back_slot",
            "panel" => "tools_boxbuild_panel_back_long",
            _ => "tools_boxbuild_panel_back_line",
        };

    // Export the cut panels and their drill holes as DXF, for a CNC router
    // or CAD package: the unfolded panel outlines with the designed holes.
    private async Task ExportPanelsDxf()
    {
        if (BoxBuildResult is not { } bb) return;
        try
        {
            await JS.InvokeVoidAsync(
                "downloadInterop.saveText",
                ExportFileBase("panels") + ".dxf",
                CabinetExport.Dxf(PanelsWithHoles(bb)),
                "application/dxf");
        }
        catch (JSException) { /* download unavailable */ }
    }

    // Export the cut list as a PDF for printing on the workbench: the
    // summary, the panels, the panels that carry holes drawn with them, and
    // the sheet cutting map.
    private async Task ExportCutListPdf()
    {
        if (BoxBuildResult is not { } bb) return;

        // The summary at the top of the page.
        var summary = new List<(string Label, string Value)>
        {
            (T("tools_boxbuild_result_external"), $"{Xj(bb.ExternalWidthCm)} × {Xj(bb.ExternalHeightCm)} × {Xj(bb.ExternalDepthCm)} cm (W×H×D)"),
            (T("tools_boxbuild_result_internal"), $"{Xj(bb.InternalWidthCm)} × {Xj(bb.InternalHeightCm)} × {Xj(bb.InternalDepthCm)} cm (W×H×D)"),
            (T("tools_boxbuild_result_volume"), bb.InternalVolumeLiters.ToString("0.00", CultureInfo.InvariantCulture) + " L"),
        };
        // These are the plain panel rows for the table, with no holes attached.
        var panels = CutListPanels(bb).Select(p => new CabinetPanel(p.Item1, p.Item2, p.Item3, p.Item4, p.Item5, [])).ToList();
        // Only the panels which have holes are drawn.
        var drawn = PanelsWithHoles(bb).Where(p => p.Holes.Count > 0).ToList();
        var tableHeadings = new[] { "pdf_panel", "pdf_size", "pdf_thickness", "pdf_quantity", "pdf_hole", "pdf_diameter", "pdf_position", "pdf_deep" }
            .Select(k => T("boxbuild_" + k)).ToList();
        // A blank or whitespace export name falls back to the translated title.
        string title = string.IsNullOrWhiteSpace(ExportName) ? T(TitleKey) : ExportName;
        try
        {
            // The sheet cutting map, under its own heading.
            var map = CuttingLayout(bb);
            var cuttingMap = (
                Heading: T("cutmap_title"), Layout: map, Geometry.CutSheetWidthMm, Geometry.CutSheetLengthMm,
                SheetHeadings: map.Sheets.Select((sheet, i) => T("cutmap_sheet_title", i + 1, Mm(sheet.ThicknessMm))).ToList(),
                SheetSummaries: map.Sheets.Select((sheet, i) => SheetSummary(sheet, i + 1)).ToList());
            var bytes = CabinetExport.Pdf(title, summary, panels, drawn, tableHeadings, cuttingMap);
            // The PDF is binary, so it travels to JS as base64 through saveBase64 rather than
            // saveText.
            await JS.InvokeVoidAsync(
                "downloadInterop.saveBase64",
                ExportFileBase("cut list") + ".pdf",
                Convert.ToBase64String(bytes),
                "application/pdf");
        }
        catch (JSException) { /* download unavailable */ }
    }
}
