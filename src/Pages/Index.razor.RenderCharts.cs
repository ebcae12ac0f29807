/*
 * Draws the current simulation results into browser chart canvases through JavaScript interop, or
 * removes them. RenderCharts reads the shared Result, the crossover, enclosure and driver
 * settings, and the chart-visibility and mini-graph selections. It turns them into configs with
 * ChartBuilder and sends each config to chartInterop.renderChart by canvas id, or calls
 * chartInterop.destroyChart for charts that should not be shown. Several branches can draw the
 * single "miniChart" canvas, each one over the last. A local flag records whether any branch drew
 * it, and the mini chart is removed at the end if none did.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : ComponentBase, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
{
    /// <summary>
    /// Rebuilds every result chart from the current Result in one pass, awaiting each interop call
    /// in turn so the canvases are updated in a fixed order.
    /// </summary>
    private async Task RenderCharts()
    {
        // With no result, every listed result canvas and the mini chart are destroyed so no stale
        // curves stay on screen.
        if (Result is null)
        {
            foreach (var canvasId in ResultChartCanvasIds)
                await JS.InvokeVoidAsync("chartInterop.destroyChart", canvasId);

            // The mini chart is destroyed separately because it is not one of the ids looped over
            // above.
            await JS.InvokeVoidAsync("chartInterop.destroyChart", "miniChart");
            return;
        }

        // Set by every branch that draws the mini chart, and read at the end to decide whether to
        // remove it.
        bool miniGraphRendered = false;

        // Returns the full SPL config and an optional mini-chart config; the mini config is null
        // when the SPL curve is not wanted on the mini chart.
        var (splConfig, splMiniConfig) = BuildSplChartConfigs();

        // The F3 frequency from the result is passed as a marker option, so the chart can draw a
        // labelled vertical line at that x value.
        if (IsChartVisible("spl"))
            await JS.InvokeVoidAsync("chartInterop.renderChart", "splChart", splConfig, new { markerX = Result.F3, markerLabel = "F3" });

        if (splMiniConfig is not null)
        {
            await JS.InvokeVoidAsync("chartInterop.renderChart", "miniChart", splMiniConfig);
            miniGraphRendered = true;
        }

        // The room charts are handled by their own methods and run before the crossover charts.
        await RenderRoomSensitivityChart();
        await RenderRoomResponseChart();

        // When the two-way crossover is off, both of its canvases are destroyed so no earlier
        // two-way plot is left behind.
        if (TwoWayCrossover.Enabled)
        {
            // The two-way maximum-output curves may be null; in that case the chart is destroyed
            // even if its visibility is on.
            if (TwoWayMolCurves is { } twoWayMolSeries)
            {
                if (IsChartVisible("twowaymol"))
                {
                    // Woofer, tweeter and summed system curves all share the main result's
                    // frequency grid as x values.
                    var twoWayMolConfig = ChartBuilder.LineConfig(
                        T("twoway_mol_chart_title"),
                        40,
                        (T("twoway_series_woofer"), "#4f8cff", Result.FrequencyHz, twoWayMolSeries.Woofer),
                        (T("twoway_series_tweeter"), "#e74c3c", Result.FrequencyHz, twoWayMolSeries.Tweeter),
                        (T("twoway_series_system"), "#2ecc71", Result.FrequencyHz, twoWayMolSeries.Combined));
                    await JS.InvokeVoidAsync("chartInterop.renderChart", "twoWayMolChart", twoWayMolConfig);
                }
                else
                    await JS.InvokeVoidAsync("chartInterop.destroyChart", "twoWayMolChart");
            }
            else
            {
                await JS.InvokeVoidAsync("chartInterop.destroyChart", "twoWayMolChart");
            }

            // The impedance chart is built even when the output curves above are missing, because
            // its data comes straight from the result and the engine.
            if (IsChartVisible("twowayimp"))
            {
                // The woofer impedance is taken from the result, while the tweeter impedance is
                // computed fresh on the same frequency grid so the two series line up point for
                // point.
                var twoWayImpSeries = new List<(string label, string color, IReadOnlyList<double> x, IReadOnlyList<double> y)>
                {
                    (T("twoway_series_woofer"), "#4f8cff", Result.FrequencyHz, Result.ImpedanceOhms),
                    (T("twoway_series_tweeter"), "#e74c3c", Result.FrequencyHz, AcousticsEngine.TweeterImpedanceOhms(Tweeter, Result.FrequencyHz))
                };
                // The engine can return null for the combined system impedance; the system series
                // is then left out and the chart shows only the two drivers.
                if (AcousticsEngine.SystemImpedanceOhms(Result, Tweeter, TwoWayCrossover, Result.FrequencyHz) is { } twoWaySystem)
                    twoWayImpSeries.Add((T("twoway_series_system"), "#2ecc71", Result.FrequencyHz, twoWaySystem.Ohms));
                // Impedance curves of compared designs are added after this design's own series.
                AddComparedDesignImpedanceSeries(twoWayImpSeries);
                var twoWayImpConfig = ChartBuilder.LineConfig(T("twoway_imp_chart_title"), twoWayImpSeries.ToArray());
                await JS.InvokeVoidAsync("chartInterop.renderChart", "twoWayImpChart", twoWayImpConfig);
            }
            else
            {
                await JS.InvokeVoidAsync("chartInterop.destroyChart", "twoWayImpChart");
            }
        }
        else
        {
            await JS.InvokeVoidAsync("chartInterop.destroyChart", "twoWayMolChart");
            await JS.InvokeVoidAsync("chartInterop.destroyChart", "twoWayImpChart");
        }

        // Same pattern as the two-way block, with a midrange series added; when disabled both
        // three-way canvases are destroyed.
        if (ThreeWayCrossover.Enabled)
        {
            if (ThreeWayMolCurves is { } threeWayMolSeries)
            {
                if (IsChartVisible("threewaymol"))
                {
                    var threeWayMolConfig = ChartBuilder.LineConfig(
                        T("threeway_mol_chart_title"),
                        40,
                        (T("threeway_series_woofer"), "#4f8cff", Result.FrequencyHz, threeWayMolSeries.Woofer),
                        (T("threeway_series_mid"), "#f5a623", Result.FrequencyHz, threeWayMolSeries.Mid),
                        (T("threeway_series_tweeter"), "#e74c3c", Result.FrequencyHz, threeWayMolSeries.Tweeter),
                        (T("threeway_series_system"), "#2ecc71", Result.FrequencyHz, threeWayMolSeries.Sum));
                    await JS.InvokeVoidAsync("chartInterop.renderChart", "threeWayMolChart", threeWayMolConfig);
                }
                else
                    await JS.InvokeVoidAsync("chartInterop.destroyChart", "threeWayMolChart");
            }
            else
            {
                await JS.InvokeVoidAsync("chartInterop.destroyChart", "threeWayMolChart");
            }

            if (IsChartVisible("threewayimp"))
            {
                // The midrange impedance depends on the effective box volume taken from the
                // enclosure settings, unlike the tweeter impedance.
                var threeWayImpSeries = new List<(string label, string color, IReadOnlyList<double> x, IReadOnlyList<double> y)>
                {
                    (T("threeway_series_woofer"), "#4f8cff", Result.FrequencyHz, Result.ImpedanceOhms),
                    (T("threeway_series_mid"), "#f5a623", Result.FrequencyHz, AcousticsEngine.MidrangeImpedanceOhms(Midrange, Result.FrequencyHz, AcousticsEngine.EffectiveBoxVolumeLiters(Enclosure))),
                    (T("threeway_series_tweeter"), "#e74c3c", Result.FrequencyHz, AcousticsEngine.TweeterImpedanceOhms(Tweeter, Result.FrequencyHz))
                };
                // The effective volume is worked out again here for the system curve; a null
                // result leaves out the system series.
                if (AcousticsEngine.SystemImpedanceOhmsThreeWay(Result, Midrange, Tweeter, ThreeWayCrossover, Result.FrequencyHz, AcousticsEngine.EffectiveBoxVolumeLiters(Enclosure)) is { } threeWaySystem)
                    threeWayImpSeries.Add((T("threeway_series_system"), "#2ecc71", Result.FrequencyHz, threeWaySystem.Ohms));
                AddComparedDesignImpedanceSeries(threeWayImpSeries);
                var threeWayImpConfig = ChartBuilder.LineConfig(T("threeway_imp_chart_title"), threeWayImpSeries.ToArray());
                await JS.InvokeVoidAsync("chartInterop.renderChart", "threeWayImpChart", threeWayImpConfig);
            }
            else
            {
                await JS.InvokeVoidAsync("chartInterop.destroyChart", "threeWayImpChart");
            }
        }
        else
        {
            await JS.InvokeVoidAsync("chartInterop.destroyChart", "threeWayMolChart");
            await JS.InvokeVoidAsync("chartInterop.destroyChart", "threeWayImpChart");
        }

        // Group delay is charted in every mode, including simplified mode.
        var gdSeries = new List<(string label, string color, IReadOnlyList<double> x, IReadOnlyList<double> y)>
        {
            (SoleSeriesLabel(T("chart_gd_series")), "#2ecc71", Result.FrequencyHz, Result.GroupDelayMs)
        };
        // Each compared design brings its own frequency grid, so its x values may differ from this
        // design's.
        foreach (var (keyLabel, color, project, comparedResult) in ComparedDesigns())
        {
            gdSeries.Add((keyLabel, color, comparedResult.FrequencyHz, comparedResult.GroupDelayMs));
        }
        var gdConfig = ChartBuilder.LineConfig(T("chart_gd_title"), gdSeries.ToArray());

        // The group-delay config is built whether or not the chart is visible; the mini chart
        // below does not use it.
        if (IsChartVisible("gd"))
            await JS.InvokeVoidAsync("chartInterop.renderChart", "gdChart", gdConfig);

        if (MiniGraphSelection == "gd")
        {
            // The mini version shows only this design's curve under its plain series label,
            // without compared designs.
            var miniGdConfig = ChartBuilder.LineConfig(T("chart_gd_title"), null, true,
                (T("chart_gd_series"), "#2ecc71", Result.FrequencyHz, Result.GroupDelayMs));
            await JS.InvokeVoidAsync("chartInterop.renderChart", "miniChart", miniGdConfig);
            miniGraphRendered = true;
        }

        // Simplified mode skips the impedance, excursion, port, driver/port and maximum-output
        // charts.
        if (!SimplifiedMode)
        {
            var impSeries = new List<(string label, string color, IReadOnlyList<double> x, IReadOnlyList<double> y)>
            {
                (SoleSeriesLabel(T("chart_imp_series")), "#ff8c42", Result.FrequencyHz, Result.ImpedanceOhms)
            };
            AddComparedDesignImpedanceSeries(impSeries);
            var impConfig = ChartBuilder.LineConfig(T("chart_imp_title"), impSeries.ToArray());

            // The single-driver impedance chart is shown only when neither multi-way crossover is
            // on; otherwise the two-way or three-way impedance chart covers impedance and this
            // canvas is destroyed.
            if (IsChartVisible("imp") && !TwoWayCrossover.Enabled && !ThreeWayCrossover.Enabled)
                await JS.InvokeVoidAsync("chartInterop.renderChart", "impChart", impConfig);
            else
                await JS.InvokeVoidAsync("chartInterop.destroyChart", "impChart");

            // The mini impedance chart ignores the crossover state and always shows this design's
            // single impedance curve.
            if (MiniGraphSelection == "imp")
            {
                var miniImpConfig = ChartBuilder.LineConfig(T("chart_imp_title"), null, true,
                    (T("chart_imp_series"), "#ff8c42", Result.FrequencyHz, Result.ImpedanceOhms));
                await JS.InvokeVoidAsync("chartInterop.renderChart", "miniChart", miniImpConfig);
                miniGraphRendered = true;
            }

            // Cone excursion at rated power, with an extra curve for the crossover case.
            var exSeries = new List<(string label, string color, IReadOnlyList<double> x, IReadOnlyList<double> y)>
            {
                (T("chart_ex_series"), "#e74c3c", Result.FrequencyHz, Result.ConeExcursionMmAtRatedPower)
            };
            if (Crossover.Enabled)
                exSeries.Add((T("chart_crossover_series"), "#17a2b8", Result.FrequencyHz, Result.ConeExcursionMmAtRatedPowerWithCrossover));
            // Xmax is drawn as a flat reference line by repeating the constant once per frequency
            // point, so it has the same length as the x values. A different label is used when
            // Xmax was assumed rather than given.
            if (Driver.Xmax > 0)
                exSeries.Add((T(Driver.XmaxAssumed ? "chart_ex_xmax_assumed_series" : "chart_ex_xmax_series"), "#95a5a6", Result.FrequencyHz, Enumerable.Repeat(Driver.Xmax, Result.FrequencyHz.Count).ToList()));
            var exConfig = ChartBuilder.LineConfig(T("chart_ex_title"), exSeries.ToArray());

            if (IsChartVisible("ex"))
                await JS.InvokeVoidAsync("chartInterop.renderChart", "exChart", exConfig);

            if (MiniGraphSelection == "ex")
            {
                // The mini excursion chart reuses the full series list, including the crossover
                // and Xmax lines.
                var miniExConfig = ChartBuilder.LineConfig(T("chart_ex_title"), null, true, exSeries.ToArray());
                await JS.InvokeVoidAsync("chartInterop.renderChart", "miniChart", miniExConfig);
                miniGraphRendered = true;
            }

            // Sealed boxes have no port, line or radiator, so this chart is skipped for them.
            if (Enclosure.Type != EnclosureType.Sealed)
            {
                bool isLine = Enclosure.Type == EnclosureType.TransmissionLine;
                bool isPassiveRadiator = Enclosure.IsPassiveRadiator;
                // Transmission line takes priority over passive radiator when the title and series
                // keys are chosen.
                string portTitleKey = isLine ? "chart_line_title" : isPassiveRadiator ? "chart_pr_title" : "chart_port_title";
                // For a passive radiator the curve is radiator excursion in mm; for a port or line
                // it is air velocity in m/s.
                var portSeries = new List<(string label, string color, IReadOnlyList<double> x, IReadOnlyList<double> y)>
                {
                    (T(isLine ? "chart_line_series" : isPassiveRadiator ? "chart_pr_series" : "chart_port_series"), "#9b59b6", Result.FrequencyHz,
                        isPassiveRadiator
                            ? Result.PassiveRadiatorExcursionMmAtRatedPower
                            : Result.PortVelocityMsAtRatedPower)
                };

                // A dual-port result is recognised by a rear-velocity list as long as the
                // frequency grid and not empty. The single series is then replaced by front and
                // rear curves. A grid of 200 points with a 200-entry rear list takes this path,
                // and an empty rear list does not.
                if (Result.RearPortVelocityMsAtRatedPower.Count == Result.FrequencyHz.Count && Result.FrequencyHz.Count > 0)
                {
                    // Clearing drops the single series that was added above, so it does not appear
                    // alongside the front and rear curves.
                    portSeries.Clear();
                    portSeries.Add((T("chart_port_front_series"), "#9b59b6", Result.FrequencyHz, Result.FrontPortVelocityMsAtRatedPower));
                    portSeries.Add((T("chart_port_rear_series"), "#e67e22", Result.FrequencyHz, Result.RearPortVelocityMsAtRatedPower));
                    if (Crossover.Enabled)
                    {
                        portSeries.Add((T("chart_port_front_crossover_series"), "#17a2b8", Result.FrequencyHz, Result.FrontPortVelocityMsAtRatedPowerWithCrossover));
                        portSeries.Add((T("chart_port_rear_crossover_series"), "#1abc9c", Result.FrequencyHz, Result.RearPortVelocityMsAtRatedPowerWithCrossover));
                    }
                }
                else if (Crossover.Enabled)
                {
                    // In the single-port case the crossover adds one curve, again excursion for a
                    // radiator or velocity otherwise.
                    portSeries.Add((T("chart_crossover_series"), "#17a2b8", Result.FrequencyHz, isPassiveRadiator ? Result.PassiveRadiatorExcursionMmAtRatedPowerWithCrossover : Result.PortVelocityMsAtRatedPowerWithCrossover));
                }

                // The radiator's Xmax line is added only when a positive value is set, using the
                // same repeat-per-point method as the driver Xmax.
                if (isPassiveRadiator && Enclosure.PassiveRadiatorXmax > 0)
                    portSeries.Add((T("chart_pr_xmax_series"), "#95a5a6", Result.FrequencyHz, Enumerable.Repeat(Enclosure.PassiveRadiatorXmax, Result.FrequencyHz.Count).ToList()));

                var portConfig = ChartBuilder.LineConfig(T(portTitleKey), portSeries.ToArray());

                if (IsChartVisible("port"))
                    await JS.InvokeVoidAsync("chartInterop.renderChart", "portChart", portConfig);

                if (MiniGraphSelection == "port")
                {
                    // The mini port chart shares the full series list and title with the main port
                    // chart.
                    var miniPortConfig = ChartBuilder.LineConfig(T(portTitleKey), null, true, portSeries.ToArray());
                    await JS.InvokeVoidAsync("chartInterop.renderChart", "miniChart", miniPortConfig);
                    miniGraphRendered = true;
                }
            }

            // The driver and port breakdown only applies to vented, transmission-line and
            // passive-radiator boxes; other non-sealed types get the port chart above but not this
            // one.
            if (Enclosure.Type == EnclosureType.Vented || Enclosure.Type == EnclosureType.TransmissionLine || Enclosure.IsPassiveRadiator)
            {
                bool isPassiveRadiator = Enclosure.IsPassiveRadiator;
                var portTitleKey = T(isPassiveRadiator ? "chart_driverpr_spl_title" : "chart_driverport_spl_title");
                var driverPortPhaseTitle = T(isPassiveRadiator ? "chart_driverpr_phase_title" : "chart_driverport_phase_title");
                var portOnlyLabel = T(isPassiveRadiator ? "chart_driverpr_spl_pr_series" : "chart_driverport_spl_port_series");
                var portPhaseLabel = T(isPassiveRadiator ? "chart_driverpr_phase_pr_series" : "chart_driverport_phase_port_series");
                // The SPL breakdown plots driver-only, port-only and summed free-field levels on
                // one set of axes.
                var driverPortSplConfig = ChartBuilder.LineConfig(
                    portTitleKey,
                    true,
                    (T("chart_driverport_spl_driver_series"), "#e74c3c", Result.FrequencyHz, Result.SplDbAbsoluteDriverOnly),
                    (portOnlyLabel, "#9b59b6", Result.FrequencyHz, Result.SplDbAbsolutePortOnly),
                    (T("chart_driverport_spl_sum_series"), "#4f8cff", Result.FrequencyHz, Result.SplDbAbsoluteFreeField));
                var driverPortPhaseConfig = ChartBuilder.LineConfig(
                    driverPortPhaseTitle,
                    (T("chart_driverport_phase_driver_series"), "#e74c3c", Result.FrequencyHz, Result.DriverPhaseDeg),
                    (portPhaseLabel, "#9b59b6", Result.FrequencyHz, Result.PortPhaseDeg));

                // One visibility switch controls both the SPL and phase breakdown charts.
                if (IsChartVisible("driverport"))
                {
                    await JS.InvokeVoidAsync("chartInterop.renderChart", "driverPortSplChart", driverPortSplConfig);
                    await JS.InvokeVoidAsync("chartInterop.renderChart", "driverPortPhaseChart", driverPortPhaseConfig);
                }

                // Only one of the two breakdown variants can go on the mini chart, chosen by the
                // selection string.
                if (MiniGraphSelection == "driverportspl")
                {
                    var miniDriverPortSplConfig = ChartBuilder.LineConfig(
                        portTitleKey,
                        null,
                        true,
                        true,
                        (T("chart_driverport_spl_driver_series"), "#e74c3c", Result.FrequencyHz, Result.SplDbAbsoluteDriverOnly),
                        (portOnlyLabel, "#9b59b6", Result.FrequencyHz, Result.SplDbAbsolutePortOnly),
                        (T("chart_driverport_spl_sum_series"), "#4f8cff", Result.FrequencyHz, Result.SplDbAbsoluteFreeField));
                    await JS.InvokeVoidAsync("chartInterop.renderChart", "miniChart", miniDriverPortSplConfig);
                    miniGraphRendered = true;
                }
                else if (MiniGraphSelection == "driverportphase")
                {
                    var miniDriverPortPhaseConfig = ChartBuilder.LineConfig(
                        driverPortPhaseTitle,
                        null,
                        true,
                        (T("chart_driverport_phase_driver_series"), "#e74c3c", Result.FrequencyHz, Result.DriverPhaseDeg),
                        (portPhaseLabel, "#9b59b6", Result.FrequencyHz, Result.PortPhaseDeg));
                    await JS.InvokeVoidAsync("chartInterop.renderChart", "miniChart", miniDriverPortPhaseConfig);
                    miniGraphRendered = true;
                }
            }

            // The three limit curves get prefixed labels so they stay distinct once compared
            // designs are added.
            var molSeries = new List<(string label, string color, IReadOnlyList<double> x, IReadOnlyList<double> y)>
            {
                (PrefixedSeriesLabel(T("chart_mol_max_series")), "#4f8cff", Result.FrequencyHz, Result.MolMaxSplDb),
                (PrefixedSeriesLabel(T("chart_mol_displacement_series")), "#e74c3c", Result.FrequencyHz, Result.MolDisplacementLimitedDb),
                (PrefixedSeriesLabel(T("chart_mol_power_series")), "#ff8c42", Result.FrequencyHz, Result.MolPowerLimitedDb)
            };
            foreach (var (keyLabel, color, project, comparedResult) in ComparedDesigns())
            {
                // The maximum output of each compared design is worked out from its project and
                // result with DesignMolDb.
                molSeries.Add((keyLabel, color, comparedResult.FrequencyHz, DesignMolDb(project, comparedResult)));
            }
            // The y-axis ceiling is based on every series except the displacement-limited one,
            // picked out by reference to the result's own list. Non-finite values are ignored, so
            // infinities from that math cannot push the ceiling out.
            var couplingSeries = molSeries
                .Where(s => !ReferenceEquals(s.y, Result.MolDisplacementLimitedDb))
                .SelectMany(s => s.y)
                .Where(double.IsFinite);
            // If no finite values are left, 120 dB is assumed, which gives a ceiling of ceil(135 /
            // 10) * 10 = 140.
            double couplingPeakDb = couplingSeries.DefaultIfEmpty(120).Max();
            // Adds 15 dB of headroom, then rounds up to a multiple of 10 dB. A peak of 112 dB gives
            // ceil(127 / 10) * 10 = 130.
            double molMaxData = Math.Ceiling((couplingPeakDb + 15) / 10.0) * 10.0;
            var molConfig = ChartBuilder.LineConfigWithCeiling(T("chart_mol_title"), molMaxData, molSeries.ToArray());

            if (IsChartVisible("mol"))
                await JS.InvokeVoidAsync("chartInterop.renderChart", "molChart", molConfig);

            if (MiniGraphSelection == "mol")
            {
                // The mini maximum-output chart shows only this design's three curves in a
                // different order and uses no computed ceiling.
                var miniMolConfig = ChartBuilder.LineConfig(T("chart_mol_title"), null, true,
                    (T("chart_mol_displacement_series"), "#e74c3c", Result.FrequencyHz, Result.MolDisplacementLimitedDb),
                    (T("chart_mol_power_series"), "#ff8c42", Result.FrequencyHz, Result.MolPowerLimitedDb),
                    (T("chart_mol_max_series"), "#4f8cff", Result.FrequencyHz, Result.MolMaxSplDb));
                await JS.InvokeVoidAsync("chartInterop.renderChart", "miniChart", miniMolConfig);
                miniGraphRendered = true;
            }
        }

        // Removes the mini chart when no branch drew it, for example a port selection on a sealed
        // box, or any selection in simplified mode other than group delay.
        if (!miniGraphRendered)
            await JS.InvokeVoidAsync("chartInterop.destroyChart", "miniChart");
    }
}
