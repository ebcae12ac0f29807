/*
 * Recomputes the box-build results from the current geometry, enclosure and driver settings. It
 * first settles the external size, either by folding a transmission line or by solving one
 * dimension for a target volume. It then derives internal sizes and chamber depths, builds the
 * result record, and checks port and driver depth, opening placement, rear-port and bandpass port
 * position, driver–port collisions, rebates and maximum side length. Problems become warning lists
 * and a status string. An exception clears the results and shows an error status.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

public partial class BoxBuilderCard
{
    /// <summary>
    /// With allowGeometryWrites false, solved dimensions are used only locally: Geometry is not
    /// changed and a successful run does not reset BoxBuildStatus.
    /// </summary>
    private void RunBoxBuildCalculator(bool allowGeometryWrites = true)
    {
        // Warnings are rebuilt from scratch on every run, so none carry over from earlier inputs.
        BoxBuildWarnings.Clear();
        try
        {
            // Local copies of the external size; solved values replace them here, so later steps
            // see the solved size even when Geometry is not written.
            double extW = Geometry.ExternalWidthCm;
            double extH = Geometry.ExternalHeightCm;
            double extD = Geometry.ExternalDepthCm;

            // Cleared first so a non-line box or a failed fold leaves no stale fold; later steps
            // switch behaviour on whether LineFold is set.
            LineFold = null;
            if (IsLineBox)
            {
                // Cone area is Sd times the driver count, with at least one driver. Stuffing
                // density is clamped to 0..1 and mapped to 1 − 0.35·density, so a density of 0.5
                // gives 0.825. A null tuple means no line geometry was found.
                var actualLength = AcousticsEngine.TransmissionLineGeometry(
                    Enclosure.TuningFrequencyHz, Driver.Sd * Math.Max(DriversPerBox, 1),
                    Enclosure.LineAreaRatio, 1.0 - 0.35 * Math.Clamp(Enclosure.LineStuffingDensity, 0.0, 1.0),
                    AcousticsEngine.LineTaperRatio(Enclosure));
                // The section count is clamped to 1..8 and written back, so the fold and the UI
                // agree.
                Geometry.LineSections = Math.Clamp(Geometry.LineSections, 1, 8);
                // The tuple's length is scaled ×100 and its areas ×10000 (metres to cm, m² to
                // cm²). The fold width is the internal width, i.e. the external width less both
                // side walls.
                var fold = actualLength is null ? null : AcousticsEngine.FoldTransmissionLine(
                    actualLength.Value.Item1 * 100.0, actualLength.Value.Item2 * 10000.0,
                    extW - 2 * Geometry.SideWallCm, Geometry.LineSections,
                    Geometry.ThicknessCm, actualLength.Value.Item5 * 10000.0);
                // A failed fold clears only the result and sets the status; the other outputs keep
                // their earlier values.
                if (fold is null)
                {
                    BoxBuildResult = null;
                    BoxBuildStatus = T("tools_boxbuild_line_invalid");
                    return;
                }
                LineFold = fold;
                LineLengthCm = actualLength.Value.Item1 * 100.0;
                // Height and depth follow from the fold's internal size plus walls, rounded to 2
                // decimals; width stays as entered. For example, an internal height of 80 with 1.8
                // cm walls gives 83.6.
                extH = Math.Round(fold.InternalHeightCm + 2 * Geometry.TopBottomWallCm, 2);
                extD = Math.Round(fold.InternalDepthCm + Geometry.FrontWallCm + Geometry.BackWallCm, 2);
                // The fold's size is written back only when writes are allowed.
                if (allowGeometryWrites)
                {
                    Geometry.ExternalHeightCm = extH;
                    Geometry.ExternalDepthCm = extD;
                    Geometry.Specified = true;
                }
            }
            else if (BoxBuildSolveFor != "none")
            {
                // Each axis gets its wall allowance: width two side walls, height two top/bottom
                // walls, depth front + back + divider. The other two dimensions are taken as
                // entered.
                var solved = AcousticsEngine.SolveExternalBoxDimension(
                    BoxBuildSolveFor,
                    2 * Geometry.SideWallCm, 2 * Geometry.TopBottomWallCm,
                    Geometry.FrontWallCm + Geometry.BackWallCm + DividerCm,
                    extW, extH, extD, BoxBuildTargetVolumeLiters);
                // A null solution is treated as invalid input.
                if (solved is null)
                {
                    BoxBuildResult = null;
                    BoxBuildStatus = T("tools_boxbuild_status_invalid");
                    return;
                }

                // Only "width", "height" and "depth" change a dimension; any other mode leaves the
                // size as entered but still marks Geometry as specified below.
                switch (BoxBuildSolveFor)
                {
                    case "width":
                        extW = Math.Round(solved.Value, 2);
                        if (allowGeometryWrites) Geometry.ExternalWidthCm = extW;
                        break;
                    case "height":
                        extH = Math.Round(solved.Value, 2);
                        if (allowGeometryWrites) Geometry.ExternalHeightCm = extH;
                        break;
                    case "depth":
                        extD = Math.Round(solved.Value, 2);
                        if (allowGeometryWrites) Geometry.ExternalDepthCm = extD;
                        break;
                }

                if (allowGeometryWrites) Geometry.Specified = true;
            }

            double sideW = Geometry.SideWallCm;
            double topBottomWall = Geometry.TopBottomWallCm;
            double frontWall = Geometry.FrontWallCm;
            double backWall = Geometry.BackWallCm;
            // Internal sizes are external minus walls: 40 cm wide with 1.8 cm sides gives 36.4 cm
            // inside.
            double wInt = extW - 2.0 * sideW;
            double hInt = extH - 2.0 * topBottomWall;
            double dInt = extD - frontWall - backWall;
            double divider = DividerCm;
            // An opening's centre on a bottom or side wall as its distance from the baffle's inner
            // face: the wall's depth axis (Y on the bottom, X on a side) runs from the middle to the back.
            double DepthFromBaffleCm(string wall, double xCm, double yCm) => dInt / 2.0 + (wall == "bottom" ? yCm : xCm);
            // Depth left for air once the divider's thickness is removed; with no divider it
            // equals dInt.
            double partitionDepth = dInt - divider;
            // With a divider, the front chamber takes FrontChamberShare of that depth: 30 cm at
            // 0.4 gives 12 cm front and 18 cm rear. Without one, both chambers report the full
            // internal depth.
            double frontChamberDepth = divider > 0.0
                ? partitionDepth * FrontChamberShare
                : dInt;
            double rearChamberDepth = divider > 0.0
                ? partitionDepth - frontChamberDepth
                : dInt;
            // In a line box the "front chamber" is the line's channel gap, so depth fits use the
            // gap.
            if (LineFold is { } line) frontChamberDepth = line.ChannelGapCm;
            // Any non-positive wall or inner size clears every output and marks the input invalid.
            if (sideW <= 0 || topBottomWall <= 0 || frontWall <= 0 || backWall <= 0 || wInt <= 0 || hInt <= 0 || dInt <= 0 || partitionDepth <= 0)
            {
                BoxBuildResult = null;
                BoxBuildDepthFit = null;
                BoxBuildDriverDepthFits = null;
                BoxBuildPlacement = null;
                BoxBuildDriverPortCollisions = new();
                BoxBuildStatus = T("tools_boxbuild_status_invalid");
                return;
            }

            // Volumes are cm³/1000, giving litres. The total uses partitionDepth, so the divider's
            // thickness is excluded. Side panels span the full height × depth, top/bottom panels
            // fit between the sides, and front/back panels fit inside all four.
            BoxBuildResult = new()
            {
                ExternalWidthCm = extW,
                ExternalHeightCm = extH,
                ExternalDepthCm = extD,
                InternalWidthCm = wInt,
                InternalHeightCm = hInt,
                InternalDepthCm = dInt,
                InternalVolumeLiters = wInt * hInt * partitionDepth / 1000.0,
                DividerCm = divider,
                FrontChamberDepthCm = frontChamberDepth,
                FrontChamberLiters = divider > 0.0 ? wInt * hInt * frontChamberDepth / 1000.0 : 0.0,
                RearChamberLiters = divider > 0.0 ? wInt * hInt * rearChamberDepth / 1000.0 : 0.0,
                LeftRightWCm = extH,
                LeftRightHCm = extD,
                TopBottomWCm = wInt,
                TopBottomHCm = extD,
                FrontBackWCm = wInt,
                FrontBackHCm = hInt,
                LineSections = LineFold?.Sections ?? 0,
                LineGapCm = LineFold?.ChannelGapCm ?? 0.0,
                LineDividerLengthCm = LineFold?.DividerLengthCm ?? 0.0,
                LineRunGapsCm = LineFold?.RunGapsCm ?? Array.Empty<double>(),
                LineDividerLengthsCm = LineFold?.DividerLengthsCm ?? Array.Empty<double>(),
                LineEnd = LineFold is null ? null : AcousticsEngine.TransmissionLineEnd(
                    Geometry.LineEnd, LineFold.Sections, LineFold.MouthGapCm, wInt, hInt, extD, backWall, topBottomWall),
            };
            // Status is cleared only on a writing run.
            if (allowGeometryWrites)
            {
                BoxBuildStatus = "";
            }

            // Line boxes never get a reflex port, even when a port size is set.
            bool hasPort = Geometry.PortDiameterCm > 0 && Geometry.NumberOfPorts > 0 && !IsLineBox;
            // Only a front port in a non-bandpass box is checked together with the drivers on the
            // baffle.
            bool portFitsFront = Geometry.PortWall == "front" && !IsBandpassBox;
            // Room behind the port's wall for the port tube: a bottom port uses the internal
            // height, a side port the internal width, ports on both sides half the width each, and
            // a back port the rear chamber.
            double portChamber = Geometry.PortWall switch
            {
                "bottom" => hInt,
                "side" => wInt,
                "sides" => wInt / 2.0,
                "back" => rearChamberDepth,
                _ => frontChamberDepth
            };
            double portWallThickness = Geometry.PortWall switch
            {
                "back" => backWall,
                "bottom" => topBottomWall,
                "side" or "sides" => sideW,
                _ => frontWall
            };
            // Only the tube length beyond the wall thickness needs room inside, never below zero:
            // 25 cm through a 1.8 cm wall leaves 23.2 cm.
            double portInside = Math.Max(Geometry.PortLengthCm - portWallThickness, 0.0);
            BoxBuildDepthFit = hasPort
                ? AcousticsEngine.PortDepthFit(portChamber, Geometry.PortDiameterCm, portInside)
                : null;

            var driverItems = GetBoxBuildDriverItems(true);
            BoxBuildDriverDepthFits = driverItems
                .Select(d =>
                {
                    // Items of kind "driver" must fit the front chamber depth; every other kind is
                    // measured against the rear chamber.
                    var (fits, spare) = AcousticsEngine.DriverDepthFit(d.Kind == "driver" ? frontChamberDepth : rearChamberDepth, d.DepthCm);
                    return (d.Kind, fits, spare);
                })
                .ToList();

            // Each item becomes a baffle opening carrying its kind, cutout, position fields and
            // faceplate shape.
            var driverHoles = driverItems.Select(d => new AcousticsEngine.BaffleOpening(
                d.Kind, d.CutoutDiameterCm, d.Item6, d.Item3, d.Item4,
                FaceplateOf(d.Kind).Shape, FaceplateOf(d.Kind).FlatsCm)).ToList();

            // Port group span on the wall it is cut into.
            var faceExtent = Geometry.PortWall switch
            {
                "back" => (Geometry.ExternalWidthCm, Geometry.ExternalHeightCm),
                "bottom" => (Geometry.ExternalWidthCm, Geometry.ExternalDepthCm),
                "side" or "sides" => (Geometry.ExternalDepthCm, Geometry.ExternalHeightCm),
                _ => (Geometry.ExternalWidthCm, Geometry.ExternalHeightCm)
            };
            // The front-port case checks drivers and ports on one baffle. Otherwise drivers are
            // checked alone on the baffle and ports on their own wall plane, and the two result
            // lists are joined.
            if (portFitsFront)
            {
                BoxBuildPlacement = AcousticsEngine.CheckBafflePlacement(wInt, hInt,
                    Geometry.ExternalWidthCm, Geometry.ExternalHeightCm, driverHoles,
                    hasPort ? Geometry.PortDiameterCm : 0.0, hasPort ? Geometry.PortFlangeDiameterCm : 0.0,
                    hasPort ? Geometry.NumberOfPorts : 0, Geometry.PortOffsetXCm, Geometry.PortOffsetYCm, Geometry.PortsHorizontal,
                    0.0, 0.0, FaceplateOf("port").Shape, FaceplateOf("port").FlatsCm);
            }
            else
            {
                var driverOnFront = AcousticsEngine.CheckBafflePlacement(wInt, hInt,
                Geometry.ExternalWidthCm, Geometry.ExternalHeightCm, driverHoles, 0.0, 0.0, 0,
                0.0, 0.0, Geometry.PortsHorizontal,
                0.0, 0.0, "round", 0.0);
                // Side-wall ports are shifted along X and bottom ports along Y by
                // DepthFaceShiftCm; without a port this part is empty.
                var portOnWall = hasPort
                ? AcousticsEngine.CheckBafflePlacement(Geometry.PortPlaneWidthCm, Geometry.PortPlaneHeightCm,
                    faceExtent.Item1, faceExtent.Item2, [], Geometry.PortDiameterCm, Geometry.PortFlangeDiameterCm,
                    Geometry.PortsPerWall, Geometry.PortOffsetXCm, Geometry.PortOffsetYCm, Geometry.PortsHorizontal,
                    Geometry.PortWall is "side" or "sides" ? DepthFaceShiftCm : 0.0,
                    Geometry.PortWall == "bottom" ? DepthFaceShiftCm : 0.0,
                    FaceplateOf("port").Shape, FaceplateOf("port").FlatsCm)
                : [];
                BoxBuildPlacement = driverOnFront.Concat(portOnWall).ToList();
            }

            // Reset every run; filled only when a rear port exists.
            RearPortProblems = [];
            if (HasRearPortBox && Enclosure.RearPortDiameterCm > 0)
            {
                var rearWall = RearPortWall;
                var rearBore = Enclosure.RearPortDiameterCm;
                int perRear = BoxGeometryConfig.OpeningsPerWall(rearWall, RearPortCount);
                // This holds the thickness of the wall the rear port passes through, which is
                // subtracted from its length next.
                var rearChamber = rearWall switch
                {
                    "bottom" => topBottomWall,
                    "side" or "sides" => sideW,
                    _ => backWall
                };
                var rearInside = Math.Max(RearPortLengthCm - rearChamber, 0.0);
                var faceExtentRear = rearWall switch
                {
                    "bottom" => (Geometry.ExternalWidthCm, Geometry.ExternalDepthCm),
                    "side" or "sides" => (Geometry.ExternalDepthCm, Geometry.ExternalHeightCm),
                    _ => (Geometry.ExternalWidthCm, Geometry.ExternalHeightCm)
                };
                var onWall = AcousticsEngine.CheckBafflePlacement(Geometry.RearPortPlaneWidthCm,
                    Geometry.RearPortPlaneHeightCm, faceExtentRear.Item1, faceExtentRear.Item2,
                    [], rearBore, 0.0, perRear,
                    Geometry.RearPortOffsetXCm, Geometry.RearPortOffsetYCm, true,
                    rearWall is "side" or "sides" ? DepthFaceShiftCm : 0.0,
                    rearWall == "bottom" ? DepthFaceShiftCm : 0.0,
                    "round", 0.0);
                // One message covers any rear-port opening that falls outside the wall.
                if (onWall.Any(i => !i.WithinBounds))
                {
                    RearPortProblems.Add(T("tools_boxbuild_rearport_outside"));
                }
                double rearPortChamber = rearWall switch
                {
                    "bottom" => hInt,
                    "side" => wInt,
                    "sides" => wInt / 2.0,
                    _ => rearChamberDepth
                };
                (bool Fits, double Shortage) fitsRear = AcousticsEngine.PortDepthFit(rearPortChamber, rearBore, rearInside);
                // Shortage is negated before it is shown with one decimal.
                if (!fitsRear.Fits)
                {
                    RearPortProblems.Add(T("tools_boxbuild_rearport_too_long", (-fitsRear.Shortage).ToString("0.0")));
                }
                // Back-wall ports skip the chamber check; bottom and side openings are placed
                // along the depth, so they can land in the front chamber or on the divider.
                if (rearWall != "back")
                {
                    // Each opening centre is converted to its distance from the baffle's inner
                    // face.
                    var borePositions = onWall.Select(i => DepthFromBaffleCm(rearWall, i.OffsetXCm, i.OffsetYCm));
                    // Only Front and AcrossDivider are reported; any other result adds nothing.
                    switch (AcousticsEngine.BandpassPortOpensInto(rearWall, borePositions, rearBore, frontChamberDepth, divider))
                    {
                        case AcousticsEngine.BandpassPortChamber.Front:
                            RearPortProblems.Add(T("tools_boxbuild_rearport_in_front"));
                            break;
                        case AcousticsEngine.BandpassPortChamber.AcrossDivider:
                            RearPortProblems.Add(T("tools_boxbuild_rearport_on_divider"));
                            break;
                    }
                }
                // Flags the rear port if any of its openings collides with an item of kind
                // "driver".
                if (driverItems.Where(d => d.Kind == "driver").Any(d => onWall.Any(i => i.CollidingWith.Contains(d.Kind))))
                {
                    RearPortProblems.Add(T("tools_boxbuild_rearport_hits_driver"));
                }
            }

            BandpassProblems = [];
            // In a bandpass box the main port must open into the front chamber; rear or
            // across-divider positions are reported.
            if (IsBandpassBox && hasPort)
            {
                // The depth of the port openings on their wall decides which chamber the port opens
                // into.
                var openings = PortGroupOpenings().Select(o => DepthFromBaffleCm(Geometry.PortWall, o.OffsetX, o.OffsetY));
                switch (AcousticsEngine.BandpassPortOpensInto(Geometry.PortWall, openings,
                    Geometry.PortDiameterCm, frontChamberDepth, divider))
                {
                    case AcousticsEngine.BandpassPortChamber.AcrossDivider:
                        BandpassProblems.Add(T("tools_boxbuild_bandpass_port_on_divider"));
                        break;
                    case AcousticsEngine.BandpassPortChamber.Rear:
                        // The message differs when the box also has a rear port.
                        BandpassProblems.Add(T(HasRearPortBox ? "tools_boxbuild_bandpass_port_in_rear_both" : "tools_boxbuild_bandpass_port_in_rear"));
                        break;
                }
            }

            // Port openings are computed only when a port exists.
            var portOpenings = hasPort ? PortGroupOpenings() : [];

            // Skipped for bandpass boxes. Each driver item is tested against every port opening
            // using the driver offsets from Geometry. Each colliding kind is listed once.
            BoxBuildDriverPortCollisions = hasPort && !IsBandpassBox
                ? driverItems.Where(d => portOpenings.Any(p => AcousticsEngine.OpeningsCollide(
                    d.CutoutDiameterCm, Geometry.DriverOffsetXCm, Geometry.DriverOffsetYCm,
                    p.OffsetX, p.OffsetY, Geometry.PortDiameterCm, frontWall, frontWall, FaceplateOf(d.Kind).Shape)))
                    .Select(item => item.Kind).Distinct().ToList()
                : [];

            // Rebates are checked once per kind. Drivers are recessed into the divider when one
            // exists, otherwise into the front wall. A rebate at least as deep as that wall
            // triggers a warning.
            foreach (var item in GetBoxBuildDriverItems(false).DistinctBy(i => i.Kind))
            {
                double rebate = RebateOf(item.Kind);
                double wall = divider > 0.0 && item.Kind == "driver" ? divider : frontWall;
                if (rebate > 0.0 && rebate >= wall)
                {
                    BoxBuildWarnings.Add(T("tools_boxbuild_rebate_too_deep", T("tools_boxbuild_row_" + item.Kind), rebate.ToString("0.0#"), wall.ToString("0.0#")));
                }
            }

            // Each external side longer than BoxBuildMaxSideCm gets its own warning labelled W, H
            // or D.
            foreach (var (label, value) in new[] { ("W", extW), ("H", extH), ("D", extD) })
            {
                if (value > BoxBuildMaxSideCm) BoxBuildWarnings.Add(T("tools_boxbuild_warn_max_side", label, value.ToString("0.0")));
            }
        }
        catch (Exception ex)
        {
            // Any failure clears every output so no partial result is shown.
            BoxBuildResult = null;
            BoxBuildDepthFit = null;
            BoxBuildDriverDepthFits = null;
            BoxBuildPlacement = null;
            BoxBuildDriverPortCollisions = new();
            BoxBuildStatus = T("status_calculate_error", ex.Message);
        }
    }

    /// <summary>
    /// Maps the two flags to one of four messages: none set, both set, overlap only, or
    /// out-of-bounds only.
    /// </summary>
    private string DescribeBoxBuildPlacementStatus(bool outOfBounds, bool overlapping)
    {
        if (!outOfBounds && !overlapping)
        {
            return T("tools_boxbuild_placement_ok");
        }
        if (outOfBounds && overlapping)
        {
            return T("tools_boxbuild_placement_outofbounds_overlap");
        }
        if (!outOfBounds)
        {
            return T("tools_boxbuild_placement_overlap");
        }
        return T("tools_boxbuild_placement_outofbounds");
    }
}
