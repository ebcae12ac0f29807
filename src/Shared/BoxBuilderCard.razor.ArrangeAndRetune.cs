/*
 * Lays out drivers and ports on the box faces and keeps the port length matched to the box volume
 * and tuning frequency. Layout writes centre offsets into Geometry. Most edit handlers set
 * Geometry.Specified, then run the calculator, retune the port, and run the calculator again. The
 * first run supplies the volume for the retune, and the second refreshes outputs from the new
 * length. Each handler ends by raising a change callback so the parent can react.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SpeakerBoxDesigner.Shared;

public partial class BoxBuilderCard : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Places every driver, and any front ports, in one centred row along the baffle. The
    /// "horizontal" local means the row runs along the height, so its offsets go into Y.
    /// </summary>
    private void AutoArrangeBoxBuildPlacement()
    {
        bool hasPort = Geometry.PortDiameterCm > 0 && Geometry.NumberOfPorts > 0;
        double portD = hasPort ? Geometry.PortDiameterCm : 0;
        int portN = hasPort ? Geometry.NumberOfPorts : 0;
        bool portOnFront = Geometry.PortWall == "front" && !IsBandpassBox;

        var drivers = GetBoxBuildDriverItems(false);
        List<(double w, double h)> sizes = drivers.Select(d => FrontSizeOf(d.Kind, d.CutoutDiameterCm, d.FlangeDiameterCm)).ToList();
        if (portOnFront)
        {
            var portSize = FrontSizeOf("port", portD, Geometry.PortFlangeDiameterCm);
            for (int i = 0; i < portN; i++) sizes.Add(portSize);
        }

        // Gap in cm left between neighbouring items and at each end of the row.
        const double margin = 1.5;

        // Row length along the chosen axis: all item lengths plus one margin per gap.
        double MainPlanLengthSum(bool alongHeight)
        {
            double sum = 0;
            foreach (var (w, h) in sizes)
                sum += alongHeight ? h : w;
            return sum + margin * (sizes.Count - 1);
        }

        // The largest cutout (or front port diameter) plus both margins must fit the internal
        // cross dimension of the chosen layout.
        double longest = drivers.Select(d => d.CutoutDiameterCm).Append(portOnFront ? portD : 0).Max() + 2 * margin;
        bool canH = MainPlanLengthSum(true) + 2 * margin <= Geometry.ExternalHeightCm
                    && sizes.Max(z => z.w) + 2 * margin <= Geometry.ExternalWidthCm && longest <= Geometry.InternalWidthCm;
        bool canV = MainPlanLengthSum(false) + 2 * margin <= Geometry.ExternalWidthCm
                    && sizes.Max(z => z.h) + 2 * margin <= Geometry.ExternalHeightCm && longest <= Geometry.InternalHeightCm;
        // Runs the row along the height unless only the width layout fits, and also when neither
        // fits.
        bool horizontal = canH || !canV;

        double total = MainPlanLengthSum(horizontal);
        // Starts at -total/2 so the row is centred on zero. For example, lengths 10 and 20 give a
        // total of 31.5, so the centres are -10.75 and 5.75.
        double cursor = -total / 2;
        List<double> centers = new();
        foreach (var (w, h) in sizes)
        {
            double len = horizontal ? h : w;
            centers.Add(cursor + len / 2);
            cursor += len + margin;
        }

        // Front ports were appended after the drivers, so their group spans from index
        // drivers.Count to the end. The port offset is the midpoint of that span.
        double portCenterAlong = portOnFront && portN > 0
            ? (centers[drivers.Count] + centers[^1]) / 2 : 0;

        int firstDrv = -1, lastDrv = -1;
        for (int i = 0; i < drivers.Count; i++)
        {
            double offX = horizontal ? 0.0 : centers[i];
            double offY = horizontal ? centers[i] : 0.0;
            // Tweeter and midrange get their own offsets. Every other kind is treated as a main
            // driver, and only the first and last of those are tracked.
            switch (drivers[i].Kind)
            {
                case "tweeter": Geometry.TweeterOffsetXCm = offX; Geometry.TweeterOffsetYCm = offY; break;
                case "midrange": Geometry.MidrangeOffsetXCm = offX; Geometry.MidrangeOffsetYCm = offY; break;
                default:
                    if (firstDrv < 0) firstDrv = i;
                    lastDrv = i;
                    break;
            }
        }
        if (firstDrv >= 0)
        {
            double mid = (centers[firstDrv] + centers[lastDrv]) / 2;
            Geometry.DriverOffsetXCm = horizontal ? 0.0 : mid;
            Geometry.DriverOffsetYCm = horizontal ? mid : 0.0;
            // This flag is the inverse of the local: a vertical row is stored as DriversHorizontal
            // = false.
            Geometry.DriversHorizontal = !horizontal;
        }

        if (!hasPort) return;

        if (portOnFront)
        {
            if (horizontal)
            {
                Geometry.PortOffsetXCm = 0.0;
                Geometry.PortOffsetYCm = portCenterAlong;
                Geometry.PortsHorizontal = false;
            }
            else
            {
                Geometry.PortOffsetXCm = portCenterAlong;
                Geometry.PortOffsetYCm = 0.0;
                Geometry.PortsHorizontal = true;
            }
            return;
        }

        // A port on another wall is centred on that plane. The ports are stacked along its height
        // when the row fits there, and also when it fits neither way. For example, three 10 cm
        // ports make a strip of 33 cm.
        int rowN = hasPort ? Geometry.PortsPerWall : 0;
        double strip = rowN * portD + (rowN - 1) * 1.5;
        bool stackFits = strip <= Geometry.PortPlaneHeightCm;
        bool sideFits = strip <= Geometry.PortPlaneWidthCm;
        bool useStack = stackFits || !sideFits;
        Geometry.PortOffsetXCm = 0.0;
        Geometry.PortOffsetYCm = 0.0;
        Geometry.PortsHorizontal = !useStack;
    }

    private void RetunePortLength()
    {
        // Radiators have no port to tune. Without a positive diameter, port count and tuning
        // frequency, the length is left unchanged.
        if (IsRadiator) return;
        if (Geometry.PortDiameterCm <= 0 || Geometry.NumberOfPorts <= 0 || BoxBuildTuningFrequencyHz <= 0) return;
        double boxLiters = BoxBuildResult?.InternalVolumeLiters ?? BoxBuildTargetVolumeLiters;
        // A bandpass box tunes against the front chamber, falling back to the enclosure volume
        // while no chamber result exists.
        if (IsBandpassBox)
            boxLiters = BoxBuildResult is { FrontChamberLiters: > 0 } ? BoxBuildResult.FrontChamberLiters : Enclosure.BoxVolumeLiters;
        double? tuned = AcousticsEngine.RoundPortLength(boxLiters, BoxBuildTuningFrequencyHz, Geometry.PortDiameterCm, Math.Max(Geometry.NumberOfPorts, 1));
        // A null result keeps the current length. A tuned value is rounded to 0.1 cm.
        if (tuned.HasValue)
            Geometry.PortLengthCm = Math.Round(tuned.Value, 1);
    }

    private async Task PortDimensionsChanged()
    {
        // Linked ports copy their dimensions into the enclosure, with a diameter of at least 0.1
        // and a port count of at least 1.
        if (LinkedPort)
        {
            Enclosure.PortDiameterCm = Math.Max(0.1, Geometry.PortDiameterCm);
            Enclosure.NumberOfPorts = Math.Max(1, Geometry.NumberOfPorts);
        }
        Geometry.Specified = true;
        RunBoxBuildCalculator(allowGeometryWrites: true);
        RetunePortLength();
        RunBoxBuildCalculator(allowGeometryWrites: true);
        if (LinkedPort)
            await OnEnclosurePortChanged.InvokeAsync();
        else
            await OnGeometryChanged.InvokeAsync();
    }

    private async Task RunBoxBuildCalculatorAndRetunePort()
    {
        Geometry.Specified = true;
        RunBoxBuildCalculator(allowGeometryWrites: true);
        RetunePortLength();
        RunBoxBuildCalculator(allowGeometryWrites: true);
        await OnGeometryChanged.InvokeAsync();
    }

    private async Task RefreshDerivedOutputAndRetunePort()
    {
        RunBoxBuildCalculator(allowGeometryWrites: true);
        RetunePortLength();
        RunBoxBuildCalculator(allowGeometryWrites: true);
        await OnGeometryChanged.InvokeAsync();
    }

    private async Task RefreshDerivedOutputOnly()
    {
        RunBoxBuildCalculator(allowGeometryWrites: true);
        await OnGeometryChanged.InvokeAsync();
    }

    private async Task RunBoxBuildCalculatorIfCalculated()
    {
        Geometry.Specified = true;
        RunBoxBuildCalculator(allowGeometryWrites: true);
        await OnGeometryChanged.InvokeAsync();
    }

    /// <summary>
    /// Writes fresh offsets before the calculator runs, so its outputs reflect the new placement.
    /// </summary>
    private async Task OnAutoArrangeBoxBuildClicked()
    {
        Geometry.Specified = true;
        AutoArrangeBoxBuildPlacement();
        RunBoxBuildCalculator(allowGeometryWrites: true);
        await OnGeometryChanged.InvokeAsync();
    }
}
