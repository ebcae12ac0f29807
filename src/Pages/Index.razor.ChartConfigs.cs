/*
 * Builds the chart content for the designer page: line-chart configs for the SPL view, and inline
 * SVG markup for a polar directivity fan and for isobaric directivity heat maps with contour
 * lines. The polar and isobaric charts take the same driver list: the main driver, plus the
 * tweeter when either crossover is enabled and the midrange when the three-way crossover is
 * enabled. DirectivityStageLabelAndSd supplies the tweeter and midrange labels and areas. Both
 * charts evaluate AcousticsEngine.PistonDirectivityAttenuationDb over angle and frequency and
 * assemble markup in a StringBuilder. Coordinates pass through FormattableString.Invariant so
 * decimals stay dots, and user-facing labels are HTML-encoded before the markup is wrapped in a
 * MarkupString.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
{
	/// <summary>
	/// Returns the main chart config and, only when MiniGraphSelection is "spl", a mini config;
	/// otherwise the second item is null.
	/// </summary>
	private (object splConfig, object? splMiniConfig) BuildSplChartConfigs()
	{
		// Simplified mode forces the relative scale even when the absolute toggle is on.
		var useAbsolute = SplChartShowAbsolute && !SimplifiedMode;
		// Entry 0 is the primary design curve; any further entries are extra curves read as
		// (label, color, values), so Item3 is the value list.
		var freeFieldCurves = DesignFreeFieldCurvesForChartDb(CurrentProject, Result, useAbsolute, true);
		var splSeriesList = new List<(string Label, string Color, IReadOnlyList<double> X, IReadOnlyList<double> Values)>
		{
			(SoleSeriesLabel(T("chart_spl_freefield")), "#4f8cff", Result.FrequencyHz, freeFieldCurves[0].Item3)
		};
		var roomSpl = Result.SplDbAbsolute;
		var roomSplFreeField = Result.SplDbAbsoluteFreeField;
		// The room series is added only when both room arrays match the frequency axis in length,
		// so the index loop below stays aligned with the free-field curve.
		if (Workspace.Results.SplChartShowRoom && RoomAddsToSpeaker && roomSpl.Count == Result.FrequencyHz.Count && roomSplFreeField.Count == Result.FrequencyHz.Count)
		{
			var withRoom = new List<double>(Result.FrequencyHz.Count);
			for (var index = 0; index < Result.FrequencyHz.Count; index++)
				withRoom.Add(freeFieldCurves[0].Item3[index] + roomSpl[index] - roomSplFreeField[index]);
			// The full room model takes priority for the label; otherwise the key reflects which
			// simple gains are on, falling back to boundary gain.
			var roomLabelKey = RoomGain.Enabled
				? "chart_spl_with_room"
				: RoomGain.SimpleRoomGain && RoomGain.SimpleBoundaryGain
					? "chart_spl_with_both_gains"
					: RoomGain.SimpleRoomGain
						? "chart_spl_with_room_gain"
						: "chart_spl_with_boundary_gain";
			splSeriesList.Add((T(roomLabelKey), "#14b8a6", Result.FrequencyHz, withRoom));
		}
		// Snapshot taken before extra curves, compared designs and overlays are appended, so the
		// mini chart shows only the primary and room series.
		var splSeries = splSeriesList.ToArray();
		foreach (var (curveLabel, color, values) in freeFieldCurves.Skip(1))
			splSeriesList.Add((PrefixedSeriesLabel(T(curveLabel)), color, Result.FrequencyHz, values));
		AddComparedDesignSplSeries(splSeriesList, useAbsolute);
		// Measurement and prediction overlays are drawn only on the absolute scale, with the
		// current result smoothing.
		if (MeasurementOverlaysOnSpeakerChart && useAbsolute)
		{
			AddMeasurementOverlays(splSeriesList, Result.FrequencyHz, ResultSmoothingFraction);
			AddFreeFieldPredictionOverlays(splSeriesList, Result.FrequencyHz, ResultSmoothingFraction);
		}
		var splConfig = freeFieldCurves.Count > 1
			? ChartBuilder.LineConfig(useAbsolute ? T("chart_spl_title_absolute"): T("chart_spl_title"), 50, splSeriesList.ToArray())
			: ChartBuilder.LineConfig(useAbsolute ? T("chart_spl_title_absolute"): T("chart_spl_title"), null, splSeriesList.ToArray());
		// The mini chart uses a different LineConfig overload with an extra true flag and the
		// snapshot series.
		return (splConfig, MiniGraphSelection == "spl" ? ChartBuilder.LineConfig(useAbsolute ? T("chart_spl_title_absolute") : T("chart_spl_title"), null, true, splSeries) : null);
	}

	/// <summary>
	/// Returns the stage's legend label and the area used for directivity. When the stored area is
	/// not positive, the label is the localized "estimated" text, with the resolved area at one
	/// decimal place.
	/// </summary>
	private (string label, double sdCm2) DirectivityStageLabelAndSd(bool tweeter)
	{
		var entryName = tweeter ? Tweeter.Name : Midrange.Name;
		var storedSd = tweeter ? Tweeter.Sd : Midrange.Sd;
		var effectiveSd = tweeter
			? DirectivityProfile.ResolveTweeterSdCm2(Tweeter.Sd, Tweeter.SizeIn)
			: DirectivityProfile.ResolveConeSdCm2(Midrange.Sd, Midrange.SizeIn, 52);
		var label = storedSd is > 0 ? entryName : T("chart_area_estimated", entryName, effectiveSd.ToString("0.#"));
		return (label, effectiveSd);
	}

	private MarkupString BuildPolarChartMarkup()
	{
		// Radius 150 stands for 0 dB and the centre for -20 dB, so a point's radius is 150 × (dB +
		// 20) / 20; e.g. -10 dB lands at 75.
		const int angleStepDegrees = 2;
		const double centerX = 160, centerY = 178, ringMaxRadius = 150, maxDbAttenuation = 20;
		const double angularHalfWidthDegrees = 90;

		// Samples from -90° to +90° inclusive. The 1e-4 slack keeps the +90° endpoint despite
		// floating-point accumulation, giving 91 points at the 2° step and 37 at 5°.
		string PolylinePoints(Func<double, double> radiusAtAngle, double step = angleStepDegrees)
		{
			var points = new List<string>();
			for (var db = -angularHalfWidthDegrees; db <= angularHalfWidthDegrees + 1e-4; db += step)
			{
				var (px, py) = PolarPoint(db, radiusAtAngle(db));
				points.Add(FormattableString.Invariant($"{px:0.#},{py:0.#}"));
			}
			return string.Join(" ", points);
		}

		// The main driver always comes first, drawn solid (empty dash array), and uses its stored
		// area directly, without estimation.
		var drivers = new List<(string Label, string DashArray, double SdCm2)> { (Driver.Name, "", Driver.Sd) };
		if (TwoWayCrossover.Enabled || ThreeWayCrossover.Enabled)
		{
			var (twLabel, twSd) = DirectivityStageLabelAndSd(true);
			drivers.Add((twLabel, "6,3", twSd));
		}
		if (ThreeWayCrossover.Enabled)
		{
			var (mrLabel, mrSd) = DirectivityStageLabelAndSd(false);
			drivers.Add((mrLabel, "1.5,2.5", mrSd));
		}

		var frequencies = new[] { (250.0, "#4f8cff"), (500.0, "#2ecc71"), (1000.0, "#f1c40f"), (2000.0, "#ff8c42"), (4000.0, "#e74c3c"), (8000.0, "#9b59b6"), (16000.0, "#7f8c8d") };

		var svg = new StringBuilder();
		svg.Append($"<svg viewBox=\"-22 0 364 {ringMaxRadius + 55:0}\" class=\"polar-chart-svg\" role=\"img\" aria-label=\"{WebUtility.HtmlEncode(T("chart_toggle_polar"))}\">");
		// Starting the polygon at the centre before the full-radius arc closes it into a filled
		// wedge.
		svg.Append(FormattableString.Invariant($"<polygon points=\"{centerX},{centerY} {PolylinePoints(_ => ringMaxRadius, 5)}\" class=\"polar-fan-bg\" />"));
		foreach (var ringDb in new[] { -15, -10, -5, 0 })
		{
			// Grid rings at -15, -10, -5 and 0 dB get radii 37.5, 75, 112.5 and 150; labels sit
			// just off the 0° spoke at -8°.
			var r = ringMaxRadius * (ringDb + maxDbAttenuation) / maxDbAttenuation;
			svg.Append($"<polyline points=\"{PolylinePoints(_ => r, 5)}\" class=\"polar-grid-ring\" />");
			var (labelX, labelY) = PolarPoint(-8, r);
			svg.Append(FormattableString.Invariant($"<text x=\"{labelX:0.#}\" y=\"{labelY:0.#}\" class=\"polar-db-label\">{ringDb}</text>"));
		}
		// Spokes every 30° give seven lines from -90° to 90°, each labelled 15 units beyond the
		// outer ring.
		for (var angle = -angularHalfWidthDegrees; angle <= angularHalfWidthDegrees + 1e-4; angle += 30)
		{
			var (endX, endY) = PolarPoint(angle, ringMaxRadius);
			svg.Append(FormattableString.Invariant($"<line x1=\"{centerX}\" y1=\"{centerY}\" x2=\"{endX:0.#}\" y2=\"{endY:0.#}\" class=\"polar-grid-spoke\" />"));
			var (labelX, labelY) = PolarPoint(angle, ringMaxRadius + 15);
			svg.Append(FormattableString.Invariant($"<text x=\"{labelX:0.#}\" y=\"{labelY:0.#}\" class=\"polar-angle-label\">{angle:0}°</text>"));
		}
		foreach (var (driverLabel, dashArray, driverSd) in drivers)
		{
			var dashAttribute = dashArray.Length > 0 ? $" stroke-dasharray=\"{dashArray}\"" : "";
			foreach (var (freqHz, color) in frequencies)
			{
				// The absolute angle is passed, so each curve is mirror-symmetric about 0°. Colour
				// encodes frequency and the dash pattern encodes the driver.
				var curvePoints = PolylinePoints(angleDegrees => ringMaxRadius * (Services.AcousticsEngine.PistonDirectivityAttenuationDb(freqHz, Math.Abs(angleDegrees), driverSd) + maxDbAttenuation) / maxDbAttenuation);
				svg.Append(FormattableString.Invariant($"<polyline points=\"{curvePoints}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"1.6\"{dashAttribute} />"));
			}
		}
		svg.Append("</svg>");
		svg.Append("<div class=\"polar-legend\">");
		foreach (var (freqHz, color) in frequencies)
			svg.Append($"<span class=\"polar-legend-item\"><span class=\"polar-legend-swatch\" style=\"background:{color}\"></span>{FormattableString.Invariant($"{freqHz:0} Hz")}</span>");
		svg.Append("</div>");
		// The driver legend is shown only when dash styles actually distinguish several drivers.
		if (drivers.Count > 1)
		{
			svg.Append("<div class=\"polar-legend\">");
			foreach (var (driverLabel, dashArray, _) in drivers)
			{
				var dashAttribute = dashArray.Length > 0 ? $" stroke-dasharray=\"{dashArray}\"" : "";
				// Driver names are HTML-encoded because they come from driver data and may contain
				// markup characters.
				svg.Append($"<span class=\"polar-legend-item\">{FormattableString.Invariant($"<svg viewBox=\"0 0 20 8\" class=\"polar-legend-line\"><line x1=\"1\" y1=\"4\" x2=\"19\" y2=\"4\"{dashAttribute} /></svg>")}{WebUtility.HtmlEncode(driverLabel)}</span>");
			}
			svg.Append("</div>");
		}
		return new MarkupString(svg.ToString());
	}

	private MarkupString BuildIsobaricChartMarkup()
	{
		// Column 0..48 maps log-spaced from 200 Hz to 20 kHz (col 24 is 2 kHz). PixelX maps
		// columns onto x 50..458 and PixelY maps rows onto y 12..164.
		double FreqAt(int col) => 200 * Math.Pow(100, col / 48.0);
		double PixelX(double colFrac) => 50 + colFrac / 48 * 408;
		double PixelY(double rowFrac) => 12 + rowFrac / 18 * 152;

		// Linear interpolation of where the level crosses between two grid points; e.g. -2 dB to
		// -4 dB at level -3 gives t 0.5. Equal end values fall back to the midpoint to avoid
		// dividing by zero.
		static (double, double) Edge((int Col, int Row) from, (int Col, int Row) to, double fromDb, double toDb, double level)
		{
			var t = toDb == fromDb ? 0.5 : (level - fromDb) / (toDb - fromDb);
			return (from.Col + t * (to.Col - from.Col), from.Row + t * (to.Row - from.Row));
		}

		// Palette from -20 dB (dark violet) through blue, cyan, green and yellow up to 0 dB (red).
		var colorStops = new (double mm, int r, int g, int b)[]
		{
			(-20, 30, 30, 90), (-15, 40, 90, 200), (-10, 40, 170, 170), (-6, 120, 200, 80), (-3, 250, 210, 60), (0, 220, 60, 40)
		};
		// Clamps to [-20, 0] and interpolates within the first stop pair whose upper stop reaches
		// the value. For example, -8 dB falls between -10 and -6 at t 0.5, giving #50B97D.
		string ColorForDb(double mm)
		{
			mm = Math.Clamp(mm, -20, 0);
			for (var i = 0; i < colorStops.Length - 1; i++)
			{
				var (stop, stopR, stopG, stopB) = colorStops[i];
				var (nextStop, nextR, nextG, nextB) = colorStops[i + 1];
				// The second condition forces a return on the last pair, so every clamped value is
				// coloured there.
				if (mm <= nextStop || i == colorStops.Length - 2)
				{
					var t = nextStop == stop ? 0 : (mm - stop) / (nextStop - stop);
					t = Math.Clamp(t, 0, 1);
					var rr = (int)Math.Round(stopR + t * (nextR - stopR));
					var rg = (int)Math.Round(stopG + t * (nextG - stopG));
					var rb = (int)Math.Round(stopB + t * (nextB - stopB));
					return FormattableString.Invariant($"#{rr:X2}{rg:X2}{rb:X2}");
				}
			}
			var (_, lr, lg, lb) = colorStops[^1];
			return FormattableString.Invariant($"#{lr:X2}{lg:X2}{lb:X2}");
		}

		// Contour levels in dB paired with dash patterns; -3 dB is drawn solid.
		var contourLevels = new[] { (-3.0, ""), (-6.0, "5,3"), (-10.0, "2,2"), (-15.0, "1,3") };
		var drivers = new List<(string Label, double SdCm2)> { (Driver.Name, Driver.Sd) };
		if (TwoWayCrossover.Enabled || ThreeWayCrossover.Enabled)
			drivers.Add(DirectivityStageLabelAndSd(true));
		if (ThreeWayCrossover.Enabled)
			drivers.Add(DirectivityStageLabelAndSd(false));

		var svg = new StringBuilder();
		foreach (var (driverLabel, driverSd) in drivers)
		{
			// One table per driver, with 19 rows of angles (-90° to 90° in 10° steps) by 49
			// frequency columns. The cell fill and the contour pass both reuse it.
			var attenuation = new double[19][];
			for (var row = 0; row < 19; row++)
			{
				attenuation[row] = new double[49];
				var angleMag = Math.Abs(-90 + row * 10);
				for (var col = 0; col < 49; col++)
					attenuation[row][col] = Services.AcousticsEngine.PistonDirectivityAttenuationDb(FreqAt(col), angleMag, driverSd);
			}

			svg.Append("<div class=\"isobaric-panel\">");
			svg.Append($"<div class=\"isobaric-panel-title\">{WebUtility.HtmlEncode(driverLabel)}</div>");
			svg.Append(FormattableString.Invariant($"<svg viewBox=\"0 0 {480.0:0} {196.0:0}\" class=\"isobaric-chart-svg\" role=\"img\" aria-label=\"{WebUtility.HtmlEncode(T("chart_toggle_isobaric"))}\">"));
			for (var row = 0; row < 18; row++)
			{
				for (var col = 0; col < 48; col++)
				{
					// Each of the 18 × 48 cells is filled with the mean of its four corner values.
					var meanDb = (attenuation[row][col] + attenuation[row][col + 1] + attenuation[row + 1][col] + attenuation[row + 1][col + 1]) / 4;
					var x0 = PixelX(col);
					var x1 = PixelX(col + 1);
					var y0 = PixelY(row);
					var y1 = PixelY(row + 1);
					svg.Append(FormattableString.Invariant($"<rect x=\"{x0:0.##}\" y=\"{y0:0.##}\" width=\"{x1 - x0:0.##}\" height=\"{y1 - y0:0.##}\" fill=\"{ColorForDb(meanDb)}\" />"));
				}
			}
			foreach (var (level, dashArray) in contourLevels)
			{
				var dashAttribute = dashArray.Length > 0 ? FormattableString.Invariant($" stroke-dasharray=\"{dashArray}\"") : "";
				for (var row = 0; row < 18; row++)
				{
					for (var col = 0; col < 48; col++)
					{
						var tl = attenuation[row][col];
						var tr = attenuation[row][col + 1];
						var bl = attenuation[row + 1][col];
						var br = attenuation[row + 1][col + 1];
						// Marching-squares index: the bits for top-left, top-right, bottom-right
						// and bottom-left are 8, 4, 2 and 1, set when that corner is at or above
						// the level. An index of 0 or 15 means no edge crosses the level.
						var index = 0;
						if (tl >= level) index |= 8;
						if (tr >= level) index |= 4;
						if (br >= level) index |= 2;
						if (bl >= level) index |= 1;
						if (index == 0 || index == 15) continue;

						var pTl = (col, row);
						var pTr = (col + 1, row);
						var pBl = (col, row + 1);
						var pBr = (col + 1, row + 1);
						var segments = new List<((double, double) A, (double, double) B)>();
						// Each case joins the two cell edges where the level is crossed; saddle
						// cases 5 and 10 emit two separate segments.
						switch (index)
						{
							case 1: segments.Add((Edge(pTl, pBl, tl, bl, level), Edge(pBl, pBr, bl, br, level))); break;
							case 2: segments.Add((Edge(pBl, pBr, bl, br, level), Edge(pBr, pTr, br, tr, level))); break;
							case 3: segments.Add((Edge(pTl, pBl, tl, bl, level), Edge(pBr, pTr, br, tr, level))); break;
							case 4: segments.Add((Edge(pTl, pTr, tl, tr, level), Edge(pBr, pTr, br, tr, level))); break;
							case 5: segments.Add((Edge(pTl, pBl, tl, bl, level), Edge(pTl, pTr, tl, tr, level))); segments.Add((Edge(pBl, pBr, bl, br, level), Edge(pBr, pTr, br, tr, level))); break;
							case 6: segments.Add((Edge(pTl, pTr, tl, tr, level), Edge(pBl, pBr, bl, br, level))); break;
							case 7: segments.Add((Edge(pTl, pBl, tl, bl, level), Edge(pTl, pTr, tl, tr, level))); break;
							case 8: segments.Add((Edge(pTr, pTl, tr, tl, level), Edge(pTl, pBl, tl, bl, level))); break;
							case 9: segments.Add((Edge(pTr, pTl, tr, tl, level), Edge(pBl, pBr, bl, br, level))); break;
							case 10: segments.Add((Edge(pTr, pTl, tr, tl, level), Edge(pTl, pBl, tl, bl, level))); segments.Add((Edge(pBl, pBr, bl, br, level), Edge(pBr, pTr, br, tr, level))); break;
							case 11: segments.Add((Edge(pTr, pTl, tr, tl, level), Edge(pBr, pTr, br, tr, level))); break;
							case 12: segments.Add((Edge(pTl, pBl, tl, bl, level), Edge(pBr, pTr, br, tr, level))); break;
							case 13: segments.Add((Edge(pBl, pBr, bl, br, level), Edge(pBr, pTr, br, tr, level))); break;
							case 14: segments.Add((Edge(pTl, pBl, tl, bl, level), Edge(pBl, pBr, bl, br, level))); break;
						}
						foreach (var segment in segments)
						{
							var (x1, y1) = segment.A;
							var (x2, y2) = segment.B;
							// Segments are emitted as individual lines, not joined into polylines,
							// converting grid coordinates to pixels only here.
							svg.Append(FormattableString.Invariant($"<line x1=\"{PixelX(x1):0.##}\" y1=\"{PixelY(y1):0.##}\" x2=\"{PixelX(x2):0.##}\" y2=\"{PixelY(y2):0.##}\" class=\"isobaric-contour\"{dashAttribute} />"));
						}
					}
				}
			}
			foreach (var tickHz in new[] { 200.0, 500.0, 1000.0, 2000.0, 5000.0, 10000.0, 20000.0 })
			{
				// Inverse of FreqAt: 1000 Hz gives column 48·log 5 / log 100 ≈ 16.8, which is x ≈
				// 192.6.
				var colFrac = 48 * Math.Log(tickHz / 200) / Math.Log(100);
				var x = PixelX(colFrac);
				// Frequencies of 1 kHz and above are shown in k units, so 2000 reads "2k" and 500
				// reads "500".
				var label = tickHz >= 1000 ? FormattableString.Invariant($"{tickHz / 1000:0.#}k") : FormattableString.Invariant($"{tickHz:0}");
				svg.Append(FormattableString.Invariant($"<line x1=\"{x:0.##}\" y1=\"{164.0:0.##}\" x2=\"{x:0.##}\" y2=\"{168.0:0.##}\" class=\"isobaric-tick\" />"));
				svg.Append(FormattableString.Invariant($"<text x=\"{x:0.##}\" y=\"{186.0:0.##}\" class=\"isobaric-axis-label\">{label}</text>"));
			}
			foreach (var angleDegrees in new[] { -90.0, -45, 0, 45, 90 })
			{
				// Maps -90°, 0° and 90° to rows 0, 9 and 18.
				var rowFrac = (angleDegrees + 90) * 18 / 180;
				var y = PixelY(rowFrac);
				svg.Append(FormattableString.Invariant($"<line x1=\"{46.0:0.##}\" y1=\"{y:0.##}\" x2=\"{50.0:0.##}\" y2=\"{y:0.##}\" class=\"isobaric-tick\" />"));
				svg.Append(FormattableString.Invariant($"<text x=\"{43.0:0.##}\" y=\"{y:0.##}\" class=\"isobaric-axis-label isobaric-axis-label-y\">{angleDegrees:0}°</text>"));
			}
			svg.Append("</svg>");
			svg.Append("</div>");
		}

		// Shared colorbar legend below the panels (only rendered once).
		svg.Append("<div class=\"isobaric-colorbar-row\">");
		svg.Append("<svg viewBox=\"0 0 240 40\" class=\"isobaric-colorbar-svg\">");
		svg.Append("<defs><linearGradient id=\"isobaricColorbarGradient\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"0\">");
		foreach (var (stopMm, sr, sg, sb) in colorStops)
		{
			// Gradient offsets follow the same -20..0 dB range as ColorForDb, so -6 dB sits at 0.7
			// and the bar matches the cell colours.
			var offset = (stopMm + 20) / 20;
			svg.Append(FormattableString.Invariant($"<stop offset=\"{offset:0.###}\" stop-color=\"#{sr:X2}{sg:X2}{sb:X2}\" />"));
		}
		svg.Append("</linearGradient></defs>");
		svg.Append("<rect x=\"12\" y=\"2\" width=\"216\" height=\"12\" fill=\"url(#isobaricColorbarGradient)\" />");
		// Tick x is 12 + (dB + 20) / 20 × 216 across the 216-wide bar; e.g. -10 dB gives 120.
		foreach (var tickDb in new[] { -20.0, -15, -10, -6, -3, 0 })
		{
			var x = 12 + (tickDb + 20) / 20 * 216;
			svg.Append(FormattableString.Invariant($"<text x=\"{x:0.#}\" y=\"32\" class=\"isobaric-axis-label\">{tickDb:0}</text>"));
		}
		svg.Append("</svg>");
		svg.Append("</div>");
		svg.Append("<div class=\"polar-legend\">");
		// The contour legend reuses the polar legend classes, pairing each level's dash style with
		// its dB value.
		foreach (var (level, dashArray) in contourLevels)
		{
			var dashAttribute = dashArray.Length > 0 ? FormattableString.Invariant($" stroke-dasharray=\"{dashArray}\"") : "";
			svg.Append($"<span class=\"polar-legend-item\">{FormattableString.Invariant($"<svg viewBox=\"0 0 20 8\" class=\"polar-legend-line\"><line x1=\"1\" y1=\"4\" x2=\"19\" y2=\"4\"{dashAttribute} /></svg>")}{FormattableString.Invariant($"{level:0} dB")}</span>");
		}
		svg.Append("</div>");
		return new MarkupString(svg.ToString());
	}

	/// <summary>
	/// Maps each room-sensitivity label key to a fixed colour; any unlisted key gets translucent
	/// grey.
	/// </summary>
	private static string RoomSensitivityOffsetColor(string labelKey) => labelKey switch
	{
		"tools_roomsens_back" => "#e74c3c",
		"tools_roomsens_front" => "#f39c12",
		"tools_roomsens_left" => "#9b59b6",
		"tools_roomsens_right" => "#16a085",
		"tools_roomsens_above" => "#d4ac0d",
		"tools_roomsens_below" => "#e91e8c",
		_ => "rgba(150,150,150,0.6)"
	};
}
