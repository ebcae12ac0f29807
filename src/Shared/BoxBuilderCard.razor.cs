/*
 * Builds the cabinet card's two visual outputs from a resolved cut list: a 3-D preview drawn
 * client-side through JavaScript interop, and an SVG cutting map of panels laid onto sheets.
 * BuildCabinetScene gathers boards, driver and port openings and chamber labels into a scene.
 * OnAfterRenderAsync serialises that scene and sends it only when it differs from the last one
 * sent. The same sent-key field records whether a preview exists, so closing, collapsing or
 * disposing the card releases it exactly once. The cutting map expands the cut-list panels per
 * cabinet, lays them out with the sheet settings and renders them scaled to a fixed sheet height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using static SpeakerBoxDesigner.Services.AcousticsEngine;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// "Nabíjecí list" (Box builder card): the cabinet's 3-D preview and the cutting map of its panels.
/// </summary>
public partial class BoxBuilderCard : ComponentBase, IAsyncDisposable
{
    // 3-D cabinet preview: built from the cut-list scene, drawn client-side.
    private bool Cabinet3dOpen;
    /// <summary>
    /// Serialised scene plus mode last sent to the preview; null means no preview is currently
    /// shown.
    /// </summary>
    private string _cabinet3dSent;

    // Cutting map (dimension sheet) — built under the cut list.
    private bool _cuttingMapExpanded;

    // Manual divider position, in cm from the front: empty unless the user typed one.
    private double? _typedFrontChamberDepthCm;

    // TL note: the acoustic fold (for the comparison text) and its resolved inner length.
    private TransmissionLineFold LineFold;
    private double LineLengthCm;

    private double _radiatorSdSeenCm2;

    // Each way's worked-out cut-out (diameter, depth) as last adopted for the seeded geometry.
    private readonly Dictionary<string, (double, double)> _cutoutsSeen = new();

    private bool? _wasRadiator;

    // Override of the cut-list card's open/closed state: null while nothing forces it.
    private bool? _cutListExpandedOverride;
    private bool? _fitChecksExpandedOverride;

    // The geometry the toggles were last minimised/restored for.
    private BoxGeometryConfig _seededForGeometry;

    private bool BoxBuildOffsetOriginCorner = false;

    // The resolved cutting list.
    private BoxBuildCutList BoxBuildResult;

    // The cut list's baffle fit: whether the chosen driver fits, and the baffle depth.
    private (bool Fits, double SpareCm)? BoxBuildDepthFit;

    /// <summary>
    /// Per-way depth fits read by BuildCabinetScene through LookUpDriverDepthFits; a null list is
    /// treated as empty there.
    /// </summary>
    private List<(string Kind, bool Fits, double SpareCm)> BoxBuildDriverDepthFits;

    /// <summary>
    /// Null is treated as no placements; a way counts as badly placed when any entry of its kind is
    /// out of bounds or overlapping.
    /// </summary>
    private List<BafflePlacementResult> BoxBuildPlacement; // driver placement fit across the baffle

    // Maximum length of your DIY woodpanel
    private const double BoxBuildMaxSideCm = 200;

    // Element id of this card's 3-D preview.
    private string Cabinet3dId => Nested ? "cabinet3d-design" : "cabinet3d-tools";

    private void ToggleCabinet3d()
    {
        Cabinet3dOpen = !Cabinet3dOpen;
    }

    /// <summary>
    /// Changing the mode alters the sent key, so the next render pushes the scene again even if the
    /// geometry is unchanged.
    /// </summary>
    private void SetCabinet3dMode(string mode)
    {
        Cabinet3dMode = mode;
    }

    /// <summary>
    /// The file name is ExportFileBase("3d") plus ".png"; script errors and a lost connection are
    /// swallowed, so a failed save leaves no trace in the UI.
    /// </summary>
    private async Task SaveCabinet3dPng()
    {
        try
        {
            await JS.InvokeVoidAsync("cabinet3dInterop.savePng", Cabinet3dId, ExportFileBase("3d") + ".png");
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Script errors and a lost connection are ignored, as in the other interop calls here.
    /// </summary>
    private async Task ResetCabinet3dCamera()
    {
        try
        {
            await JS.InvokeVoidAsync("cabinet3dInterop.reset", Cabinet3dId);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException)
        {
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The preview is built only while open, the card is expanded and a cut list exists.
        if (Cabinet3dOpen && !Collapsed && BoxBuildResult is { } bb)
        {
            // The scene is rebuilt on every render while open, but the script call below only
            // happens when its serialised form or the mode has changed.
            var scene = BuildCabinetScene(bb);
            string sent = JsonSerializer.Serialize(scene) + Cabinet3dMode;
            if (sent == _cabinet3dSent)
            {
                return;
            }
            _cabinet3dSent = sent;
            try
            {
                await JS.InvokeVoidAsync("cabinet3dInterop.show", Cabinet3dId, scene, Cabinet3dMode, T("cabinet3d_no_webgl"));
            }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException)
            {
            }
            return;
        }

        // A non-null key means a preview was shown. Closing it, collapsing the card or losing the
        // cut list disposes it once, and clearing the key stops later renders from disposing again.
        if (_cabinet3dSent != null)
        {
            _cabinet3dSent = null;
            await DisposeCabinet3dAsync();
        }
    }

    // Disposing releases the preview's WebGL context.
    private async Task DisposeCabinet3dAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("cabinet3dInterop.dispose", Cabinet3dId);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_cabinet3dSent != null)
        {
            // The key is cleared before the call, so a later render cannot dispose the same
            // preview a second time.
            _cabinet3dSent = null;
            await DisposeCabinet3dAsync();
        }
    }

    private CabinetScene.Scene BuildCabinetScene(BoxBuildCutList bb)
    {
        // Any line sections make this a line cabinet, which picks the line chamber label below.
        bool isLine = bb.LineSections > 0;
        var placement = BoxBuildPlacement ?? new List<BafflePlacementResult>();

        string Board(string key, double width, double height, double thickness) =>
            $"{T(key)}\n{uo(width)} × {uo(height)} × {uo(thickness)} cm";

        bool PlacedBadly(string kind) =>
            placement.Any(p => p.Kind == kind && (!p.WithinBounds || p.Overlapping));

        var lineEnd = bb.LineEnd;
        // A line ending in a panel at the top replaces the top board's height with the end panel's
        // depth; at the bottom, the bottom board's.
        bool endPanelTop = lineEnd != null && lineEnd.End == "panel" && !lineEnd.AtBottom;
        bool endPanelBottom = lineEnd != null && lineEnd.End == "panel" && lineEnd.AtBottom;

        var boards = new[]
        {
            Board("tools_boxbuild_panel_front", bb.FrontBackWCm, bb.FrontBackHCm, Geometry.FrontWallCm),
            Board(LineBackPanelKey(bb.LineEnd), bb.FrontBackWCm, bb.LineEnd?.BackPanelHeightCm ?? bb.FrontBackHCm, Geometry.BackWallCm),
            Board("tools_boxbuild_panel_left", bb.LeftRightWCm, bb.LeftRightHCm, Geometry.SideWallCm),
            Board("tools_boxbuild_panel_right", bb.LeftRightWCm, bb.LeftRightHCm, Geometry.SideWallCm),
            Board(endPanelTop ? "tools_boxbuild_panel_top_line" : "tools_boxbuild_panel_top",
                bb.TopBottomWCm, endPanelTop ? lineEnd.EndPanelDepthCm : bb.TopBottomHCm, Geometry.TopBottomWallCm),
            Board(endPanelBottom ? "tools_boxbuild_panel_bottom_line" : "tools_boxbuild_panel_bottom",
                bb.TopBottomWCm, endPanelBottom ? lineEnd.EndPanelDepthCm : bb.TopBottomHCm, Geometry.TopBottomWallCm),
        };

        var openings = new List<CabinetScene.Opening>();
        var depthFits = BoxBuildDriverDepthFits ?? new List<(string Key, bool Fits, double NeedCm)>();

        foreach (var (key, diameterCm, xCm, yCm, depthCm, flangeCm) in GetBoxBuildDriverItems(false))
        {
            // A driver opening is flagged when its depth doesn't fit, it collides with a port, or
            // its placement is out of bounds or overlapping.
            bool bad = !LookUpDriverDepthFits(depthFits, key) || BoxBuildDriverPortCollisions.Contains(key) || PlacedBadly(key);
            // With a divider present the main driver is mounted on the divider rather than the
            // front baffle; every other way stays on the front.
            string face = bb.DividerCm > 0 && key == "driver" ? "divider" : "front";
            var (faceplate, faceplateCm) = FaceplateOf(key);
            openings.Add(new CabinetScene.Opening(key, T("tools_boxbuild_row_" + key), face, diameterCm, flangeCm, xCm, yCm, depthCm, bad, faceplate, faceplateCm, RebateOf(key)));
        }

        // Ports are drawn only with a positive diameter and count, never for line boxes, and for
        // linked designs only when the enclosure has a port or uses a radiator.
        if (Geometry.PortDiameterCm > 0 && Geometry.NumberOfPorts > 0
            && (!IsLinked || Enclosure.HasPort || IsRadiator)
            && !IsLineBox)
        {
            // A missing baffle depth fit counts as fitting; any driver-port collision or bandpass
            // problem marks every port opening as bad.
            bool portBad = !(BoxBuildDepthFit?.Fits ?? true)
                || BoxBuildDriverPortCollisions.Count > 0
                || BandpassProblems.Count > 0
                || PlacedBadly("port");
            string kind = IsRadiator ? "radiator" : "port";
            string label = T(Pk("tools_boxbuild_row_port"));
            // The wall thickness of the port's wall; any unrecognised wall falls back to the front
            // wall.
            double wallCm = Geometry.PortWall switch
            {
                "back" => Geometry.BackWallCm,
                "bottom" => Geometry.TopBottomWallCm,
                "side" or "sides" => Geometry.SideWallCm,
                _ => Geometry.FrontWallCm,
            };
            // A radiator is only as deep as its wall, while a port tube uses its full length.
            double lengthCm = IsRadiator ? wallCm : Geometry.PortLengthCm;

            var portGroups = PortGroupOpenings();
            for (int i = 0; i < portGroups.Count; i++)
            {
                var (x, y) = portGroups[i];
                string face = Geometry.PortWall switch
                {
                    "side" or "sides" => "left",
                    "back" => "back",
                    "bottom" => "bottom",
                    _ => "front",
                };
                var (faceplate, faceplateCm) = FaceplateOf("port");
                openings.Add(new CabinetScene.Opening(kind, label, face, Geometry.PortDiameterCm, Geometry.PortFlangeDiameterCm, x, y, lengthCm, portBad, faceplate, faceplateCm, 0));
                // On "sides" each group gets a left opening and, while the count allows, a
                // mirrored right one; e.g. 3 ports in 2 groups: group 0 gets a right twin (0 < 1),
                // group 1 doesn't.
                if (Geometry.PortWall == "sides" && i < Geometry.NumberOfPorts - portGroups.Count)
                {
                    openings.Add(new CabinetScene.Opening(kind, label, "right", Geometry.PortDiameterCm, Geometry.PortFlangeDiameterCm, x, y, lengthCm, portBad, faceplate, faceplateCm, 0));
                }
            }
        }

        if (HasRearPortBox && Enclosure.RearPortDiameterCm > 0)
        {
            string rearFace = RearPortWall switch
            {
                "bottom" => "bottom",
                "side" or "sides" => "left",
                _ => "back",
            };
            var rearGroups = RearPortGroupOpenings();
            for (int i = 0; i < rearGroups.Count; i++)
            {
                var (x, y) = rearGroups[i];
                openings.Add(new CabinetScene.Opening("rearport", T("tools_boxbuild_row_rearport"), rearFace, Enclosure.RearPortDiameterCm, 0, x, y, RearPortLengthCm, RearPortProblems.Count > 0, "round", 0, 0));
                // Same mirroring rule as the front ports, using the rear port count and groups.
                if (RearPortWall == "sides" && i < RearPortCount - rearGroups.Count)
                {
                    openings.Add(new CabinetScene.Opening("rearport", T("tools_boxbuild_row_rearport"), "right", Enclosure.RearPortDiameterCm, 0, x, y, RearPortLengthCm, RearPortProblems.Count > 0, "round", 0, 0));
                }
            }
        }

        var chambers = new List<CabinetScene.Chamber>();
        if (isLine)
        {
            // The line's length is shown in metres with two decimals, e.g. 245 cm becomes "2.45".
            chambers.Add(new CabinetScene.Chamber(
                T("cabinet3d_line", (LineLengthCm / 100).ToString("0.00", CultureInfo.InvariantCulture), bb.LineSections), "main"));
        }
        else if (bb.DividerCm > 0)
        {
            chambers.Add(new CabinetScene.Chamber(T("cabinet3d_chamber_front", bb.FrontChamberLiters.ToString("0.0", CultureInfo.InvariantCulture)), "front"));
            chambers.Add(new CabinetScene.Chamber(T("cabinet3d_chamber_rear", bb.RearChamberLiters.ToString("0.0", CultureInfo.InvariantCulture)), "rear"));
        }
        else
        {
            chambers.Add(new CabinetScene.Chamber(T("cabinet3d_chamber_air", bb.InternalVolumeLiters.ToString("0.0", CultureInfo.InvariantCulture)), "main"));
        }

        // Divider and line-divider boards are always passed; the chamfer size is zero and both
        // edge flags false unless the cabinet has a chamfer.
        return CabinetScene.Build(new CabinetScene.Input(
            bb.ExternalWidthCm,
            bb.ExternalHeightCm,
            bb.ExternalDepthCm,
            Geometry.SideWallCm,
            Geometry.TopBottomWallCm,
            Geometry.FrontWallCm,
            Geometry.BackWallCm,
            boards,
            openings,
            chambers,
            bb.DividerCm,
            bb.FrontChamberDepthCm,
            Board("tools_boxbuild_panel_divider", bb.FrontBackWCm, bb.FrontBackHCm, bb.DividerCm),
            bb.LineSections,
            bb.LineGapCm,
            Geometry.ThicknessCm,
            Board("tools_boxbuild_panel_line_divider", bb.FrontBackWCm, bb.LineDividerLengthCm, Geometry.ThicknessCm),
            HasChamfer ? BaffleStep.ChamferCm : 0,
            HasChamfer && BaffleStep.ChamferSideEdges,
            HasChamfer && BaffleStep.ChamferTopBottomEdges,
            new[] { bb.ExternalWidthCm, bb.ExternalHeightCm, bb.ExternalDepthCm }.Select(v => uo(v) + " cm").ToList(),
            bb.LineEnd,
            bb.LineRunGapsCm));
    }

    private void ToggleCuttingMap()
    {
        _cuttingMapExpanded = !_cuttingMapExpanded;
    }

    private List<CuttingMap.Piece> CuttingPieces(BoxBuildCutList bb)
    {
        // The cabinet count is held to 1–20, so each panel appears count × cabinets times, e.g. 2
        // sides × 3 cabinets gives 6 pieces.
        int cabinets = Math.Clamp(Geometry.CutCabinetCount, 1, 20);
        var pieces = new List<CuttingMap.Piece>();
        foreach (var (name, widthCm, heightCm, thicknessCm, count) in CutListPanels(bb))
        {
            for (int i = 0; i < count * cabinets; i++)
            {
                // Cut-list sizes are in centimetres; the cutting map works in millimetres, hence
                // the factor of 10.
                pieces.Add(new CuttingMap.Piece(name, widthCm * 10, heightCm * 10, thicknessCm * 10));
            }
        }
        return pieces;
    }

    /// <summary>
    /// Recomputed on each call from the current pieces, sheet size, kerf and turning setting;
    /// nothing is cached.
    /// </summary>
    private CuttingMap.Layout CuttingLayout(BoxBuildCutList bb) =>
        CuttingMap.Lay(CuttingPieces(bb), Geometry.CutSheetWidthMm, Geometry.CutSheetLengthMm, Geometry.CutKerfMm, Geometry.CutAllowTurning);

    private async Task OnCuttingFieldChanged(ChangeEventArgs e, Action<double> set, double min, double max)
    {
        // Parsing is invariant-culture with NumberStyles.Float, so "1,5", empty or null input, NaN
        // and infinity are all ignored and the geometry-changed event is not raised.
        if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value))
        {
            set(Math.Clamp(value, min, max));
            await OnGeometryChanged.InvokeAsync();
        }
    }

    private async Task OnCuttingTurningChanged(ChangeEventArgs e)
    {
        // Any value other than boolean true turns turning off.
        Geometry.CutAllowTurning = e.Value is bool allow && allow;
        await OnGeometryChanged.InvokeAsync();
    }

    /// <summary>
    /// At most one decimal, e.g. 12.34 gives "12.3" and 600 gives "600".
    /// </summary>
    private static string Mm(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>A length in a CSV cell, e.g. 45.25.</summary>
    private static string Xi(double v, CultureInfo culture) => v.ToString("0.##", culture);

    /// <summary>A length in the PDF summary, one decimal as in the results table.</summary>
    private static string Xj(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>A length on a 3-D board label, e.g. 45.3.</summary>
    private static string uo(double cm) => cm.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>A way still parked on the (0,0) default is not placed.</summary>
    private static bool IsDefaultPlacement(double offsetXCm, double offsetYCm) => offsetXCm == 0 && offsetYCm == 0;

    /// <summary>
    /// The use fraction is shown as a whole percent, e.g. 0.834 becomes "83".
    /// </summary>
    private string SheetSummary(CuttingMap.Sheet sheet, int number) =>
        T("cutmap_sheet_line",
            number,
            Mm(sheet.ThicknessMm),
            string.Join(", ", sheet.StripHeightsMm.Select(Mm)),
            Mm(Geometry.CutSheetWidthMm),
            Mm(sheet.LeftoverLengthMm),
            (sheet.Use * 100).ToString("0", CultureInfo.InvariantCulture));

    private MarkupString BuildCuttingMapMarkup(CuttingMap.Layout layout)
    {
        static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        // No sheets yields empty markup rather than an empty SVG.
        if (layout.Sheets.Count == 0)
        {
            return new MarkupString("");
        }

        const double SheetHeightPx = 360;
        const double SheetGapPx = 24;
        const double SheetTopPx = 22;

        // Sheet length maps to 360 px; the Max guards a zero length. E.g. 2800 mm gives scale ≈
        // 0.1286, so a 2070 mm width draws about 266 px wide.
        double scale = SheetHeightPx / Math.Max(Geometry.CutSheetLengthMm, 1);
        double sheetWidthPx = Geometry.CutSheetWidthMm * scale;
        // Sheets sit side by side with 24 px gaps; the extra 2 units pair with the viewBox
        // starting at -1, leaving one unit on each side.
        double totalWidth = layout.Sheets.Count * sheetWidthPx + (layout.Sheets.Count - 1) * SheetGapPx + 2;
        double totalHeight = 386;

        var sb = new StringBuilder();
        // The element's width and height are 1.5 times the viewBox, so the whole map is drawn
        // enlarged by that factor.
        sb.Append($"<svg class=\"cutmap-svg\" width=\"{N(totalWidth * 1.5)}\" height=\"{N(totalHeight * 1.5)}\" viewBox=\"-1 0 {N(totalWidth)} {N(totalHeight)}\" role=\"img\" aria-label=\"{WebUtility.HtmlEncode(T("cutmap_aria", layout.Sheets.Count))}\">");

        for (int s = 0; s < layout.Sheets.Count; s++)
        {
            var sheet = layout.Sheets[s];
            double left = s * (sheetWidthPx + SheetGapPx);
            sb.Append($"<text class=\"cutmap-title\" x=\"{N(left)}\" y=\"14\">{WebUtility.HtmlEncode(T("cutmap_sheet_title", s + 1, Mm(sheet.ThicknessMm)))}</text>");
            sb.Append($"<rect class=\"cutmap-sheet\" x=\"{N(left)}\" y=\"{N(SheetTopPx)}\" width=\"{N(sheetWidthPx)}\" height=\"{N(SheetHeightPx)}\" />");

            foreach (var piece in sheet.Pieces)
            {
                double x = left + piece.XMm * scale;
                double y = SheetTopPx + piece.YMm * scale;
                double w = piece.WidthMm * scale;
                double h = piece.HeightMm * scale;
                sb.Append($"<rect class=\"cutmap-piece\" x=\"{N(x)}\" y=\"{N(y)}\" width=\"{N(w)}\" height=\"{N(h)}\"><title>{WebUtility.HtmlEncode($"{piece.Name}, {Mm(piece.WidthMm)} × {Mm(piece.HeightMm)} mm")}</title></rect>");

                string size = Mm(piece.WidthMm) + "×" + Mm(piece.HeightMm);
                // The size label is drawn only if the piece is wider than about 4 px per character
                // plus 4 and taller than 12 px; e.g. "600×400" needs more than 32 px of width.
                if (w > size.Length * 4 + 4 && h > 12)
                {
                    // The name needs about 4.5 px per character and more than 22 px of height;
                    // otherwise only the size is shown.
                    bool showName = w > piece.Name.Length * 4.5 + 4 && h > 22;
                    if (showName)
                    {
                        sb.Append($"<text class=\"cutmap-label\" x=\"{N(x + w / 2)}\" y=\"{N(y + h / 2 - 2)}\" text-anchor=\"middle\">{WebUtility.HtmlEncode(piece.Name)}</text>");
                    }
                    // With a name above it the size sits 9 px below the centre; alone it sits 3 px
                    // below, roughly centred.
                    sb.Append($"<text class=\"cutmap-size\" x=\"{N(x + w / 2)}\" y=\"{N(y + h / 2 + (showName ? 9 : 3))}\" text-anchor=\"middle\">{size}</text>");
                }
            }
        }

        sb.Append("</svg>");
        return new MarkupString(sb.ToString());
    }
}
