using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

public partial class AcousticsEngine
{
    #region Driver depth collision

    // True when a driver's solid footprint and a port's bore overlap inside the enclosure.
    // driverFrontCm is how far the driver's own front face recesses behind the baffle; the
    // driver's solid axial extent is [driverFrontCm, driverFrontCm + driverDepthCm].
    //
    // Only back, bottom and side ports are checked; any other wall reports no collision.
    // - back/bottom/side: width/height/depth below are internal dimensions.
    // - sides: repeats the check with the driver mirrored, so both the left and right panel are covered.

    public static bool DriverPortDepthCollision(
        double driverOffsetXCm, double driverOffsetYCm, double driverDiameterCm, double driverDepthCm, string portWall,
        double portOffsetXCm, double portOffsetYCm, double portDiameterCm, double portLengthCm,
        double internalHeightCm, double internalDepthCm, double internalWidthCm = 0, double driverFrontCm = 0)
    {
        if (portWall == "sides")
        {
            // The second call negates the driver's X offset, so one side-wall check covers both
            // panels.
            return DriverPortDepthCollision(driverOffsetXCm, driverOffsetYCm, driverDiameterCm, driverDepthCm, "side", portOffsetXCm, portOffsetYCm, portDiameterCm, portLengthCm, internalHeightCm, internalDepthCm, internalWidthCm, driverFrontCm)
                || DriverPortDepthCollision(-driverOffsetXCm, driverOffsetYCm, driverDiameterCm, driverDepthCm, "side", portOffsetXCm, portOffsetYCm, portDiameterCm, portLengthCm, internalHeightCm, internalDepthCm, internalWidthCm, driverFrontCm);
        }
        if (portWall != "back" && portWall != "bottom" && portWall != "side") return false;

        var driverRadius = driverDiameterCm / 2.0;
        var driverExtentX0 = driverOffsetXCm - driverRadius;
        var driverExtentX1 = driverOffsetXCm + driverRadius;
        var driverExtentY0 = driverOffsetYCm - driverRadius;
        var driverExtentY1 = driverOffsetYCm + driverRadius;
        var driverExtentZ0 = driverFrontCm;
        var driverExtentZ1 = driverFrontCm + driverDepthCm;

        var portRadius = portDiameterCm / 2.0;
        var portExtentX0 = portOffsetXCm - portRadius;
        var portExtentX1 = portOffsetXCm + portRadius;
        double portExtentY0, portExtentY1, portExtentZ0, portExtentZ1;
        if (portWall == "back")
        {
            // The port bore runs in from the back wall by `portLengthCm`.
            portExtentY0 = portOffsetYCm - portRadius;
            portExtentY1 = portOffsetYCm + portRadius;
            portExtentZ1 = internalDepthCm;
            portExtentZ0 = internalDepthCm - portLengthCm;
        }
        else if (portWall == "side")
        {
            // The port bore runs in from the side wall along the width axis for `portLengthCm`.
            portExtentX0 = -internalWidthCm / 2.0;
            portExtentX1 = portExtentX0 + portLengthCm;
            portExtentY0 = portOffsetYCm - portRadius;
            portExtentY1 = portOffsetYCm + portRadius;
            // For a side port, portOffsetXCm places the bore along the depth axis, measured from
            // mid-depth.
            portExtentZ0 = internalDepthCm / 2.0 + portOffsetXCm - portRadius;
            portExtentZ1 = internalDepthCm / 2.0 + portOffsetXCm + portRadius;
        }
        else
        {
            // The port bore runs bottom wall → itself, in from the bottom wall by `portLengthCm`.
            portExtentY1 = internalHeightCm / 2.0;
            portExtentY0 = portExtentY1 - portLengthCm;
            // For a bottom port, portOffsetYCm places the bore along the depth axis, while its X
            // span still comes from portOffsetXCm.
            portExtentZ0 = internalDepthCm / 2.0 + portOffsetYCm - portRadius;
            portExtentZ1 = internalDepthCm / 2.0 + portOffsetYCm + portRadius;
        }

        // Both shapes are compared as axis-aligned boxes, so the round driver and bore count as
        // their bounding squares. Touching edges also count as a collision because the tests use
        // <=.
        var xOverlap = driverExtentX0 <= portExtentX1 && portExtentX0 <= driverExtentX1;
        var yOverlap = driverExtentY0 <= portExtentY1 && portExtentY0 <= driverExtentY1;
        var zOverlap = driverExtentZ0 <= portExtentZ1 && portExtentZ0 <= driverExtentZ1;
        return xOverlap && yOverlap && zOverlap;
    }

    #endregion
    #region Driver cutout, flange & bandpass chamber estimates

    // Estimate of a tweeter's required opening: the dome diameter (from Sd, else the nominal
    // size in inches, else 1 inch) plus TweeterCutoutBeyondDomeCm, with the typical tweeter depth.
    // The depth counts as assumed when neither Sd nor size is known.
    public static (double cutoutCm, double depthCm, bool assumedDepth) TweeterCutoutEstimate(double? sdCm2, double? sizeIn)
    {
        var sdKnown = sdCm2 is > 0;
        var sizeKnown = sizeIn is > 0;
        var assumedDepth = !sdKnown && !sizeKnown;
        double domeDiameterCm = sdKnown
            ? 2.0 * Math.Sqrt(sdCm2!.Value / Math.PI)
            : (sizeKnown ? sizeIn!.Value : 1.0) * 2.54;
        return (Math.Round(domeDiameterCm + TweeterCutoutBeyondDomeCm, 1), TypicalTweeterDepthCm, assumedDepth);
    }

    // A driver's own entered cutout diameter/depth replaces the blind estimate; once a diameter
    // is stated the result no longer counts as assumed.
    public static (double cutoutCm, double depthCm, bool assumedDepth) WithStatedCutout(
        (double cutoutCm, double depthCm, bool assumedDepth) estimate, double? statedDiameterCm, double? statedDepthCm)
    {
        var stated = statedDiameterCm is > 0;
        return (
            stated ? statedDiameterCm!.Value : estimate.cutoutCm,
            statedDepthCm is > 0 ? statedDepthCm!.Value : estimate.depthCm,
            estimate.assumedDepth && !stated
        );
    }

    // A cone's opening estimate from Sd, else the nominal size, else the assumed default size
    // (which marks the diameter as assumed).
    public static (double cutoutCm, double depthCm, bool assumedDiameter) ConeCutoutEstimate(double? sdCm2, double? sizeIn, double? assumedSizeIn = null)
    {
        bool assumedDiameter = false;
        double diameterCm;
        if (sdCm2 is > 0)
        {
            // r = 1.14 × √(Sd/π)
            diameterCm = 2.28 * Math.Sqrt(sdCm2!.Value / Math.PI);
        }
        else if (sizeIn is > 0)
        {
            diameterCm = ConeCutoutPerNominalSize * sizeIn!.Value * 2.54;
        }
        else if (assumedSizeIn is > 0) // the assumed default size
        {
            diameterCm = ConeCutoutPerNominalSize * assumedSizeIn!.Value * 2.54;
            assumedDiameter = true;
        }
        else // no size data at all
        {
            // A zero cutout makes FlangeEstimateCm return 0 unless a flange is stated.
            return (0, 0, false);
        }
        diameterCm = Math.Round(diameterCm, 1);
        // Depth is taken as half the cutout diameter.
        return (diameterCm, Math.Round(diameterCm / 2.0, 1), assumedDiameter);
    }

    // An entered flange dimension wins; otherwise a tweeter's flange scales its cutout by
    // TweeterFlangePerCutout and a cone's adds ConeFlangeBeyondCutoutCm.
    public static double FlangeEstimateCm(double cutoutCm, bool tweeter, double? statedFlangeCm = null)
    {
        if (statedFlangeCm is > 0) return statedFlangeCm!.Value;
        if (cutoutCm <= 0) return 0;
        return Math.Round(tweeter ? cutoutCm * TweeterFlangePerCutout : cutoutCm + ConeFlangeBeyondCutoutCm, 1);
    }

    #endregion
    
    #region Port chamber relink

    // Where a bandpass port's sites on one wall open, judged by each site's centre distance from
    // the baffle and the bore radius. Back ports open into the rear chamber; walls other than
    // bottom/side open into the front chamber. The deepest result over all sites applies to the
    // whole wall.
    public static BandpassPortChamber BandpassPortOpensInto(
        string portWall, IEnumerable<double> centresFromBaffleCm, double portDiameterCm, double frontChamberDepthCm, double dividerCm)
    {
        if (portWall == "back") return BandpassPortChamber.Rear;
        bool verticalWall = portWall == "bottom" || portWall == "side" || portWall == "sides";
        if (!verticalWall) return BandpassPortChamber.Front;

        double portRadiusCm = portDiameterCm / 2.0;
        var worst = BandpassPortChamber.Front;
        foreach (var centre in centresFromBaffleCm)
        {
            // A site is Rear only when the bore's near edge clears the divider. It is AcrossDivider when
            // the far edge passes the front chamber depth. Example: front 20, divider 1.8,
            // diameter 10: centre 27 is Rear (22 ≥ 21.8), centre 17 is AcrossDivider (22 > 20), and
            // centre 15 is Front (20 is not > 20).
            var chamber = centre - portRadiusCm >= frontChamberDepthCm + dividerCm
                ? BandpassPortChamber.Rear
                : (centre + portRadiusCm > frontChamberDepthCm ? BandpassPortChamber.AcrossDivider : BandpassPortChamber.Front);
            // Picking the deepest chamber compares the enum's underlying values, so this depends
            // on Front < AcrossDivider < Rear. With no sites at all the result stays Front.
            if (chamber > worst) worst = chamber;
        }
        return worst;
    }

    // The middle wall's depth (distance from the baffle) for an augmented rear chamber.
    public static double RearChamberMiddleCm(double frontChamberDepthCm, double dividerCm) =>
        (frontChamberDepthCm + dividerCm) / 2.0;

    #endregion
    
    #region Transmission line end layout

    // Lays out the end of a transmission line as an 'edge', a 'slot' or a 'panel' opening. An odd
    // number of sections reverses the run direction.
    public static TransmissionLineEndLayout TransmissionLineEnd(
        string end, int sections, double mouthGapCm, double internalWidthCm, double internalHeightCm,
        double externalDepthCm, double backWallCm, double topBottomWallCm)
    {
        // A negative odd count leaves -1 here, so it counts as not reversed.
        bool reversed = sections % 2 == 1;
        double runDirection = reversed ? 1 : -1;
        double requiredAreaCm2 = Math.Max(mouthGapCm, 0) * Math.Max(internalWidthCm, 0);

        switch (end)
        {
            case "slot":
            {
                double slotWidthCm = internalWidthCm - 3;
                double slotHeightCm = slotWidthCm > 0 ? requiredAreaCm2 / slotWidthCm : 0;
                bool feasible = slotWidthCm > 0 && slotHeightCm + 3 <= internalHeightCm;
                // Moves the slot toward the end that runDirection points at, keeping
                // BoxBuildBaffleMarginCm from the wall. Example: gap 6 and width 30 need 180 cm²,
                // so the slot is 27 wide and about 6.67 high.
                double slotOffCm = runDirection * (internalHeightCm / 2.0 - BoxBuildBaffleMarginCm - slotHeightCm / 2.0);
                return new TransmissionLineEndLayout("slot", reversed, internalHeightCm, 0, externalDepthCm,
                    Math.Max(slotWidthCm, 0), slotHeightCm, slotOffCm, requiredAreaCm2, feasible);
            }
            case "panel":
            {
                double paddedHeightCm = internalHeightCm + topBottomWallCm;
                double runOffCm = runDirection * topBottomWallCm / 2.0;
                // The floating panel stops one mouth gap short of the back wall and never goes
                // below zero.
                double floaterDepthCm = Math.Max(externalDepthCm - backWallCm - mouthGapCm, 0);
                return new TransmissionLineEndLayout("panel", sections % 2 == 1, paddedHeightCm, runOffCm, floaterDepthCm,
                    0, 0, 0, requiredAreaCm2, true);
            }
            default:
            {
                double runHeightCm = Math.Max(internalHeightCm - mouthGapCm, 0);
                // The run shifts away from the mouth by half the gap. Height 40 with gap 6 leaves
                // a 34 cm run offset by 3.
                double runOffCm = -runDirection * mouthGapCm / 2.0;
                return new TransmissionLineEndLayout("edge", reversed, runHeightCm, runOffCm, externalDepthCm,
                    0, 0, 0, requiredAreaCm2, true);
            }
        }
    }

    #endregion

    #region Folded line layout

    // Accordion fold of the line into a number of sections, a divider apart. Each section's gap is
    // the line's (tapered) area divided by the internal width; returns null when the inputs are
    // invalid or a section's height can't exceed twice the widest gap.
    public static TransmissionLineFold? FoldTransmissionLine(
        double lineLengthCm, double lineAreaCm2, double internalWidthCm, int sections, double dividerCm,
        double mouthAreaCm2 = 0)
    {
        if (lineLengthCm <= 0 || lineAreaCm2 <= 0 || internalWidthCm <= 0 || sections < 1 || dividerCm < 0)
            return null;

        double taper = mouthAreaCm2 > 0 ? mouthAreaCm2 / lineAreaCm2 : 1.0;
        var gaps = Enumerable.Range(0, sections)
            .Select(k => lineAreaCm2 * TaperAreaFactor(taper, (k + 0.5) / sections) / internalWidthCm)
            .ToList();
        double minimumStackedHeightCm = 2 * gaps.Max();
        // Example: 200 cm of line in 4 sections with a 2 cm divider gives (200 − 6) / 4 = 48.5 cm
        // per section.
        double foldedHeightCm = (lineLengthCm - (sections - 1) * dividerCm) / sections;
        // Rejects non-finite results before any layout values are built from them.
        if (gaps.Any(g => !double.IsFinite(g)) ||
            !double.IsFinite(foldedHeightCm) || foldedHeightCm <= minimumStackedHeightCm)
            return null;
        var hopsCm = Enumerable.Range(1, sections - 1)
            .Select(k => foldedHeightCm - (gaps[k - 1] + gaps[k]) / 2.0)
            .ToList();
        return new TransmissionLineFold(sections, gaps[0], foldedHeightCm,
            gaps.Sum() + (sections - 1) * dividerCm, hopsCm.Count > 0 ? hopsCm[0] : foldedHeightCm - gaps[0], gaps, hopsCm);
    }

    #endregion

    private static bool FootprintIsUsable(RoomGainConfig? roomGain) =>
        roomGain?.Polygon is { } polygon && polygon.Vertices.Count >= 3;

    #region Datasheet – simplified mode

    public static SpeakerBoxDesigner.Models.Driver SynthesizeSimplifiedDriver(string name, double fs, double qts, double vasLiters) => new()
    {
        Name = name,
        Fs = fs, Qts = qts, Qes = 2.0 * Math.Max(qts, 1e-6), Qms = 2.0 * Math.Max(qts, 1e-6),
        Vas = vasLiters,
        Re = 4, Le = 0,
        Sd = SimplifiedModeSd,
        Xmax = 0,
        Pe = 0,
    };

    #endregion
}
