using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

public partial class BoxBuilderCard
{
    [Parameter] public bool HasTweeter { get; set; }
    [Parameter] public bool HasMidrange { get; set; }

    /// <summary>Optional one-way sync of the simulation's port length (tuning reference).</summary>
    [Parameter] public double? SimulationPortLengthCm { get; set; }

    /// <summary>Optional one-way sync of the inferior (rear) port length.</summary>
    [Parameter] public double? SimulationRearPortLengthCm { get; set; }

    private bool HasRearPortBox => IsLinked && Enclosure.HasRearPort;

    private string RearPortWall
    {
        get
        {
            string raw = Geometry.RearPortWall;
            // Any other value, including null, is treated as the back wall.
            return raw is "bottom" or "side" or "sides" ? Geometry.RearPortWall : "back";
        }
    }

    /// <summary>
    /// At least one port, even when the enclosure count is zero or negative.
    /// </summary>
    private int RearPortCount => Math.Max(1, Enclosure.RearNumberOfPorts);

    private List<(double X, double Y)> RearPortGroupOpenings() =>
        AcousticsEngine.LayoutPortGroup(
            BoxGeometryConfig.OpeningsPerWall(RearPortWall, RearPortCount),
            Enclosure.RearPortDiameterCm,
            Geometry.RearPortOffsetXCm, Geometry.RearPortOffsetYCm, horizontal: true);

    // Switching walls on a linked card carries the rear port's position back
    // to centered along the wall (the neutral reference through the divider).
    private async Task OnRearPortWallChanged()
    {
        // Without a divider in the last build the center reference is 0.
        double centerAlong = BoxBuildResult is { DividerCm: > 0 }
            ? Math.Round(AcousticsEngine.RearChamberMiddleCm(BoxBuildResult.FrontChamberDepthCm, BoxBuildResult.DividerCm), 1)
            : 0;
        (Geometry.RearPortOffsetXCm, Geometry.RearPortOffsetYCm) = RearPortWall switch
        {
            "bottom" => (0.0, centerAlong), // span along the horizontal wall
            "side" or "sides" => (centerAlong, 0.0), // span along the vertical wall
            _ => (0.0, 0.0),
        };
        await RunBoxBuildCalculatorIfCalculated();
    }

    // Manual value, else the length that tunes the rear chamber.
    private double RearPortLengthCm
    {
        get
        {
            // Any synced value wins, including zero or negative; the computed length applies only
            // while the parameter is null.
            if (SimulationRearPortLengthCm is double rear) return rear;
            // Negated comparisons also treat NaN as unset.
            if (!HasRearPortBox || !(Enclosure.RearTuningFrequencyHz > 0)
                || !(Enclosure.RearPortDiameterCm > 0)) return 0;
            // Prefers the rear chamber volume the built layout gives, falling back to the
            // enclosure's rear volume before the first build; no result gives 0.
            return Math.Round(AcousticsEngine.RoundPortLength(
                BoxBuildResult is { RearChamberLiters: > 0 } r
                    ? r.RearChamberLiters
                    : Enclosure.RearBoxVolumeLiters,
                Enclosure.RearTuningFrequencyHz,
                Enclosure.RearPortDiameterCm, Math.Max(Enclosure.RearNumberOfPorts, 1)) ?? 0, 1);
        }
    }

    // The front-chamber depth field shows the computed layout; a typed value
    // is held until the divider is moved.
    private double FrontChamberDepthInput
    {
        get => Math.Round(BoxBuildResult?.FrontChamberDepthCm ?? 0, 1);
        set => _typedFrontChamberDepthCm = value;
    }

    // Dragging the divider: take the typed front-chamber depth, convert it
    // into a volume split keeping the total, and push it back to the
    // enclosure volumes.
    private async Task DividerMoved()
    {
        if (_typedFrontChamberDepthCm is not double typed || BoxBuildResult is not { DividerCm: > 0 } c) return;
        // The typed depth is consumed once, even when the span check below then rejects it.
        _typedFrontChamberDepthCm = null;
        double rearSpan = c.InternalDepthCm - c.DividerCm;
        // Below a 2 cm span the clamp range [1, span - 1] would be empty (Math.Clamp throws when
        // min > max), so the typed depth is dropped.
        if (rearSpan <= 2) return;
        // Example: internal depth 40, divider 1.8, so span 38.2; typed 15 gives fraction 0.3927; a
        // 30 L total splits into 11.78 L front and 18.22 L rear.
        double fraction = Math.Clamp(typed, 1.0, rearSpan - 1.0) / rearSpan;
        double total = Math.Max(Enclosure.BoxVolumeLiters, 0) + Math.Max(Enclosure.RearBoxVolumeLiters, 0);
        Enclosure.BoxVolumeLiters = Math.Round(total * fraction, 2);
        // Rear is total minus the rounded front, so the two volumes keep the total after rounding.
        Enclosure.RearBoxVolumeLiters = Math.Round(total - Enclosure.BoxVolumeLiters, 2);
        await EnclosureValueChanged();
    }

    private async Task EnclosureValueChanged()
    {
        // Keep the live shared state sane before the calculator/callbacks run,
        // even when the input is temporarily invalid during editing.
        Enclosure.TuningFrequencyHz = Math.Max(1, Enclosure.TuningFrequencyHz);
        // Floors keep the rear tuning math from dividing by zero or laying out zero ports while a
        // field is mid-edit.
        Enclosure.RearTuningFrequencyHz = Math.Max(1, Enclosure.RearTuningFrequencyHz);
        Enclosure.RearPortDiameterCm = Math.Max(0.1, Enclosure.RearPortDiameterCm);
        Enclosure.RearNumberOfPorts = Math.Max(1, Enclosure.RearNumberOfPorts);

        AdoptEnclosureInputs();
        // Run once so the retune reads the chamber sizes of the new inputs, then again with the
        // new port length.
        RunBoxBuildCalculator(true);

        // Editing a port tuning frequency in a linked card retunes its own
        // port length right away, then recalculates with the new length.
        RetunePortLength();
        RunBoxBuildCalculator(true);

        await OnEnclosurePortChanged.InvokeAsync();
    }

    private bool SizeUndimensionedCabinetToVolume()
    {
        if (Geometry.Specified || !LinkedVolume || IsLineBox || BoxBuildTargetVolumeLiters <= 0) return false;
        // A fresh default config supplies the starting external proportions that get scaled to the
        // target volume.
        var current = new BoxGeometryConfig();
        // Wall thickness per axis: two side walls across, two top/bottom walls up, and front, back
        // and any bandpass divider front to back.
        var scaled = AcousticsEngine.ScaleExternalBoxToVolume(
            2 * Geometry.SideWallCm, 2 * Geometry.TopBottomWallCm,
            Geometry.FrontWallCm + Geometry.BackWallCm + DividerCm,
            current.ExternalWidthCm, current.ExternalHeightCm, current.ExternalDepthCm,
            BoxBuildTargetVolumeLiters, PortDepthNeededCm());
        // Reports a resize only when the scaled size differs, so OnParametersSet does not raise
        // OnGeometryChanged on every render; a null result also counts as no resize.
        if (scaled is { } size && (size.Item1 != Geometry.ExternalWidthCm || size.Item2 != Geometry.ExternalHeightCm || size.Item3 != Geometry.ExternalDepthCm))
            (Geometry.ExternalWidthCm, Geometry.ExternalHeightCm, Geometry.ExternalDepthCm) = size;
        else
            return false;
        return true;
    }

    private double PortDepthNeededCm()
    {
        // only a port on the front or back wall — never radiator or bandpass
        if (!Enclosure.HasPort || IsRadiator || IsBandpassBox
            || Geometry.PortWall is not ("front" or "back")
            || Geometry.PortDiameterCm <= 0 || BoxBuildTuningFrequencyHz <= 0) return 0;
        // A length the engine cannot compute asks for no extra depth.
        if (AcousticsEngine.RoundPortLength(BoxBuildTargetVolumeLiters, BoxBuildTuningFrequencyHz,
                Geometry.PortDiameterCm, Math.Max(Geometry.NumberOfPorts, 1)) is not double raw) return 0;
        // Rounds the tube up to the next 0.1 cm and adds 0.1 cm, e.g. 23.42 becomes 23.6.
        raw = Math.Ceiling(raw * 10.0) / 10.0 + 0.1;
        double wallDepthCm = Geometry.PortWall == "back" ? Geometry.BackWallCm : Geometry.FrontWallCm;
        // The part inside the wall needs no cabinet depth; with a 1.8 cm wall, 23.6 needs 21.8 cm
        // plus the port's clearance, never less than the clearance.
        return Math.Max(raw - wallDepthCm, 0) + AcousticsEngine.PortClearanceCm(Geometry.PortDiameterCm);
    }

    private void AdoptEnclosureInputs()
    {
        // A bandpass target is the sum of both chambers; a negative rear volume adds nothing.
        if (LinkedVolume)
            BoxBuildTargetVolumeLiters = Enclosure.BoxVolumeLiters
                + (Enclosure.IsBandpass ? Math.Max(Enclosure.RearBoxVolumeLiters, 0) : 0);

        if (LinkedTuning)
            BoxBuildTuningFrequencyHz = Enclosure.TuningFrequencyHz;

        AdoptDriverCutouts();

        // Leaving radiator mode: drop the radiator's flange and go back to a
        // round faceplate, but only when this card still holds radiator dimensions.
        if (!IsRadiator)
        {
            // Also clears after a switch back from radiator mode when PortIsRadiator was already
            // cleared; a card that has never been in radiator mode (null) keeps its flange and
            // faceplate.
            if (Geometry.PortIsRadiator || _wasRadiator == true)
            {
                Geometry.PortFlangeDiameterCm = 0;
                Geometry.PortFaceplate = "round";
            }
            _wasRadiator = false;
            Geometry.PortIsRadiator = false;
        }

        // A linked port wins over radiator handling; a closed box with neither has its ports
        // cleared.
        if (LinkedPort)
        {
            Geometry.PortDiameterCm = Enclosure.PortDiameterCm;
            Geometry.NumberOfPorts = Enclosure.NumberOfPorts;
        }
        else if (IsRadiator)
            AdoptRadiatorCutouts();
        else if (Enclosure.Type is EnclosureType.Sealed)
        {
            Geometry.PortDiameterCm = 0;
            Geometry.NumberOfPorts = 0;
        }
    }

    private void AdoptDriverCutouts()
    {
        // Rebuilt on every adopt, so a way whose lookup now succeeds drops off the list.
        MissingCutoutParamKinds.Clear();
        bool filledANewCutout = false;
        // The worked-out sizes are compared per geometry: the first reading for another design's
        // geometry or a loaded session (not yet seeded by OnParametersSet) is no change.
        if (!ReferenceEquals(_seededForGeometry, Geometry)) _cutoutsSeen.Clear();

        void ApplyCutout(string kind, (double diameterCm, double depthCm, bool assumed) info,
            Func<double> getDepth, Action<double> setDepth,
            Func<double> getDiameter, Action<double> setDiameter)
        {
            // A size worked out from Sd, the nominal size or a stated cut-out is used; an
            // assumed one (or none at all) is listed as missing.
            bool found = !info.assumed && info.diameterCm > 0;
            // Recorded after the comparison, as for the radiator's Sd, so the first reading never
            // counts as a change.
            bool changed = _cutoutsSeen.TryGetValue(kind, out var seen) && seen != (info.diameterCm, info.depthCm);
            _cutoutsSeen[kind] = (info.diameterCm, info.depthCm);
            if (!found)
                MissingCutoutParamKinds.Add(kind);
            // It fills a way without a cut-out, and again when the worked-out size itself changes
            // (another driver, another Sd), so a size typed afterwards survives later adopts.
            else if (getDiameter() <= 0 || changed)
            {
                // Depth is taken only when the lookup has a positive one.
                if (info.depthCm > 0) setDepth(Math.Round(info.depthCm, 1));
                setDiameter(info.diameterCm);

                // A fresh cut-out (first arrival of a just-added way, or a cut-out
                // that had fallen back to the default) needs a home: park it on the
                // placement dots so the first calculation treats it as placed
                // instead of as a poorly positioned leftover that gets re-placed.
                filledANewCutout = true;
            }
        }

        ApplyCutout("driver", DriverCutout,
            () => Geometry.DepthCm,
            v => Geometry.DepthCm = v,
            () => Geometry.CutoutDiameterCm,
            v => Geometry.CutoutDiameterCm = v);

        if (HasTweeter)
            ApplyCutout("tweeter", TweeterCutout,
                () => Geometry.TweeterDepthCm,
                v => Geometry.TweeterDepthCm = v,
                () => Geometry.TweeterCutoutDiameterCm,
                v => Geometry.TweeterCutoutDiameterCm = v);

        if (HasMidrange)
            ApplyCutout("midrange", MidrangeCutout,
                () => Geometry.MidrangeDepthCm,
                v => Geometry.MidrangeDepthCm = v,
                () => Geometry.MidrangeCutoutDiameterCm,
                v => Geometry.MidrangeCutoutDiameterCm = v);

        // The way's FULL diameter (flange diameter or its estimate): the
        // flange is the mount's ring around the cut-out, and placement
        // counts it — it must sit between the cut-out and the wall edge.
        if (Geometry.DriverFlangeDiameterCm <= 0)
            Geometry.DriverFlangeDiameterCm = AcousticsEngine.FlangeEstimateCm(Geometry.CutoutDiameterCm, false, Driver.FlangeDiameterCm);
        // An estimate fills only an empty flange, so a typed flange diameter survives later
        // adopts.
        if (HasTweeter && Geometry.TweeterFlangeDiameterCm <= 0)
            Geometry.TweeterFlangeDiameterCm = AcousticsEngine.FlangeEstimateCm(Geometry.TweeterCutoutDiameterCm, true, Tweeter.FlangeDiameterCm);
        if (HasMidrange && Geometry.MidrangeFlangeDiameterCm <= 0)
            Geometry.MidrangeFlangeDiameterCm = AcousticsEngine.FlangeEstimateCm(Geometry.MidrangeCutoutDiameterCm, false, Midrange.FlangeDiameterCm);

        // Only a cut-out that just arrived gets the placement treatment.
        if (filledANewCutout)
            AutoArrangeBoxBuildPlacement();
    }

    private IEnumerable<string> UnplacedWayKinds()
    {
        // A tweeter/midrange way parked on the (0,0) default is not placed.
        if (HasTweeter && Geometry.TweeterCutoutDiameterCm > 0
            && IsDefaultPlacement(Geometry.TweeterOffsetXCm, Geometry.TweeterOffsetYCm)) yield return "tweeter";
        if (HasMidrange && Geometry.MidrangeCutoutDiameterCm > 0
            && IsDefaultPlacement(Geometry.MidrangeOffsetXCm, Geometry.MidrangeOffsetYCm)) yield return "midrange";
    }

    // A way whose cut-out diameter and depth still sit exactly on the
    // looked-up values.
    private IEnumerable<string> AssumedCutoutKinds()
    {
        if (HasTweeter)
        {
            // Exact equality: any edit to diameter or depth stops the way counting as assumed.
            var (dia, d, found) = TweeterCutout;
            if (found && Geometry.TweeterCutoutDiameterCm == dia && Geometry.TweeterDepthCm == d) yield return "tweeter";
        }
        if (HasMidrange)
        {
            var (dia, d, found) = MidrangeCutout;
            if (found && Geometry.MidrangeCutoutDiameterCm == dia && Geometry.MidrangeDepthCm == d) yield return "midrange";
        }
    }

    private bool LinkedVolume =>
        IsLinked && Enclosure.Type != EnclosureType.TransmissionLine;

    /// <summary>
    /// Only these types carry a tuning frequency that the card follows.
    /// </summary>
    private bool LinkedTuning =>
        IsLinked && Enclosure.Type is EnclosureType.Vented or EnclosureType.Bandpass or EnclosureType.Bandpass6;

    private bool IsRadiator => IsLinked ? Enclosure.IsPassiveRadiator : Geometry.PortIsRadiator;
    private bool IsBandpassBox => IsLinked && Enclosure.IsBandpass;

    private bool IsLineBox => IsLinked && Enclosure.Type == EnclosureType.TransmissionLine;

    /// <summary>
    /// Zero outside bandpass, so the divider adds nothing to the depth of other boxes.
    /// </summary>
    private double DividerCm => IsBandpassBox
        ? Geometry.ThicknessCm // the bandpass divider takes one panel thickness
        : 0;

    // The front chamber's share of the total volume (half when both are empty).
    private double FrontChamberShare
    {
        get
        {
            double front = Math.Max(Enclosure.BoxVolumeLiters, 0);
            double rear = Math.Max(Enclosure.RearBoxVolumeLiters, 0);
            return front + rear > 0 ? front / (front + rear) : 0.5;
        }
    }

    /// <summary>
    /// Radiator mode reads radiator-specific translation keys.
    /// </summary>
    private string Pk(string key) => IsRadiator ? $"{key}_radiator" : key;

    private void AdoptRadiatorCutouts()
    {
        // A radiator card always lays out at least one opening.
        Geometry.NumberOfPorts = Math.Max(1, Enclosure.PassiveRadiatorCount);

        // The radiator's Sd only estimates the opening while nothing says
        // otherwise; it is re-estimated when Sd changes or the card just
        // switched into radiator mode.
        bool sdChanged = _radiatorSdSeenCm2 != 0 && _radiatorSdSeenCm2 != Enclosure.PassiveRadiatorSd;
        // Recorded after the comparison so the next call compares against this Sd; zero means no
        // Sd seen yet, so the first reading never counts as a change.
        _radiatorSdSeenCm2 = Enclosure.PassiveRadiatorSd;
        // _wasRadiator is tri-state: null means this card has never adopted inputs, so a card
        // first seen already in radiator mode is not treated as just switched; only a false left
        // by the non-radiator branch triggers the reset.
        bool wasRadiator = _wasRadiator == false; // only a just-switched card resets
        _wasRadiator = true;
        Geometry.PortIsRadiator = true;
        if (Geometry.PortDiameterCm <= 0 || sdChanged || wasRadiator)
        {
            Geometry.PortDiameterCm = EstimateCutoutDiameterCm(Enclosure.PassiveRadiatorSd, null);
            // Default radiator depth is a third of the opening, e.g. 21 cm gives 7.0 cm.
            Geometry.PortLengthCm = Math.Round(Geometry.PortDiameterCm / 3.0, 1);
            Geometry.PortFlangeDiameterCm =
                AcousticsEngine.FlangeEstimateCm(Geometry.PortDiameterCm, false);
            // An unspecified cabinet re-places the opening; a specified one
            // keeps its offsets.
            if (!Geometry.Specified) AutoArrangeBoxBuildPlacement();
        }
        else if (Geometry.PortFlangeDiameterCm <= 0)
            Geometry.PortFlangeDiameterCm =
                AcousticsEngine.FlangeEstimateCm(Geometry.PortDiameterCm, false);
    }

    private bool LinkedPort => IsLinked && Enclosure.HasPort;

    private double? VolumeMissLiters
    {
        get
        {
            if (!LinkedVolume || BoxBuildTargetVolumeLiters <= 0 || BoxBuildResult is not { } c) return null;
            double miss = c.InternalVolumeLiters - BoxBuildTargetVolumeLiters;
            // A looser threshold while a dimension is being solved or the
            // cabinet is not specified.
            double threshold = BoxBuildSolveFor != "none" || !Geometry.Specified ? 0.05 : 0.005;
            // Misses under the threshold read as no miss (null).
            return Math.Abs(miss) < threshold ? null : miss;
        }
    }

    /// <summary>
    /// 5 % of the target but never under 0.05 L, e.g. 40 L warns at 2 L.
    /// </summary>
    private double BoxBuildVolumeMissWarnLiters => Math.Max(BoxBuildTargetVolumeLiters * 0.05, 0.05);

    // ── In-panel toggles ─────────────────────
    // Embedded (nested) cards start with these sections collapsed; the
    // toggles override the default.
    private bool CutListExpanded => _cutListExpandedOverride ?? !Nested;

    /// <summary>
    /// The override is taken from the effective state, so the first toggle inverts the nested
    /// default.
    /// </summary>
    private void ToggleCutList() => _cutListExpandedOverride = !CutListExpanded;

    private bool FitChecksExpanded => _fitChecksExpandedOverride ?? !Nested;

    private void ToggleFitChecks() => _fitChecksExpandedOverride = !FitChecksExpanded;

    private bool AnyFitProblem =>
        BoxBuildDepthFit is { Item1: false }
        || BoxBuildDriverDepthFits is { } driverDepths
            && driverDepths.Any(f => !f.Item2)
        || BoxBuildPlacement is { } placement
            && placement.Any(i => !i.WithinBounds || i.Overlapping)
        || BoxBuildDriverPortCollisions.Count > 0
        || ChamferProblems().Count > 0
        || RearPortProblems.Count > 0
        || BandpassProblems.Count > 0;

    private bool LinkedToEnclosure => IsLinked;

    private string T(string key, params object[] args) => Translations.Get(Lang, key, args);

    // The layout choices map onto the Geometry flags (a card with no
    // orientation set shows columns).
    private string BoxBuildDriversHorizontalOption
    {
        // False, the default, shows columns.
        get => Geometry.DriversHorizontal ? "row" : "column";
        set => Geometry.DriversHorizontal = value == "row";
    }

    private string BoxBuildPortsHorizontalOption
    {
        get => Geometry.PortsHorizontal ? "row" : "column";
        set => Geometry.PortsHorizontal = value == "row";
    }

    // Offsets are measured from the cabinet's center (physics); the card can
    // show and take them from a corner instead — same stored value, only the
    // display shifts by half the span of the plane the offsets live on.
    private string BoxBuildOffsetOriginCornerOption
    {
        get => BoxBuildOffsetOriginCorner ? "corner" : "center";
        set => BoxBuildOffsetOriginCorner = value == "corner";
    }

    /// <summary>
    /// Example: internal width 30, stored -5 shows as 10 from the corner; the display is rounded to
    /// 0.01 cm.
    /// </summary>
    private double GetDisplayOffset(double storedCenterOffsetCm, double planeExtentCm) =>
        Math.Round(BoxBuildOffsetOriginCorner ? storedCenterOffsetCm + planeExtentCm / 2 : storedCenterOffsetCm, 2);

    /// <summary>
    /// Inverse of GetDisplayOffset without rounding, so the stored center offset keeps the typed
    /// precision.
    /// </summary>
    private double CornerToCenterOffset(double displayValueCm, double planeExtentCm) =>
        BoxBuildOffsetOriginCorner ? displayValueCm - planeExtentCm / 2 : displayValueCm;

    private double BoxBuildDriverOffsetXDisplay
    {
        get => GetDisplayOffset(Geometry.DriverOffsetXCm, Geometry.InternalWidthCm);
        set => Geometry.DriverOffsetXCm = CornerToCenterOffset(value, Geometry.InternalWidthCm);
    }

    private double BoxBuildDriverOffsetYDisplay
    {
        get => GetDisplayOffset(Geometry.DriverOffsetYCm, Geometry.InternalHeightCm);
        set => Geometry.DriverOffsetYCm = CornerToCenterOffset(value, Geometry.InternalHeightCm);
    }

    private double BoxBuildTweeterOffsetXDisplay
    {
        get => GetDisplayOffset(Geometry.TweeterOffsetXCm, Geometry.InternalWidthCm);
        set => Geometry.TweeterOffsetXCm = CornerToCenterOffset(value, Geometry.InternalWidthCm);
    }

    private double BoxBuildTweeterOffsetYDisplay
    {
        get => GetDisplayOffset(Geometry.TweeterOffsetYCm, Geometry.InternalHeightCm);
        set => Geometry.TweeterOffsetYCm = CornerToCenterOffset(value, Geometry.InternalHeightCm);
    }

    private double BoxBuildMidrangeOffsetXDisplay
    {
        get => GetDisplayOffset(Geometry.MidrangeOffsetXCm, Geometry.InternalWidthCm);
        set => Geometry.MidrangeOffsetXCm = CornerToCenterOffset(value, Geometry.InternalWidthCm);
    }

    private double BoxBuildMidrangeOffsetYDisplay
    {
        get => GetDisplayOffset(Geometry.MidrangeOffsetYCm, Geometry.InternalHeightCm);
        set => Geometry.MidrangeOffsetYCm = CornerToCenterOffset(value, Geometry.InternalHeightCm);
    }

    // Nested cards hide the header; standalone pages pass RenderAsGroup to
    // show a collapsible header styled as a subgroup.
    [Parameter] public bool? RenderAsGroup { get; set; }
    /// <summary>
    /// Unset RenderAsGroup follows Nested.
    /// </summary>
    private bool AsGroup => RenderAsGroup ?? Nested;

    private string HeaderClass => "card-header" + (AsGroup ? " subgroup-header" : "")
        + (AsGroup && !Collapsed ? " subgroup-open" : "");

    protected override void OnParametersSet()
    {
        bool resized = false;
        if (IsLinked)
        {
            AdoptEnclosureInputs();

            // A still-undimensioned cabinet sizes its own container from the
            // volume (ScaleExternalBoxToVolume).
            if (resized = SizeUndimensionedCabinetToVolume())
                InvokeAsync(() => OnGeometryChanged.InvokeAsync());
        }

        // A NEW model's geometry (new parameter reference): reset this
        // session's state for it.
        if (!ReferenceEquals(_seededForGeometry, Geometry))
        {
            // An unspecified cabinet is already arranged just below, and only an unspecified
            // cabinet can have been resized, so clearing this avoids arranging twice.
            resized = false;
            _seededForGeometry = Geometry;
            // Unlinked cards seed their target volume once per geometry, then keep edits.
            if (!LinkedVolume) BoxBuildTargetVolumeLiters = Enclosure.BoxVolumeLiters;
            BoxBuildSolveFor = "none";
            // An unspecified cabinet gets its ways placed right away.
            if (!Geometry.Specified) AutoArrangeBoxBuildPlacement();
        }

        // Resize-fit first, so the placement walk sees the fitted extents.
        if (resized) AutoArrangeBoxBuildPlacement();
        // This first pass gives RetunePortLength the fitted layout; the second pass uses the
        // retuned length.
        RunBoxBuildCalculator(false);

        // Retune after the calculation, so the port length shown is the one
        // that fits after any re-fit.
        if (IsLinked)
        {
            RetunePortLength();
            RunBoxBuildCalculator(false);
        }
    }

    [Parameter] public EventCallback OnGeometryChanged { get; set; }
    [Parameter] public bool Collapsed { get; set; }
    [Parameter] public EventCallback OnToggleCollapsed { get; set; }
    [Parameter] public bool Nested { get; set; }
    [Parameter] public bool? Linked { get; set; }

    /// <summary>
    /// Unset Linked follows Nested, so embedded cards link to the enclosure by default.
    /// </summary>
    private bool IsLinked => Linked ?? Nested;

    // Rendered at the top of the card when it is shown embedded.
    [Parameter] public RenderFragment? Preamble { get; set; }

    // The translation key the card renders: the nested layout reads plain
    // keys; an independent page reads the "_tools" overrides.
    private string OwnText(string key) => Nested ? key : key + "_tools";

    [Parameter] public EventCallback OnEnclosurePortChanged { get; set; }

    [Parameter] public BaffleStepConfig? BaffleStep { get; set; }
    [Parameter] public EventCallback OnChamferChanged { get; set; }

    /// <summary>
    /// Needs both a positive depth and at least one chamfered edge pair.
    /// </summary>
    private bool HasChamfer =>
        BaffleStep is { ChamferCm: > 0 } b && (b.ChamferSideEdges || b.ChamferTopBottomEdges);

    private double MaxChamferCm
    {
        get
        {
            if (BaffleStep == null) return 0;
            // A chamfer can take at most half of each chamfered extent; e.g. 30 × 50 with both
            // edges gives 15.
            double half = double.MaxValue;
            if (BaffleStep.ChamferSideEdges) half = Math.Min(half, Geometry.ExternalWidthCm / 2);
            if (BaffleStep.ChamferTopBottomEdges) half = Math.Min(half, Geometry.ExternalHeightCm / 2);
            // No edge chosen: half the smaller extent still bounds the value.
            if (half == double.MaxValue) return Math.Min(Geometry.ExternalWidthCm, Geometry.ExternalHeightCm) / 2;
            return Math.Max(half, 0);
        }
    }

    private async Task ChamferChanged()
    {
        if (BaffleStep == null) return;
        // Clamped before listeners see it, so negative or oversized chamfers never propagate.
        BaffleStep.ChamferCm = Math.Clamp(BaffleStep.ChamferCm, 0, MaxChamferCm);
        await OnChamferChanged.InvokeAsync();
    }

    // A chamfer at least as deep as the wall plus front panel on a chamfered
    // edge needs backing; the note names the chamfer and that limit.
    private string? ChamferBuildNote()
    {
        // Formatted in the user's culture with at most one decimal.
        static string Cm(double v) => v.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        if (!HasChamfer || BaffleStep == null) return null;
        // The tightest chamfered edge sets the limit, e.g. a 1.8 cm side wall plus a 2.5 cm front
        // gives 4.3, so a 5 cm chamfer gets the note.
        double c = BaffleStep.ChamferCm, need = double.MaxValue;
        if (BaffleStep.ChamferSideEdges)
            need = Math.Min(need, Geometry.SideWallCm + Geometry.FrontWallCm);
        if (BaffleStep.ChamferTopBottomEdges)
            need = Math.Min(need, Geometry.TopBottomWallCm + Geometry.FrontWallCm);
        if (c < need) return null;
        return T("boxbuild_chamfer_needs_backing", Cm(c), Cm(need));
    }

    // Problem strings for the "not built" list: openings on the baffle that
    // reach into the chamfer.
    private List<string> ChamferProblems()
    {
        var problems = new List<string>();
        if (!HasChamfer || BaffleStep == null) return problems;
        double c = BaffleStep.ChamferCm;
        // Each opening is checked by its face size on the baffle (width, height).
        var holes = GetBoxBuildDriverItems(false)
            .Where(d => !IsBandpassBox || d.Item1 != "driver")
            .Select(d =>
            {
                var (w, h) = FrontSizeOf(d.Item1, d.Item2, d.Item6);
                return (kind: d.Item1, w, h, x: d.Item3, y: d.Item4);
            })
            .ToList();
        // Ports reach the chamfer check only when they sit on the front wall.
        if (Geometry.PortWall == "front" && Geometry.PortDiameterCm > 0 && Geometry.NumberOfPorts > 0)
        {
            var (portW, portH) = FrontSizeOf("port", Geometry.PortDiameterCm,
                Geometry.PortFlangeDiameterCm);
            foreach (var (ox, oy) in AcousticsEngine.LayoutPortGroup(Geometry.NumberOfPorts,
                         PortAlongCm(Geometry.PortsHorizontal),
                         Geometry.PortOffsetXCm, Geometry.PortOffsetYCm, Geometry.PortsHorizontal))
                holes.Add(("port", portW, portH, ox, oy));
        }

        // Clearance between an opening's outer edge and the cabinet edge, with offsets from
        // center: width 30, x 10, face width 8 gives 15 - 10 - 4 = 1 cm, which fails a 2 cm
        // chamfer. Zero-width openings are never flagged.
        var crossing = holes
            .Where(o => o.w > 0 && (BaffleStep.ChamferSideEdges &&
                    (Geometry.ExternalWidthCm / 2 - Math.Abs(o.x) - o.w / 2 < c)
                || BaffleStep.ChamferTopBottomEdges &&
                    (Geometry.ExternalHeightCm / 2 - Math.Abs(o.y) - o.h / 2 < c)))
            .Select(o => o.kind == "port" ? T(Pk("tools_boxbuild_row_port")) : T("tools_boxbuild_row_" + o.kind))
            .Distinct().ToList();
        if (crossing.Count > 0)
            problems.Add(T("boxbuild_chamfer_cuts_opening", string.Join(", ", crossing)));

        return problems;
    }
}
