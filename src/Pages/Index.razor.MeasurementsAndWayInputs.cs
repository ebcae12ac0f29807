using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Pages
{
    public partial class Index
    {
        // ===== Imported measurements =====

        private (IReadOnlyList<double> FrequencyHz, IReadOnlyList<double> LevelDb, double SmoothingFraction)? AbsoluteModelCurveForChart()
        {
            if (Result == null) return null;
            // With overlays on the room chart, the model is the current room's computed
            // response when that room has one.
            if (MeasurementOverlaysOnRoomChart && RoomResponseResults.Count > 0)
            {
                // Matched by identity, so a room with equal settings but another instance does not
                // count.
                int idx = RoomResponseResults.FindIndex(x => ReferenceEquals(x.Item2, CurrentRoom));
                // A room with no computed levels falls through to the free-field curve.
                if (idx >= 0 && RoomResponseResults[idx].Item4.Count > 0)
                {
                    var sel = RoomResponseResults[idx];
                    // Room curves use the SPL smoothing setting, the free-field curve the result's
                    // own.
                    return (sel.Item3, sel.Item4, SplSmoothingFractionOfOctave);
                }
            }
            // Otherwise the current design's free-field response.
            return (Result.FrequencyHz, DesignFreeFieldSplForChartDb(CurrentProject, Result, true), ResultSmoothingFraction);
        }

        private void AutoAlignMeasurement(ImportedMeasurement measurement)
        {
            // Align the measurement to the model: the median level difference over the
            // frequencies both curves cover becomes the measurement's offset.
            if (AbsoluteModelCurveForChart() is not { } model || measurement.FrequencyHz.Count < 2) return;
            var (modelFreqs, modelDb, smoothing) = model;
            if (modelFreqs.Count == 0) return;

            double fMin = measurement.FrequencyHz[0];
            double fMax = measurement.FrequencyHz[^1];
            // Levels come without OffsetDb, so the median is the full offset, not a change to the
            // current one, and aligning twice gives the same value.
            var levels = MeasurementLevelsForChart(measurement, smoothing);
            var diffs = new List<double>();
            for (int i = 0; i < modelFreqs.Count && i < modelDb.Count; i++)
            {
                double f = modelFreqs[i];
                // Model points outside the measurement's span are skipped, because
                // MeasurementLevelAt holds the end level flat there and would bias the median.
                if (!double.IsFinite(f) || f < fMin || f > fMax || !double.IsFinite(modelDb[i])) continue;
                double measured = MeasurementLevelAt(measurement, levels, f);
                if (double.IsFinite(measured)) diffs.Add(modelDb[i] - measured);
            }
            if (diffs.Count == 0) return;

            diffs.Sort();
            // The median ignores single peaks and dips, e.g. differences {1, 2, 10} give 2 and {1,
            // 2, 3, 10} give 2.5.
            double median = diffs.Count % 2 == 1
                ? diffs[diffs.Count / 2]
                : 0.5 * (diffs[diffs.Count / 2 - 1] + diffs[diffs.Count / 2]);
            // Rounded to 0.1 dB, e.g. a median of 2.46 stores 2.5.
            SetMeasurementOffset(measurement, Math.Round(median, 1));
        }

        // ===== Per-measurement trim controls (Offset / Align / Remove) =====

        private IReadOnlyList<double> MeasurementLevelsForChart(ImportedMeasurement measurement, double smoothingFraction)
        {
            double fraction = smoothingFraction;
            if (fraction == 0.0) return measurement.LevelDb;
            // The cache is keyed on the fraction alone, so whatever replaces LevelDb or
            // FrequencyHz must also reset SmoothedLevelDb.
            if (measurement.SmoothedLevelDb != null && measurement.SmoothedFraction == fraction)
                return measurement.SmoothedLevelDb;

            var freqs = measurement.FrequencyHz;
            var src = measurement.LevelDb;
            var smoothed = AcousticsEngine.ApplySplSmoothing(freqs, src, fraction);
            measurement.SmoothedLevelDb = smoothed;
            measurement.SmoothedFraction = fraction;
            return smoothed;
        }

        /// <summary>Fixup counter (coded-outcome)</summary>
        private int MeasurementValidAboveFixups { get => Workspace.Results.MeasurementValidAboveFixups; set => Workspace.Results.MeasurementValidAboveFixups = value; }

        private void OnMeasurementUseAsFreeFieldChanged(ImportedMeasurement measurement, ChangeEventArgs e)
        {
            // Any value other than a true bool counts as false.
            measurement.UseAsFreeField = e.Value is bool b && b;
            _pendingChartsRender = true;
        }
        private void OnMeasurementValidAboveChanged(ImportedMeasurement measurement, ChangeEventArgs e)
        {
            string? raw = e.Value?.ToString();
            // Blank input stores 0 and counts as a fixup.
            if (string.IsNullOrWhiteSpace(raw))
            {
                // Empty → 0; restore at once.
                measurement.ValidAboveHz = 0;
                MeasurementValidAboveFixups++;
                _pendingChartsRender = true;
                return;
            }
            // Invariant culture: "1.5" parses on any locale and "1,5" fails.
            if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double hz) || !double.IsFinite(hz))
            {
                // Non-numeric / no value → don't reflect string; count
                MeasurementValidAboveFixups++;
                // The previous value stays and no chart render is requested.
                return;
            }
            // Kept within 0..20000 Hz, e.g. 25000 stores 20000 and -50 stores 0; a clamped entry
            // also counts as a fixup.
            double clamped = Math.Clamp(hz, 0, 20000);
            if (clamped != hz) MeasurementValidAboveFixups++;
            measurement.ValidAboveHz = clamped;
            _pendingChartsRender = true;
        }

        /// <summary>Interpolates (on the measurement's own curve) the level at a frequency.</summary>
        private static double MeasurementLevelAt(ImportedMeasurement measurement, IReadOnlyList<double> levels, double atHz)
        {
            var freqs = measurement.FrequencyHz;
            // Last index valid in both lists, so a level list shorter than the frequencies is
            // never overrun.
            int hi = Math.Min(freqs.Count, levels.Count) - 1;
            int lo = 0;
            // With no usable points the result is NaN, which callers drop through their IsFinite
            // checks.
            if (hi < 0) return double.NaN;
            // Outside the measured span the end level is returned unchanged, so the curve extends
            // flat.
            if (atHz <= freqs[lo]) return levels[lo];
            if (atHz >= freqs[hi]) return levels[hi];
            // Binary search needs FrequencyHz ascending; it keeps freqs[lo] <= atHz < freqs[hi]
            // until the two indices are adjacent.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (freqs[mid] <= atHz) lo = mid; else hi = mid;
            }
            return InterpolateDbAtLogF(freqs[lo], levels[lo], freqs[hi], levels[hi], atHz);
        }

        private void RemoveMeasurement(ImportedMeasurement measurement)
        {
            ImportedMeasurements.Remove(measurement);
            MeasurementImportStatus = "";
            _pendingChartsRender = true;
        }

        private void ClearMeasurements()
        {
            ImportedMeasurements.Clear();
            MeasurementImportStatus = "";
            _pendingChartsRender = true;
        }

        private void AddMeasurementOverlays(
            List<(string Label, string Color, IReadOnlyList<double> FrequencyHz, IReadOnlyList<double> LevelDb)> series,
            IReadOnlyList<double>? modelFreqs,
            double smoothingFraction)
        {
            if (modelFreqs == null || modelFreqs.Count < 2) return;
            double modelMin = modelFreqs[0], modelMax = modelFreqs[^1];
            foreach (var m in ImportedMeasurements)
            {
                if (!m.Visible || m.FrequencyHz.Count < 2) continue;
                int n = m.FrequencyHz.Count;
                int i0 = 0;
                while (i0 < n && m.FrequencyHz[i0] < modelMin) i0++;
                int i1 = n - 1;
                while (i1 >= 0 && m.FrequencyHz[i1] > modelMax) i1--;
                // Every point lies below modelMin or every point lies above modelMax, so nothing
                // overlaps the model.
                if (i0 >= n || i1 < 0) continue;

                var outF = new List<double>(Math.Max(2, i1 - i0 + 3));
                var outL = new List<double>(outF.Capacity);
                // The offset is added after interpolation; interpolation is linear in dB, so
                // adding it before would give the same numbers.
                double off = m.OffsetDb;
                // Interpolate the user-facing curve, NOT raw data — offset and any
                // smoothing commute with interpolation, so the plotted line matches
                // anything computed from the same curves.
                var displayed = MeasurementLevelsForChart(m, smoothingFraction);
                if (displayed.Count != m.FrequencyHz.Count) continue; // defensive
                // Points lie below the model range, so a point interpolated exactly at modelMin
                // makes the overlay start at the chart edge and not at the first inner point.
                if (i0 > 0)
                {
                    outF.Add(modelMin);
                    outL.Add(InterpolateDbAtLogF(m.FrequencyHz[i0 - 1], displayed[i0 - 1],
                                                 m.FrequencyHz[i0], displayed[i0], modelMin) + off);
                }
                for (int i = i0; i <= i1; i++) { outF.Add(m.FrequencyHz[i]); outL.Add(displayed[i] + off); }
                // Same at the top end: a point interpolated at modelMax closes the line at the
                // chart edge.
                if (i1 < n - 1)
                {
                    outF.Add(modelMax);
                    outL.Add(InterpolateDbAtLogF(m.FrequencyHz[i1], displayed[i1],
                                                 m.FrequencyHz[i1 + 1], displayed[i1 + 1], modelMax) + off);
                }
                if (outF.Count < 2) continue;
                // Offsets under 0.005 dB keep the bare label; others show the sign, e.g. 2.5 gives
                // "(+2.5 dB)" and -1.25 gives "(-1.25 dB)".
                var name = Math.Abs(off) < 0.005 ? m.Label : $"{m.Label} ({off.ToString("+0.##;-0.##", System.Globalization.CultureInfo.InvariantCulture)} dB)";
                series.Add((name, m.Color, outF, outL));
            }
        }

        /// <summary>
        /// True when a non-woofer way is placed on the baffle — explicit cutout AND a
        /// position different from the woofer's — so its acoustic offset is in effect.
        /// </summary>
        private static bool WayIsPlacedOnTheBaffle(BoxGeometryConfig geometry, double wayCutoutDiameterCm, double wayXCm, double wayYCm)
        {
            if (!geometry.Specified || geometry.CutoutDiameterCm <= 0 || wayCutoutDiameterCm <= 0)
                return false;
            // Exact comparison: a cutout at the woofer's own position counts as not placed and
            // derives no offset.
            return wayXCm != geometry.DriverOffsetXCm || wayYCm != geometry.DriverOffsetYCm;
        }

        /// <summary>
        /// Acoustic-center path difference in cm for a driver at (wayBaffleXCm,
        /// wayBaffleYCm) relative to the woofer, along speaker→listener.
        /// Null when the way isn't placed on the baffle (on-axis ways derive nothing).
        /// </summary>
        private double? DerivedWayPathDifferenceCm(SpeakerProject design, double wayCutoutDiameterCm, double wayBaffleXCm, double wayBaffleYCm, RoomAdvancedPlacementConfig? placement = null)
        {
            var geometry = design.BoxGeometry;
            if (!WayIsPlacedOnTheBaffle(geometry, wayCutoutDiameterCm, wayBaffleXCm, wayBaffleYCm))
                return null;

            // Without an explicit placement, the design's placement in the current room is used.
            placement ??= EffectivePlacementFor(design);
            // With the ways folded into one acoustic center there is no path difference.
            if (placement.WaysFromOnePoint)
                return 0;
            return AcousticsEngine.AcousticCenterPathDifferenceCm(
                geometry.DriverOffsetXCm, geometry.DriverOffsetYCm,
                wayBaffleXCm, wayBaffleYCm,
                placement.SpeakerXCm, placement.SpeakerYCm, placement.SpeakerZCm,
                placement.ListenerXCm, placement.ListenerYCm, placement.ListenerZCm,
                placement.Aiming == SpeakerAiming.TowardListener);
        }

        /// <summary>
        /// Woofer splice delta between the measured woofer curve and the simulated
        /// free-field response; null without a measured curve.
        /// </summary>
        private static List<double>? WooferSpliceDb(SimulationResult result, MeasuredCurve? measured, double spliceHz) =>
            measured is { }
                ? AcousticsEngine.WooferSpliceDeltaDb(measured, spliceHz, result.FrequencyHz, result.SplDbAbsoluteFreeField)
                : null;

        /// <summary>
        /// The two-way inputs as the pipeline sees them: a tweeter whose measured curve
        /// already includes its baffle step gets no analytic baffle-step correction on top.
        /// </summary>
        private TwoWayInputs ResolvedTwoWay(SpeakerProject design, SpeakerRoomCrossoverConfig? slotCrossoverOverride = null, RoomAdvancedPlacementConfig? placement = null)
        {
            var tweeterMeasured = design.Tweeter.MeasuredResponse;
            // A tweeter curve measured with its baffle step gets no baffle-step function, or the
            // step would count twice.
            var bsl = tweeterMeasured is { IncludesBaffleStep: true }
                ? null
                : BuildMemoisedBaffleStepFunction(design, DirectivityProfile.ResolveTweeterSdCm2(design.Tweeter.Sd, design.Tweeter.SizeIn), "tweeter");
            // The slot's crossover config when given, else the design's room crossover.
            var roomCrossover = BuildRoomCrossoverFunction(slotCrossoverOverride ?? RoomCrossoverForDesign(design));
            var cx = design.TwoWayCrossover;
            // Splice frequency comes from the design setting together with the crossover
            // frequency; the three-way uses the low-mid crossover.
            double spliceHz = AcousticsEngine.WooferSpliceHzFor(design.WooferSpliceHz, cx.FrequencyHz);
            // Delay is matched off the cutouts' derived acoustic offset plus the user's trim.
            double? derivedOffsetCm = DerivedWayPathDifferenceCm(design, design.BoxGeometry.TweeterCutoutDiameterCm,
                design.BoxGeometry.TweeterOffsetXCm, design.BoxGeometry.TweeterOffsetYCm, placement);
            double trim = cx.TweeterDelayOffsetCm;
            // No placed tweeter cutout, no trim -> the filter's own path difference stays.
            if (!derivedOffsetCm.HasValue && trim == 0)
                return new(cx, bsl, roomCrossover, design.WooferMeasuredResponse, spliceHz);
            // The folded offset goes on the clone, not on design.TwoWayCrossover.
            var folded = cx.Clone();
            // Derived offset replaces the stored one and the trim adds on top, e.g. derived 3.2
            // with trim 0.5 gives 3.7; not derived, stored 2.0, trim -0.5 gives 1.5.
            folded.DriverOffsetCm = (derivedOffsetCm ?? cx.DriverOffsetCm) + trim;
            return new(folded, bsl, roomCrossover, design.WooferMeasuredResponse, spliceHz);
        }

        /// <summary>Three-way counterpart of <see cref="ResolvedTwoWay(SpeakerProject, SpeakerRoomCrossoverConfig?, RoomAdvancedPlacementConfig?)"/> — see that overload's comment.</summary>
        private ThreeWayInputs ResolvedThreeWay(SpeakerProject design, SpeakerRoomCrossoverConfig? slotCrossoverOverride = null, RoomAdvancedPlacementConfig? placement = null)
        {
            var midMeasured = design.Midrange.MeasuredResponse;
            // The midrange resolves its area as a cone, the tweeter through the tweeter resolver.
            var midBsl = midMeasured is { IncludesBaffleStep: true }
                ? null
                : BuildMemoisedBaffleStepFunction(design, DirectivityProfile.ResolveConeSdCm2(design.Midrange.Sd, design.Midrange.SizeIn, 52), "midrange");
            var tweeterMeasured = design.Tweeter.MeasuredResponse;
            var twtBsl = tweeterMeasured is { IncludesBaffleStep: true }
                ? null
                : BuildMemoisedBaffleStepFunction(design, DirectivityProfile.ResolveTweeterSdCm2(design.Tweeter.Sd, design.Tweeter.SizeIn), "tweeter");
            var roomCrossover = BuildRoomCrossoverFunction(slotCrossoverOverride ?? RoomCrossoverForDesign(design));
            var cx = design.ThreeWayCrossover;
            double spliceHz = AcousticsEngine.WooferSpliceHzFor(design.WooferSpliceHz, cx.LowMidFrequencyHz);
            // Both offsets off the cutouts' derived acoustic offsets + trims — one shared
            // derivation (DerivedThreeWayOffsetsCm).
            var (derivedMid, derivedTwt) = DerivedThreeWayOffsetsCm(design, placement);
            // DerivedThreeWayOffsetsCm returns both or neither, so mid and tweeter never mix
            // derived and stored offsets.
            bool derived = derivedMid.HasValue && derivedTwt.HasValue;
            double midTrim = cx.MidDelayOffsetCm, twtTrim = cx.TweeterDelayOffsetCm;
            if (!derived && midTrim == 0 && twtTrim == 0)
                return new(cx, midBsl, twtBsl, roomCrossover, design.WooferMeasuredResponse, spliceHz);
            var folded = cx.Clone();
            folded.MidOffsetCm = (derived ? derivedMid!.Value : cx.MidOffsetCm) + midTrim;
            folded.TweeterOffsetCm = (derived ? derivedTwt!.Value : cx.TweeterOffsetCm) + twtTrim;
            return new(folded, midBsl, twtBsl, roomCrossover, design.WooferMeasuredResponse, spliceHz);
        }

        private TwoWayInputs ResolvedTwoWay() => ResolvedTwoWay(CurrentProject, null, null);

        private ThreeWayInputs ResolvedThreeWay() => ResolvedThreeWay(CurrentProject, null, null);

        /// <summary>
        /// Tweeter path difference derived from the woofer and tweeter cutouts (cm) for the
        /// current design. Null when the tweeter isn't placed on the baffle.
        /// </summary>
        private double? DerivedTwoWayOffsetCm => DerivedWayPathDifferenceCm(
            CurrentProject,
            BoxGeometry.TweeterCutoutDiameterCm,
            BoxGeometry.TweeterOffsetXCm, BoxGeometry.TweeterOffsetYCm);

        /// <summary>
        /// Mid and tweeter path differences derived from the cutouts (cm). One shared
        /// derivation for every caller. Both null when either one isn't derivable;
        /// callers that need a usable number fall back to the config's own value per
        /// field.
        /// </summary>
        private (double? Mid, double? Tweeter) DerivedThreeWayOffsetsCm(SpeakerProject design, RoomAdvancedPlacementConfig? placement = null)
        {
            var g = design.BoxGeometry;
            var mid = DerivedWayPathDifferenceCm(design, g.MidrangeCutoutDiameterCm, g.MidrangeOffsetXCm, g.MidrangeOffsetYCm, placement);
            var tweeter = DerivedWayPathDifferenceCm(design, g.TweeterCutoutDiameterCm, g.TweeterOffsetXCm, g.TweeterOffsetYCm, placement);
            // All or nothing, so callers never pair a derived mid with a stored tweeter offset.
            if (mid.HasValue && tweeter.HasValue)
                return (mid, tweeter);
            return (null, null);
        }

        private double? DerivedThreeWayMidOffsetCm => DerivedThreeWayOffsetsCm(CurrentProject).Mid;

        private double? DerivedThreeWayTweeterOffsetCm => DerivedThreeWayOffsetsCm(CurrentProject).Tweeter;

        /// <summary>
        /// Format a derived (explicit, non-null) offset for the apply-derived button hint.
        /// </summary>
        private static string FormatOffsetCm(double? valueCm) =>
            valueCm is double v ? v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";

        /// <summary>
        /// Explains where the derived offsets come from: no box layout, a positioned
        /// room placement, or ways folded into one point.
        /// </summary>
        private string OffsetDerivationNote(params double?[] derivedCm)
        {
            // An empty list or any null value means the layout derives nothing.
            if (derivedCm.Length == 0 || !Array.TrueForAll(derivedCm, v => v.HasValue))
                return T("offset_derive_no_box");
            // Same rule as EffectivePlacementFor: with room gain off the ways fold into one point.
            return T(RoomGain.Enabled ? "offset_derive_help" : "offset_derive_one_point");
        }

        private RoomAdvancedPlacementConfig EffectivePlacement => EffectivePlacementFor(CurrentProject);

        private RoomAdvancedPlacementConfig EffectivePlacementFor(SpeakerProject design, RoomSetup? room = null, (double X, double Y, double Z)? at = null)
        {
            // The placement belongs to the room; with room gain off the ways fold into
            // one acoustic center.
            var p = (room ?? CurrentRoom).Placement.Clone();
            p.WaysFromOnePoint = !(room ?? CurrentRoom).RoomGain.Enabled;
            if (at is { } at2)
            {
                p.SpeakerXCm = at2.X;
                p.SpeakerYCm = at2.Y;
                p.SpeakerZCm = at2.Z;
            }
            // Box-relative way heights: the tweeter/mid positions derive from the
            // woofer's height + the cutout layout.
            var (midZ, twtZ) = DerivedWayHeightsCm(design, room, at?.Z);
            if (midZ is { } midZv) p.MidrangeZCm = midZv;
            if (twtZ is { } twtZv) p.TweeterZCm = twtZv;
            return p;
        }

        /// <summary>
        /// Mid/tweeter heights derived from the woofer's. Non-null ONLY when the room's
        /// driver heights come from the enclosure and the way is cut into the baffle;
        /// clamped to the room.
        /// </summary>
        private (double? MidZCm, double? TweeterZCm) DerivedWayHeightsCm(SpeakerProject design, RoomSetup? room = null, double? wooferZCm = null)
        {
            var room2 = room ?? CurrentRoom;
            // Heights follow the box only in FromEnclosure mode; otherwise the room's own way
            // heights stay.
            if (room2.Placement.DriverHeightMode != DriverHeightMode.FromEnclosure)
                return (null, null);
            var geometry = design.BoxGeometry;
            double wooferZ = wooferZCm ?? room2.Placement.SpeakerZCm;
            // A negative room height counts as 0, which clamps every derived height to the floor.
            double ceiling = Math.Max(room2.RoomGain.RoomHeightCm, 0);

            double? Resolve(double wayCutoutDiameterCm, double wayBaffleXCm, double wayBaffleYCm)
            {
                if (!WayIsPlacedOnTheBaffle(geometry, wayCutoutDiameterCm, wayBaffleXCm, wayBaffleYCm))
                    return null;
                // Height moves by the baffle Y difference, e.g. woofer Y 30, tweeter Y 10, woofer
                // at 90 cm puts the tweeter at 110 cm.
                double dy = geometry.DriverOffsetYCm - wayBaffleYCm;
                // Kept between floor and ceiling, e.g. 260 cm in a 250 cm room becomes 250.
                return Math.Clamp(wooferZ + dy, 0, ceiling);
            }

            // Each driver follows its own cutout's baffle place (null leaves the driver
            // where it is).
            return (Resolve(geometry.MidrangeCutoutDiameterCm, geometry.MidrangeOffsetXCm, geometry.MidrangeOffsetYCm),
                    Resolve(geometry.TweeterCutoutDiameterCm, geometry.TweeterOffsetXCm, geometry.TweeterOffsetYCm));
        }

        private bool PassiveMultiwayCrossoverActive => PassiveMultiwayCrossoverActiveFor(CurrentProject);

        /// <summary>
        /// Active when either multiway crossover is on and its mode is not Electronic.
        /// </summary>
        private static bool PassiveMultiwayCrossoverActiveFor(SpeakerProject design) =>
            (design.TwoWayCrossover.Enabled && design.TwoWayCrossover.Mode != CrossoverMode.Electronic) ||
            (design.ThreeWayCrossover.Enabled && design.ThreeWayCrossover.Mode != CrossoverMode.Electronic);

        private static int MaxDriversPerBoxHere => 4;

        private void OnDriversPerBoxChanged()
        {
            // Clamped to 1..4, e.g. 0 becomes 1 and 6 becomes 4; the change handler runs either
            // way.
            int normalized = Math.Clamp(Enclosure.DriversPerBox, 1, MaxDriversPerBoxHere);
            if (normalized != Enclosure.DriversPerBox)
                Enclosure.DriversPerBox = normalized;
            OnParameterChanged();
        }

        private void OnSpeakerCountChanged()
        {
            int normalized = Math.Clamp(AdvancedPlacement.SpeakerCount, 1, 4);
            if (normalized != AdvancedPlacement.SpeakerCount)
                AdvancedPlacement.SpeakerCount = normalized;
            // Designs are assigned after the count is normalised, so the assignment sees 1..4.
            EnsureSpeakerDesignsAssigned();
            OnRoomPlacementParameterChanged();
        }

        private void SetCrossoverMode(bool enableTwoWay, bool enableThreeWay)
        {
            TwoWayCrossover.Enabled = enableTwoWay;
            ThreeWayCrossover.Enabled = enableThreeWay;

            // Midrange search needs three-way; tweeter search is kept in either multiway mode.
            if (DriverSearchRole == "mid" && !enableThreeWay)
                DriverSearchRole = "woofer";
            else if (DriverSearchRole == "tweeter" && !enableTwoWay && !enableThreeWay)
                DriverSearchRole = "woofer";

            if (enableTwoWay || enableThreeWay)
            {
                // Multiway turns off the single Crossover and widens the sweep to 20 kHz;
                // smoothing is normalised after, since it depends on the sweep range.
                Crossover.Enabled = false;
                SweepFMaxHz = 20000;
                NormalizeSmoothingForSweepRange();
            }
            OnParameterChanged();
        }

        /// <summary>
        /// Computes the two-way curves for a simulated result. With includePlacement,
        /// each point carries the placement's in-room delta (absolute minus free-field
        /// SPL plus the listener distance attenuation); otherwise the delta is zero.
        /// </summary>
        private static (List<double>, List<double>, List<double>) ComputeTwoWayCurves(SimulationResult result, TweeterConfig tweeter, TwoWayInputs inputs, EnclosureConfig enclosure, bool includePlacement)
        {
            _ = inputs.Crossover;
            var sd = result.FrequencyHz;
            var placementDelta = new List<double>(sd.Count);
            // Each delta is absolute minus free-field plus distance attenuation, e.g. 88 - 85 + 6
            // = 9 dB; the three lists must be at least as long as FrequencyHz.
            for (int i = 0; i < sd.Count; i++)
                placementDelta.Add(includePlacement
                    ? result.SplDbAbsolute[i] - result.SplDbAbsoluteFreeField[i] + result.ListenerDistanceAttenuationDb[i]
                    : 0.0);
            return ComputeTwoWayCurvesAtExtra(result, tweeter, inputs, enclosure,
                placementDelta, includePlacement);
        }

        /// <summary>
        /// Zero when placement is excluded or the index is past the delta list.
        /// </summary>
        private static double HeightDeltaAt(List<double> delta, int i, bool include) =>
            include && i < delta.Count ? delta[i] : 0.0;
    }
}
