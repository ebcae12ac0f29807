/*
 * Models a loudspeaker driver in an enclosure with lumped electrical, mechanical and acoustic
 * impedances, evaluated over a log-spaced frequency sweep, and fills one SimulationResult. The
 * driver parameters are first converted to SI units and scaled for the driver count and wiring.
 * The elements of the chosen enclosure (port, passive radiators, transmission line, bandpass rear
 * chamber) are computed once, and room image sets are built for each placed speaker and turned
 * into a per-frequency room gain before the main loop runs. The first loop solves the coil current
 * and the cone, port and net volume velocities, and records the curve peaks and drive gains. Later
 * passes need those values to set absolute SPL, phase, group delay, F3, maximum output and
 * warnings, so they must run after the loop.
 */
using System.Diagnostics;
using System.Numerics;
using SpeakerBoxDesigner.Models;
using static SpeakerBoxDesigner.Services.AcousticsEngine;

namespace SpeakerBoxDesigner.Services;

public partial class AcousticsEngine
{
    /// <summary>
    /// Returns a new result on every call. The sweep has `points` log-spaced frequencies from fMin
    /// to fMax. Each per-frequency list in the result is filled in step with FrequencyHz, and
    /// optional lists stay empty when their feature (crossover, per-channel traces, passive
    /// radiator, front/rear ports) does not apply. Cancellation is checked once per frequency in
    /// the main loop, and it can also stop the room geometry builders, which receive the token.
    /// </summary>
    public SimulationResult Simulate(
        Driver driver,
        EnclosureConfig box,
        RoomGainConfig? roomGain = null,
        CrossoverConfig? crossover = null,
        RoomAdvancedPlacementConfig? advancedPlacement = null,
        double splSmoothingFractionOfOctave = 3.0,
        double voltageRms = 2.83,
        int points = 300,
        double fMin = 10,
        double fMax = 500,
        CancellationToken cancellationToken = default,
        // Optional corrections:
        //   toneShaping    bass/treble shelf filters and, for sealed boxes, a Linkwitz transform; they scale
        //                  the drive level and are carried into the rated-power and maximum-SPL figures.
        //   operatingPowerWatts  the power the at-rated-power excursion and port velocity are evaluated at;
        //                  defaults to the driver's power handling.
        DriverToneShapingConfig? toneShaping = null,
        double? operatingPowerWatts = null,
        DirectivityProfile? directivityProfile = null,
        Func<double, double>? baffleStepDb = null,
        Func<double, double>? preAmpGainDb = null)
    {
        // Warnings are appended while the enclosure is set up and again after the sweep, so they
        // follow the order in which the checks run.
        var res = new SimulationResult();

        // These are read unscaled because the Q values and fs are the same for one driver or for
        // an identical group of drivers, whatever the wiring.
        double fs  = driver.Fs;
        double Qes = driver.Qes;
        double Qms = driver.Qms;
        double Qts = driver.Qts;

        // Driver parameters (SI units)
        double Vas  = driver.Vas / 1000.0;           // m³
        double Re   = driver.Re;                       // Ohm
        double Le   = driver.Le / 1000.0;              // H
        double Sd   = driver.Sd / (100.0 * 100.0);    // m²
        double Pe   = driver.Pe;                       // W
        // Out-of-range counts are pulled into 1..4. A value of 0 is treated as one driver, and 6
        // is treated as four.
        int driverCount = Math.Clamp(box.DriversPerBox, 1, 4);
        int speakerCount = Math.Clamp(advancedPlacement?.SpeakerCount ?? 1, 1, 4);
        // For example, two 4 Ω drivers in parallel give Re = 2 Ω and half the inductance, while
        // Sd, Vas and Pe double. In series the result is 8 Ω with Sd, Vas and Pe doubled in the
        // same way.
        if (driverCount > 1)
        {
            // Series wiring multiplies resistance and inductance by the driver count, parallel wiring divides
            // them; cone area, Vas and power handling scale with the count either way.
            double f = box.Wiring == DriverWiring.Series ? driverCount : 1.0 / driverCount;
            Re *= f;
            Le *= f;
            Sd *= driverCount;
            Vas *= driverCount;
            Pe *= driverCount;
        }
        // Cms = Vas / (ρ c² Sd²) with ρ c² = 141649.396; Mms follows from fs, Rms from Qms, Bl from Qes.
        double w0    = 2 * Math.PI * fs;
        double Cms   = Vas / (141649.396 * Sd * Sd);
        double Mms   = 1.0 / (w0 * w0 * Cms);         // kg
        double Rms   = w0 * Mms / Qms;
        double Bl    = Math.Sqrt(w0 * Mms * Re / Qes);
        // The box volume goes through EffectiveBoxVolumeLiters rather than the raw setting, so
        // every later box term, Fc and Qtc, uses that effective figure.
        double V_box = EffectiveBoxVolumeLiters(box) / 1000.0; // m³
        const double c_air = 141649.396;             // ρ·c² (1.204 · 343²)
        // Dividing volume by ρc² gives the acoustic compliance. Its reactance 1/(jωVb) is the box
        // term of the impedance model in the main loop.
        double Vb    = V_box / c_air;                 // acoustic compliance of the box

        bool hasPort = box.HasPort;
        // Port
        double Sp = 0, Mp = 0, portLengthCm = 0, portEffectiveLength = 0, portRadius = 0;
        // The port mass Mp and its effective length are derived from the tuning frequency and box
        // volume, not from a length the user enters. A higher tuning or a smaller box therefore
        // gives a shorter port.
        if (hasPort)
        {
            double r = box.PortDiameterCm / 100.0 / 2.0;
            // The total area of all ports is used, with the port count floored at 1. Two ports of
            // radius r give 2πr².
            Sp = Math.PI * r * r * Math.Max(1, box.NumberOfPorts);
            double fp = Math.Max(box.TuningFrequencyHz, 1.0);
            double wp = 2 * Math.PI * fp;
            // Helmholtz: effective length = c²·Sp / (V·ωp²); the physical length subtracts the end correction.
            double MpTotal = 117649.0 * Sp / (V_box * wp * wp);
            // The end correction is proportional to the port radius, so wide ports lose more of
            // their effective length to it.
            double MpCorrection = PortEndCorrectionFactor * r;
            double Lp_eff = MpTotal - MpCorrection;
            // Only the reported length is floored at 5 mm. Mp and the pipe resonance still use the
            // unreduced effective length MpTotal.
            if (Lp_eff <= 0.005)
            {
                res.Warnings.Add(new Msg("warn_port_too_short"));
                Lp_eff = Math.Max(Lp_eff, 0.005);
            }
            portLengthCm = Lp_eff * 100.0;
            // The acoustic mass is ρ·L/S. It appears as the jωMp branch in parallel with the box
            // in the main loop.
            Mp = AirDensity * MpTotal / Sp;               // acoustic mass of the port
            portEffectiveLength = MpTotal;
            portRadius = r;
            // Open pipe: f = c / (2·L)
            res.PortPipeResonanceHz = SpeedOfSound / (2.0 * MpTotal);
        }

        // Passive radiator: moving mass, compliance and suspension resistance of each unit, acting in
        // parallel with the box compliance at the cone's rear.
        bool isPassiveRadiator = box.Type == EnclosureType.PassiveRadiator;
        // nPr starts at 1 so that it never divides by zero when it is read outside the
        // passive-radiator branch.
        int nPr       = 1;
        double SPrEff = 0, MPrEff = 0, CmsPrEff = 0, RmsPrEff = 0;
        if (isPassiveRadiator)
        {
            // Each input is floored (area at 1 cm², Vas at 0.01 L, fs and Qms at 0.1) so that a
            // blank field cannot produce an infinite mass or compliance.
            nPr       = Math.Max(1, box.PassiveRadiatorCount);
            SPrEff    = Math.Max(box.PassiveRadiatorSd, 1.0) / (100.0 * 100.0);       // m²
            double VPrEff = Math.Max(box.PassiveRadiatorVas, 0.01) / 1000.0;          // m³
            double wpr    = 2 * Math.PI * Math.Max(box.PassiveRadiatorFs, 0.1);
            CmsPrEff      = VPrEff / c_air;
            double MmsPr  = 1.0 / (wpr * wpr * CmsPrEff);
            RmsPrEff      = wpr * MmsPr / Math.Max(box.PassiveRadiatorQms, 0.1);
            // The added mass in kg is divided by the square of the radiator area to turn it into
            // acoustic mass. Extra mass therefore lowers the tuning without changing the
            // radiator's compliance.
            MPrEff        = MmsPr + Math.Max(box.PassiveRadiatorAddedMassGrams, 0.0) / 1000.0 / (SPrEff * SPrEff);
            res.PassiveRadiatorTuningHz = PassiveRadiatorTuningHz(box);
        }

        // Transmission line: quarter-wave lossy line. A straight line uses Z = Z0·tanh(Γ·L); a tapered line
        // is modelled as a cascade of segments (see LineChainBD).
        bool hasTransmissionLine = box.Type == EnclosureType.TransmissionLine;
        // cEff defaults to the free speed of sound and taper defaults to 1 (straight), so these
        // values are harmless when the enclosure is not a line.
        double Sline = 0, cEff = SpeedOfSound, rhoC = 0, lineLoss = 0, vLine = 0, Lline = 0, lineMouthArea = 0, taper = 1;
        double[]? lineSegmentFractions = null;
        if (hasTransmissionLine)
        {
            // The throat area is the ratio times the total cone area (already scaled by the driver
            // count). The ratio is floored at 0.1.
            double lineRatio = Math.Max(box.LineAreaRatio, 0.1);
            Sline = Sd * lineRatio;                                           // throat = driver Sd × ratio
            double damp = Math.Clamp(box.LineStuffingDensity, 0.0, 1.0);
            double dampFactor = 1.0 - 0.35 * damp;                            // 1.0 unstuffed → 0.65 fully stuffed
            cEff      = SpeedOfSound * dampFactor;                            // effective phase speed in the fill
            // vLine holds the tuning frequency. It sets the quarter-wave length and later scales
            // the frequency-dependent loss.
            vLine     = Math.Max(box.TuningFrequencyHz, 1.0);
            Lline     = cEff / (4.0 * vLine);                                // quarter-wave sets the length
            // Loss runs from 0.05 (no stuffing) to 2.0 (full stuffing). Dividing it by the line
            // length gives a per-metre attenuation, so a shorter line of the same stuffing is more
            // lossy per metre.
            double dampLoss = 0.05 + 1.95 * damp;
            lineLoss  = Lline > 0 ? dampLoss / Lline : 0;
            rhoC      = Sline > 0 ? AirDensity * cEff / Sline : 0;
            taper     = LineTaperRatio(box);                                    // 1.0 = straight line
            lineMouthArea = Sline * taper;
            // A tapered line recomputes its length for the taper, so its loss must be recomputed
            // too. The per-segment area fractions are built only here, and their presence is what
            // switches the main loop to the cascaded model.
            if (taper != 1.0)
            {
                Lline = TaperedLineLengthM(vLine, cEff, taper);
                lineLoss = Lline > 0 ? dampLoss / Lline : 0;
                lineSegmentFractions = Enumerable.Range(0, LineTaperSegments).Select(i => LineSegmentFraction(i, taper)).ToArray();
            }
            res.PortLengthCm = Lline * 100.0;
            // The net volume is the average of the throat and mouth areas times the length,
            // converted to litres. A straight line (taper 1) gives just throat area × length.
            res.TlNetVolumeLiters = Sline * (1.0 + taper) / 2.0 * Lline * 1000.0;
            res.TlThroatAreaCm2 = Sline * 10000.0;
            res.TlMouthAreaCm2 = lineMouthArea * 10000.0;
        }

        // Bandpass rear chamber: compliance plus an optional rear port.
        double VbRear = 0, Sb = 0, MbPort = 0, rearPortEffectiveLength = 0, rearPortRadius = 0;
        // The rear chamber only adds terms to the cone's mechanical impedance in the main loop.
        // The front volume and any front port are still handled by the shared box branch.
        if (box.IsBandpass)
        {
            double VB2 = Math.Max(box.RearBoxVolumeLiters, 0.1) / 1000.0; // m³
            // The rear volume is floored at 0.1 L so that its compliance stays nonzero; the rear
            // reactance 1/(jωVbRear) divides by it.
            VbRear = VB2 / c_air;

            if (box.HasRearPort)
            {
                double rrb = Math.Max(box.RearPortDiameterCm, 0.1) / 100.0 / 2.0;
                Sb = Math.PI * rrb * rrb * Math.Max(1, box.RearNumberOfPorts);
                double wb = 2 * Math.PI * Math.Max(box.RearTuningFrequencyHz, 1.0);
                // Same Helmholtz sizing as the front port, but driven by the rear tuning and rear
                // volume. The 5 mm floor here replaces the computed length outright.
                double MbTotal = 117649.0 * Sb / (VB2 * wb * wb);
                double LbEff = MbTotal - PortEndCorrectionFactor * rrb;
                if (LbEff <= 0.005)
                {
                    res.Warnings.Add(new Msg("warn_rear_port_too_short"));
                    LbEff = 0.005;
                }
                res.RearPortLengthCm = LbEff * 100.0;
                // For example, front 40 Hz and rear 45 Hz give a ratio of 0.89, which falls inside
                // the open band 0.8–1.25, so the warning is raised. 40 Hz against 55 Hz gives 0.73
                // and is not flagged.
                double tunings = Math.Max(box.TuningFrequencyHz, 1.0) / Math.Max(box.RearTuningFrequencyHz, 1.0);
                // Warn when the front and rear tunings lie close together.
                if (tunings > 0.8 && tunings < 1.25)
                {
                    res.Warnings.Add(new Msg("warn_bandpass6_tunings_close"));
                }
                // A nonzero MbPort is the flag the main loop checks to include the rear port
                // branch and its volume velocity.
                MbPort = AirDensity * MbTotal / Sb;
                rearPortEffectiveLength = MbTotal;
                rearPortRadius = rrb;
                // Open pipe: f = c / (2·L)
                res.RearPortPipeResonanceHz = SpeedOfSound / (2.0 * MbTotal);
            }
        }

        // Directivity transition: f_T = c / (2π · max(a, W/2)).
        double pistonRadius = Math.Sqrt(Sd / Math.PI);
        // Negative baffle widths count as zero, so the transition then depends on the cone radius
        // alone.
        double halfBaffleMeters = Math.Max(box.BaffleWidthCm, 0.0) / 100.0 / 2.0;
        double diffractiveRadiusMeters = Math.Max(pistonRadius, halfBaffleMeters);
        // Whichever is larger, the cone radius or half the baffle, sets the transition. For
        // example, Sd = 0.02 m² gives a radius of about 0.08 m, and a 20 cm baffle gives 0.10 m,
        // so the baffle wins.
        double directivityTransition = diffractiveRadiusMeters > 0
            ? SpeedOfSound / (2.0 * Math.PI * diffractiveRadiusMeters)
            : 0.0;
        res.DirectivityTransitionHz = directivityTransition;
        // Directivity applies only when the speaker has a direction of its own.
        DirectivityProfile? directivity = advancedPlacement == null || advancedPlacement.Aiming == SpeakerAiming.Omnidirectional
            ? (DirectivityProfile?)null
            : directivityProfile ?? new DirectivityProfile
            {
                WooferSdCm2 = driver.Sd,
                BaffleWidthCm = box.BaffleWidthCm
            };
        // The aim vector stays at zero when directivity is off, and the image evaluators then
        // receive roomDirectivity = false along with it.
        bool roomDirectivity = directivity != null;
        (double X, double Y, double Z) roomAim = roomDirectivity && advancedPlacement != null
            ? SpeakerAimUnitVector(advancedPlacement, advancedPlacement.ListenerXCm, advancedPlacement.ListenerYCm, advancedPlacement.ListenerZCm)
            : (0.0, 0.0, 0.0);

        // Room image method: a usable footprint polygon gives either the axis-aligned rectangle path or the
        // polygon path; otherwise the room width and length define a plain rectangle.
        bool rectangularFootprint = FootprintIsUsable(roomGain);
        // Room gain needs placement data and a positive ceiling height. Without a usable footprint
        // it also needs a positive width and length. Otherwise the simple room-gain model is used
        // later in the loop.
        bool useRoomGain = (roomGain?.Enabled ?? false)
            && advancedPlacement != null
            && roomGain!.RoomHeightCm > 0
            && (rectangularFootprint || (roomGain.RoomWidthCm > 0 && roomGain.RoomLengthCm > 0));
        // The rectangular and polygon image sets have separate reflection-order limits, because
        // they are built by different geometry code.
        int maxOrder = RoomImageMaxOrderRectangular;
        int maxOrderPoly = PolygonImageMaxOrder;
        // The stopwatch spans geometry building and listener evaluation together, so
        // RoomListenerEvalMs is a part of RoomGeometryMs.
        Stopwatch? swGeom = CollectPhaseTimings ? Stopwatch.StartNew() : null;
        double listenerEvalMs = 0;
        List<RoomImage> images;
        List<PolygonRoomImage>? polyImages = null;
        RectangleFromPolygonInfo? rectFromPoly = null;       // geometric, frequency-independent
        double directDistance;
        // Exactly one of images and polyImages carries the reflections for the first speaker.
        // rectFromPoly is set only on the rectangle-from-polygon path.
        if (useRoomGain)
        {
            if (rectangularFootprint)
            {
                // Floor and ceiling reflectivities are percentages converted to 0..1. The wall
                // reflectivities on this path come from the footprint walls' FlatFraction instead.
                double floorReflect   = Math.Clamp(advancedPlacement!.FloorReflectivityPercent  / 100.0, 0.0, 1.0);
                double ceilingReflect = Math.Clamp(advancedPlacement.CeilingReflectivityPercent  / 100.0, 0.0, 1.0);
                // Axis-aligned rectangle — the rectangular image-set fast path.
                if (TryGetAxisAlignedRectangleWalls(roomGain!.Polygon, out double rectW, out double rectL, out double originX, out double originY,
                    out var wallE, out var wallS, out var wallW, out var wallN))
                {
                    var rectGeometry = BuildRoomImageGeometry(
                        rectW, rectL, roomGain.RoomHeightCm,
                        advancedPlacement.SpeakerXCm - originX, advancedPlacement.SpeakerYCm - originY, advancedPlacement.SpeakerZCm,
                        wallE.FlatFraction, wallS.FlatFraction, wallW.FlatFraction, wallN.FlatFraction,
                        floorReflect, ceilingReflect, maxOrder, cancellationToken);
                    // Speaker and listener coordinates are shifted by the rectangle's origin, so
                    // the image builder works with a corner at (0, 0).
                    images = TimeListenerEval(() => EvaluateImagesAtListener(rectGeometry,
                        advancedPlacement.ListenerXCm - originX, advancedPlacement.ListenerYCm - originY, advancedPlacement.ListenerZCm,
                        roomAim.X, roomAim.Y, roomAim.Z, roomDirectivity));
                    // The wall details are kept for the room sweep, which needs them to map the
                    // rectangle back to the polygon walls.
                    rectFromPoly = new RectangleFromPolygonInfo(originX, originY, wallE, wallS, wallW, wallN);
                }
                else
                {
                    // Any other footprint — the polygon image path over the exact wall polygon.
                    var polyGeometry = BuildPolygonRoomGeometry(
                        roomGain.Polygon, roomGain.RoomHeightCm,
                        advancedPlacement.SpeakerXCm, advancedPlacement.SpeakerYCm, advancedPlacement.SpeakerZCm,
                        floorReflect, ceilingReflect, maxOrderPoly, advancedPlacement.UseFrequencyDependentAbsorption, cancellationToken);
                    // images is set to an empty list so that later code can always count and
                    // concatenate it.
                    images = [];
                    // A geometry with no value gives an empty image list, so the room sweep then
                    // sees no reflections.
                    polyImages = !polyGeometry.HasValue
                        ? []
                        : TimeListenerEval(() => EvaluatePolygonImagesAtListener(polyGeometry.Value, roomGain.Polygon,
                            advancedPlacement.ListenerXCm, advancedPlacement.ListenerYCm, advancedPlacement.ListenerZCm,
                            advancedPlacement.FloorReflectivityPercent, advancedPlacement.CeilingReflectivityPercent,
                            advancedPlacement.UseFrequencyDependentAbsorption, roomAim.X, roomAim.Y, roomAim.Z, roomDirectivity));
                }
            }
            else
            {
                // No usable footprint — rectangle from the room width and length with per-wall reflectivity.
                double leftReflect  = Math.Clamp(advancedPlacement!.LeftWallReflectivityPercent  / 100.0, 0.0, 1.0);
                // In this fallback each of the four walls has its own reflectivity, clamped to
                // 0..1 after dividing the percentage by 100.
                double rightReflect = Math.Clamp(advancedPlacement.RightWallReflectivityPercent  / 100.0, 0.0, 1.0);
                double frontReflect = Math.Clamp(advancedPlacement.FrontWallReflectivityPercent  / 100.0, 0.0, 1.0);
                double backReflect  = Math.Clamp(advancedPlacement.BackWallReflectivityPercent   / 100.0, 0.0, 1.0);
                double floorReflect   = Math.Clamp(advancedPlacement.FloorReflectivityPercent  / 100.0, 0.0, 1.0);
                double ceilingReflect = Math.Clamp(advancedPlacement.CeilingReflectivityPercent  / 100.0, 0.0, 1.0);
                var roomImageGeometry = BuildRoomImageGeometry(
                    roomGain!.RoomWidthCm, roomGain.RoomLengthCm, roomGain.RoomHeightCm,
                    advancedPlacement.SpeakerXCm, advancedPlacement.SpeakerYCm, advancedPlacement.SpeakerZCm,
                    leftReflect, rightReflect, frontReflect, backReflect,
                    floorReflect, ceilingReflect, maxOrder, cancellationToken);
                images = TimeListenerEval(() => EvaluateImagesAtListener(roomImageGeometry,
                    advancedPlacement.ListenerXCm, advancedPlacement.ListenerYCm, advancedPlacement.ListenerZCm,
                    roomAim.X, roomAim.Y, roomAim.Z, roomDirectivity));
            }
            // The direct distance uses the untranslated coordinates. The rectangle-from-polygon
            // path only shifts coordinates for image building.
            directDistance = DirectDistanceM(
                advancedPlacement.SpeakerXCm, advancedPlacement.SpeakerYCm, advancedPlacement.SpeakerZCm,
                advancedPlacement.ListenerXCm, advancedPlacement.ListenerYCm, advancedPlacement.ListenerZCm);
        }
        else
        {
            // Without a room model there are no images. A distance is kept only when free-field
            // arrival time is requested, and it later adds a pure propagation delay to the
            // listener phase.
            images = [];
            directDistance = advancedPlacement != null && advancedPlacement.FreeFieldArrivalTime
                ? FreeFieldListenerDistanceM(advancedPlacement) : 0.0;
        }
        // freeFieldDb also depends on whether the room model is active. In the multi-speaker
        // branch it is added once inside roomDb, and the absolute room curve then leaves it out.
        double freeFieldDb = ListenerDistanceAttenuationDb(advancedPlacement, useRoomGain);
        // Several placed speakers, with room gain enabled.
        bool useBothSpeakers = speakerCount >= 2 && advancedPlacement != null && useRoomGain;
        res.UseTwoSpeakerAdvanced = useBothSpeakers;
        res.SpeakerCount = speakerCount;
        var secondImageSets = new List<List<RoomImage>>();
        var secondPolyImageSets = new List<List<PolygonRoomImage>>();
        // The extra speakers are modelled only with the room image method. Without it, several
        // speakers become a constant level added after the sweep.
        if (useBothSpeakers)
        {
            // Speaker 1 is the primary placement handled above. Indices 2..speakerCount each get a
            // cloned placement with their own position, keeping the listener and reflectivities of
            // the primary.
            for (int speakerIndex = 2; speakerIndex <= speakerCount; speakerIndex++)
            {
                var placed = advancedPlacement!.Clone();
                var (x, y, z) = advancedPlacement.SpeakerPositionCm(speakerIndex);
                placed.SpeakerXCm = x;
                placed.SpeakerYCm = y;
                placed.SpeakerZCm = z;
                var roomAimN = roomDirectivity ? SpeakerAimUnitVector(placed, placed.ListenerXCm, placed.ListenerYCm, placed.ListenerZCm) : (0.0, 0.0, 0.0);
                // This repeats the primary speaker's path choice for each extra speaker: rectangle
                // from polygon, exact polygon, or plain rectangle. This keeps every speaker's
                // images in the same form as the first set.
                if (rectangularFootprint)
                {
                    double floorReflect   = Math.Clamp(placed.FloorReflectivityPercent  / 100.0, 0.0, 1.0);
                    double ceilingReflect = Math.Clamp(placed.CeilingReflectivityPercent  / 100.0, 0.0, 1.0);
                    if (TryGetAxisAlignedRectangleWalls(roomGain!.Polygon, out double rectW2, out double rectL2, out double originXN, out double originYN,
                        out var wallEN, out var wallSN, out var wallWN, out var wallNN))
                    {
                        var rectGeometryN = BuildRoomImageGeometry(
                            rectW2, rectL2, roomGain.RoomHeightCm,
                            placed.SpeakerXCm - originXN, placed.SpeakerYCm - originYN, placed.SpeakerZCm,
                            wallEN.FlatFraction, wallSN.FlatFraction, wallWN.FlatFraction, wallNN.FlatFraction,
                            floorReflect, ceilingReflect, maxOrder, cancellationToken);
                        secondImageSets.Add(TimeListenerEval(() => EvaluateImagesAtListener(rectGeometryN,
                            placed.ListenerXCm - originXN, placed.ListenerYCm - originYN, placed.ListenerZCm,
                            roomAimN.Item1, roomAimN.Item2, roomAimN.Item3, roomDirectivity)));
                    }
                    else
                    {
                        var polyGeometryN = BuildPolygonRoomGeometry(
                            roomGain.Polygon, roomGain.RoomHeightCm,
                            placed.SpeakerXCm, placed.SpeakerYCm, placed.SpeakerZCm,
                            floorReflect, ceilingReflect, maxOrderPoly, placed.UseFrequencyDependentAbsorption, cancellationToken);
                        secondPolyImageSets.Add(!polyGeometryN.HasValue
                            ? []
                            : TimeListenerEval(() => EvaluatePolygonImagesAtListener(polyGeometryN.Value, roomGain.Polygon,
                                placed.ListenerXCm, placed.ListenerYCm, placed.ListenerZCm,
                                placed.FloorReflectivityPercent, placed.CeilingReflectivityPercent,
                                placed.UseFrequencyDependentAbsorption, roomAimN.Item1, roomAimN.Item2, roomAimN.Item3, roomDirectivity)));
                    }
                }
                else
                {
                    double leftReflectN  = Math.Clamp(placed.LeftWallReflectivityPercent  / 100.0, 0.0, 1.0);
                    double rightReflectN = Math.Clamp(placed.RightWallReflectivityPercent  / 100.0, 0.0, 1.0);
                    double frontReflectN = Math.Clamp(placed.FrontWallReflectivityPercent  / 100.0, 0.0, 1.0);
                    double backReflectN  = Math.Clamp(placed.BackWallReflectivityPercent   / 100.0, 0.0, 1.0);
                    double floorReflectN   = Math.Clamp(placed.FloorReflectivityPercent  / 100.0, 0.0, 1.0);
                    double ceilingReflectN = Math.Clamp(placed.CeilingReflectivityPercent  / 100.0, 0.0, 1.0);
                    var roomImageGeometryN = BuildRoomImageGeometry(
                        roomGain!.RoomWidthCm, roomGain.RoomLengthCm, roomGain.RoomHeightCm,
                        placed.SpeakerXCm, placed.SpeakerYCm, placed.SpeakerZCm,
                        leftReflectN, rightReflectN, frontReflectN, backReflectN,
                        floorReflectN, ceilingReflectN, maxOrder, cancellationToken);
                    secondImageSets.Add(TimeListenerEval(() => EvaluateImagesAtListener(roomImageGeometryN,
                        placed.ListenerXCm, placed.ListenerYCm, placed.ListenerZCm,
                        roomAimN.Item1, roomAimN.Item2, roomAimN.Item3, roomDirectivity)));
                }
            }
        }

        // Timings are written only when collection is enabled. Otherwise the result fields keep
        // their defaults.
        if (swGeom is not null) { swGeom.Stop(); res.RoomGeometryMs = swGeom.Elapsed.TotalMilliseconds; res.RoomListenerEvalMs = listenerEvalMs; }

        // Advisory axial mode read-out (shown on the Frequency tab).
        (res.RoomModeFrequenciesHz, res.RoomModeAxes) = AxialModeFrequenciesForDisplay(roomGain, fMin, fMax);

        // Frequency sweep (log-spaced)
        var freqs = LogSpace(fMin, fMax, points);
        // N is the actual sweep length, taken from the generated list, and every per-frequency
        // list below is sized or indexed by it.
        int N = freqs.Count;

        // Net radiated volume velocity per frequency
        var Uin = new List<Complex>(N);
        // Uin stores the complex net volume velocity per frequency. Its phases are used after the
        // loop for the listener phase, the SPL phase and the group delay.
        var spl = new List<double>(N);
        var splWithRoom = new List<double>(N);
        var multiSpeakerAttenuationDb = new List<double>(useBothSpeakers ? N : 0);
        // The four peaks start at MinValue, so the first frequency always sets them. The
        // free-field peak is the 0 dB reference for every relative curve.
        double freeFieldPeak = double.MinValue;
        double placedPeak = double.MinValue;
        double freeFieldPeakWithBaffle = double.MinValue;
        double placedPeakWithBaffle = double.MinValue;

        // Per-channel SPL traces — only for ported, line and passive-radiator boxes.
        bool trackPerChannel = box.Type == EnclosureType.Vented || hasTransmissionLine || isPassiveRadiator;
        // The per-channel lists are allocated with zero capacity when unused, and the second pass
        // reads them only when trackPerChannel is true.
        var trackDriverSpl = new List<double>(trackPerChannel ? N : 0);
        var trackPortSplRaw = new List<double>(trackPerChannel ? N : 0);
        // This is the electrical power at the drive voltage into Re. For example, 2.83 V into 8 Ω
        // gives 1 W, while into a 4 Ω parallel pair it gives 2 W, which adds about 3 dB to the
        // absolute level.
        double referencePowerW = voltageRms * voltageRms / Re;

        // The Linkwitz transform is applied only to sealed boxes, because it needs the closed-box
        // Fc and Qtc computed just below.
        bool toneShapingLinkwitzApplicable = (toneShaping?.LinkwitzTransform.Enabled ?? false) && box.Type == EnclosureType.Sealed;
        double toneShapingSourceFcHz = 0;
        double toneShapingSourceQtc = 0;
        if (toneShapingLinkwitzApplicable)
        {
            // For example, Vas twice the box volume gives alpha = 2, so Fc = fs·√3 ≈ 1.73·fs and
            // Qtc is raised by the same factor.
            double alpha = Vas / V_box;
            toneShapingSourceFcHz = fs * Math.Sqrt(1.0 + alpha);
            toneShapingSourceQtc = Qts * Math.Sqrt(1.0 + alpha);
        }
        // Stores the linear drive gain per frequency. The maximum-output pass divides by it so
        // that power limits refer to the real coil voltage.
        var driveGains = new List<double>(N);

        // The counters are reset before the sweep, so a run that skips the room sweep reports zero
        // rather than an earlier run's values.
        if (CollectPhaseTimings)
        {
            LastIrPlanLength = 0;
            LastDirectFreqCount = 0;
        }
        Stopwatch? swSweep = CollectPhaseTimings ? Stopwatch.StartNew() : null;
        // cos holds the room gain in dB and room the complex room transfer per frequency. Both
        // stay all zero when room gain is off, so they then add nothing to roomDb or the listener
        // phase.
        double[] cos = new double[N];
        Complex[] room = new Complex[N];
        if (useRoomGain)
        {
            if (useBothSpeakers)
            {
                // The primary and extra speakers' images are concatenated, so one sweep sums all
                // sources at the listener.
                var allImages = new List<RoomImage>(images.Count + secondImageSets.Sum(set => set.Count));
                allImages.AddRange(images);
                foreach (var set in secondImageSets)
                {
                    allImages.AddRange(set);
                }
                List<PolygonRoomImage>? allPolyImages = null;
                if (polyImages != null || secondPolyImageSets.Count > 0)
                {
                    allPolyImages = new List<PolygonRoomImage>((polyImages?.Count ?? 0) + secondPolyImageSets.Sum(set => set.Count));
                    if (polyImages != null)
                    {
                        allPolyImages.AddRange(polyImages);
                    }
                    foreach (var set in secondPolyImageSets)
                    {
                        allPolyImages.AddRange(set);
                    }
                }
                // When any polygon images exist, their count is reported, because the sweep then
                // uses them.
                res.RoomImageCount = allPolyImages?.Count ?? allImages.Count;
                cos = RoomGainSweepDbEither(roomGain!, allImages, allPolyImages, rectFromPoly, directDistance, advancedPlacement, freqs, directivity, room);
            }
            else
            {
                res.RoomImageCount = polyImages?.Count ?? images.Count;
                cos = RoomGainSweepDbEither(roomGain!, images, polyImages, rectFromPoly, directDistance, advancedPlacement, freqs, directivity, room);
            }
        }
        if (swSweep is not null)
        {
            swSweep.Stop();
            res.RoomSweepMs = swSweep.Elapsed.TotalMilliseconds;
            res.IrPlanLength = LastIrPlanLength;
            res.DirectSumFreqCount = LastDirectFreqCount;
        }

        // Main sweep. Each frequency builds the box load, the motional and electrical impedance,
        // the drive level, and then the cone, port and net volume velocities.
        for (int i = 0; i < N; i++)
        {
            double f = freqs[i];
            // Cancellation is checked once per frequency, so a cancelled run stops within one
            // iteration.
            cancellationToken.ThrowIfCancellationRequested();
            double w = 2 * Math.PI * f;
            var s = new Complex(0, w);
            Complex Zb;
            Complex gamma = Complex.Zero;
            Complex chainB = Complex.Zero;
            Complex ZprUnit = Complex.Zero;
            if (hasTransmissionLine)
            {
                double kFreq = w / cEff;                                             // wave number in the fill
                // Loss rises linearly with frequency relative to the tuning, capped at 20 times.
                // For example, at 3·vLine the loss is tripled, and above 20·vLine it stays fixed.
                double dampSlope = vLine > 0 ? Math.Min(f / vLine, 20.0) : 1.0;
                double Rm = lineLoss * dampSlope;                                    // loss tracks frequency
                // The real part attenuates and the imaginary part is the phase length kL. At the
                // quarter-wave frequency kL = π/2 for a straight line.
                gamma = new Complex(Rm * Lline, kFreq * Lline);                      // lossy propagation term
                if (lineSegmentFractions == null)
                {
                    // For a straight line, tanh of the complex propagation term gives the throat
                    // impedance of the line with its mouth open.
                    Zb = rhoC * Complex.Tanh(gamma);
                }
                else
                {
                    // Each of the segments receives an equal share of the propagation term, and
                    // the cascade returns terms A and B. A zero B is treated as zero impedance
                    // instead of dividing by it.
                    var (chainA, chainBValue) = LineChainBD(lineSegmentFractions, gamma / LineTaperSegments);
                    Zb = chainBValue != Complex.Zero ? chainA / chainBValue : Complex.Zero;
                    chainB = chainBValue;
                }
            }
            else
            {
                // Box compliance with leakage, plus the port mass or the passive radiators in parallel.
                Complex Zleak = ParallelLeakResistance(box.LeakageQl, Vb, w0);
                // The leak resistance sits in parallel with the box compliance and is sized from
                // the leakage Q at the driver's resonance w0.
                Zb = ParallelImpedance(1.0 / (s * Vb), Zleak);
                if (hasPort)
                {
                    Complex ZpPort = s * Mp;
                    Zb = ParallelImpedance(Zb, ZpPort);
                }
                else if (isPassiveRadiator)
                {
                    // nPr identical units in parallel.
                    ZprUnit = (s * MPrEff + 1.0 / (s * CmsPrEff) + RmsPrEff) / nPr;
                    // Each radiator is a series mass, compliance and resistance. Dividing by nPr
                    // models identical units in parallel.
                    Zb = ParallelImpedance(Zb, ZprUnit);
                }
            }

            // Cone mechanical impedance including the box load.
            Complex ZbReflected = Sd * Sd * Zb;

            // The mass, compliance and suspension loss of the cone add in series with the box load
            // reflected through Sd². At fs the cone mass and compliance cancel, leaving Rms plus
            // the box term.
            Complex ZmF = Rms + s * Mms + 1.0 / (s * Cms) + ZbReflected;
            // Rear chamber (bandpass only): compliance with leakage, plus the rear port mass.
            Complex ZbRear = Complex.Zero;
            if (box.IsBandpass)
            {
                // The rear chamber uses its own leakage Q but the same w0 reference as the front
                // box.
                Complex ZleakR = ParallelLeakResistance(box.RearLeakageQl, VbRear, w0);
                ZbRear = ParallelImpedance(1.0 / (s * VbRear), ZleakR);
                if (MbPort > 0)
                {
                    ZbRear = ParallelImpedance(ZbRear, s * MbPort);
                }
                // The rear load reflects through Sd² and adds to the cone impedance, because the
                // cone works into both chambers.
                ZmF += Sd * Sd * ZbRear;
            }

            // The electrical input impedance is Re plus jωLe plus the motional term Bl²/ZmF. That
            // term becomes largest near resonance, where ZmF is smallest.
            Complex ZeSeries = Re + s * Le + Bl * Bl / ZmF;
            // Input level (with pre-amp / tone shaping if any) drives the coil.
            double drivenGainDb = 0;
            // The pre-amp gain is kept apart so that the peak tracking below can subtract it from
            // the reference level.
            double preAmpDb = preAmpGainDb?.Invoke(f) ?? 0;
            drivenGainDb += preAmpDb;
            if (toneShaping != null)
            {
                drivenGainDb += ShelfGainDb(toneShaping.BassShelf, f, true);
                drivenGainDb += ShelfGainDb(toneShaping.TrebleShelf, f, false);
                if (toneShapingLinkwitzApplicable)
                {
                    double sourceDb = SecondOrderFilterGainDb(f, toneShapingSourceFcHz, toneShapingSourceQtc, true);
                    drivenGainDb += LinkwitzTransformGainDb(toneShaping.LinkwitzTransform, f, sourceDb);
                }
            }
            // The summed dB gain becomes a voltage factor. For example, +6 dB gives about 2.0, so
            // current, velocities and excursion all double.
            double drivenLinear = Math.Pow(10.0, drivenGainDb / 20.0);
            driveGains.Add(drivenLinear);
            Complex I    = voltageRms * drivenLinear / ZeSeries;
            Complex Uc   = Bl * I / ZmF;                       // cone velocity
            Complex Up   = Sd * Uc;                            // cone volume velocity

            Complex Unet;
            Complex Uport = Complex.Zero;
            Complex UrearPort = Complex.Zero;
            double pipeRippleDb = 0.0;
            // A sealed box radiates only from the cone, so its net volume velocity is the cone's.
            if (box.Type == EnclosureType.Sealed)
            {
                Unet = Up;
            }
            else if (hasTransmissionLine)
            {
                // Mouth volume velocity = throat volume velocity / cosh(Γ·L) (or the cascade's B term).
                Complex throatToMouth = lineSegmentFractions == null ? Complex.Cosh(gamma) : chainB;
                // The mouth flow is subtracted from the cone flow: the line's output is taken as
                // opposite to the cone's front.
                Uport = throatToMouth != Complex.Zero ? Up / throatToMouth : Complex.Zero;
                Unet = Up - Uport;
            }
            else
            {
                // The box pressure is the cone flow times the box impedance. Dividing it by the
                // port or radiator impedance gives the flow through that branch.
                Complex pBox = Up * Zb;
                Complex UportLumped = isPassiveRadiator ? pBox / ZprUnit
                    : Mp > 0 ? pBox / (s * Mp) : Complex.Zero;
                // Only ports get the pipe-resonance correction; passive radiators keep the lumped
                // flow.
                Uport = isPassiveRadiator ? UportLumped : UportLumped * PortPipeRatio(f, portEffectiveLength, portRadius);
                Complex UrearLumped = Complex.Zero;
                if (MbPort > 0)
                {
                    // The rear port flow is taken from the rear chamber pressure in the same way,
                    // and is also corrected for pipe resonance.
                    UrearLumped = Up * ZbRear / (s * MbPort);
                    UrearPort = UrearLumped * PortPipeRatio(f, rearPortEffectiveLength, rearPortRadius);
                }
                // A bandpass box radiates only through its ports, so the net flow is front port
                // minus rear port. The other vented types subtract the port flow from the cone
                // flow.
                Unet = box.IsBandpass ? Uport - UrearPort : Up - Uport;
                // Pipe resonance ripple is kept out of the reference peak.
                Complex UnetLumped = box.IsBandpass ? UportLumped - UrearLumped : Up - UportLumped;
                // The ripple is the dB difference between the pipe-corrected and lumped net flows.
                // Subtracting it from the peak candidates keeps a narrow pipe resonance from
                // setting the 0 dB reference.
                if (!isPassiveRadiator && UnetLumped.Magnitude > 0 && Unet.Magnitude > 0)
                {
                    pipeRippleDb = 20.0 * Math.Log10(Unet.Magnitude / UnetLumped.Magnitude);
                }
            }

            Uin.Add(Unet);
            // Far-field pressure is proportional to ω times the volume velocity. Only relative dB
            // is formed here, and the absolute level comes from the efficiency reference after the
            // loop.
            double pressure = w * Unet.Magnitude;
            // Flooring at 1e-20 keeps Log10 finite when the net flow cancels to zero, giving about
            // -400 dB instead of negative infinity.
            double splDb = 20.0 * Math.Log10(Math.Max(pressure, 1e-20));
            double splBaffleDb = baffleStepDb?.Invoke(f) ?? 0;
            double splUnbaffled = splDb;
            if (splBaffleDb != 0)
            {
                splDb += splBaffleDb;
            }
            spl.Add(splDb);
            // Peaks exclude the pre-amp gain and pipe ripple. As a result, pre-amp boost raises
            // the relative curve above 0 dB instead of being normalised away.
            if (splUnbaffled - preAmpDb - pipeRippleDb > freeFieldPeak)
            {
                freeFieldPeak = splUnbaffled - preAmpDb - pipeRippleDb;
            }
            if (splDb - preAmpDb - pipeRippleDb > freeFieldPeakWithBaffle)
            {
                freeFieldPeakWithBaffle = splDb - preAmpDb - pipeRippleDb;
            }

            // The driver and port traces carry the baffle step too, so they line up with the
            // combined SPL curve.
            if (trackPerChannel)
            {
                double driverPressure = w * Up.Magnitude;
                double portPressure = w * Uport.Magnitude;
                trackDriverSpl.Add(20.0 * Math.Log10(Math.Max(driverPressure, 1e-20)) + splBaffleDb);
                trackPortSplRaw.Add(20.0 * Math.Log10(Math.Max(portPressure, 1e-20)) + splBaffleDb);
                res.DriverPhaseDeg.Add(Up.Phase * 180.0 / Math.PI);
                res.PortPhaseDeg.Add(Uport.Phase * 180.0 / Math.PI);
            }

            // roomDb is the level the room and listener placement add on top of the free-field SPL
            // at this frequency.
            double roomDb;
            if (useBothSpeakers)
            {
                // With several placed speakers, the distance term is folded in here. The
                // attenuation list records the distance term plus the speaker-count gain for the
                // free-field absolute curves.
                roomDb = cos[i] + freeFieldDb + SealedRoomLowFreqBoostDb(f, roomGain!);
                multiSpeakerAttenuationDb.Add(freeFieldDb + SeparateSpeakerCountGainDb(speakerCount, false));
            }
            else
            {
                // With room gain disabled or unusable but a room configuration present, the simple
                // room and boundary gain models are used in place of the image sweep.
                roomDb = cos[i] + (useRoomGain ? SealedRoomLowFreqBoostDb(f, roomGain!) : 0.0);
                if (!useRoomGain && roomGain != null)
                {
                    roomDb += SimpleRoomGainDb(f, roomGain);
                    if (advancedPlacement != null)
                    {
                        roomDb += SimpleBoundaryGainDb(f, roomGain, advancedPlacement);
                    }
                }
            }
            double splWithinRoomAtListener = splDb + roomDb;
            splWithRoom.Add(splWithinRoomAtListener);
            // placedPeak also leaves out the baffle step. placedPeakWithBaffle keeps it, and F3
            // chooses between the two.
            if (splWithinRoomAtListener - splBaffleDb - preAmpDb - pipeRippleDb > placedPeak)
            {
                placedPeak = splWithinRoomAtListener - splBaffleDb - preAmpDb - pipeRippleDb;
            }
            if (splWithinRoomAtListener - preAmpDb - pipeRippleDb > placedPeakWithBaffle)
            {
                placedPeakWithBaffle = splWithinRoomAtListener - preAmpDb - pipeRippleDb;
            }

            res.FrequencyHz.Add(f);
            res.ImpedanceOhms.Add(ZeSeries.Magnitude);
            res.ImpedancePhaseDeg.Add(ZeSeries.Phase * 180.0 / Math.PI);
            // Displacement is velocity divided by jω, so at a fixed velocity excursion halves for
            // each doubling of frequency.
            Complex xd = Uc / s;
            res.ConeExcursionMm.Add(xd.Magnitude * 1000.0);

            // A line's velocity is taken at its mouth, using the tapered mouth area rather than
            // the throat.
            double ventArea = hasTransmissionLine ? lineMouthArea : Sp;
            if ((hasPort || hasTransmissionLine) && ventArea > 0)
            {
                // Air speed is volume velocity over area. A bandpass with a rear port reports the
                // larger of the two in the combined list.
                double vFront = Uport.Magnitude / ventArea;
                double vRear = Sb > 0 ? UrearPort.Magnitude / Sb : 0;
                res.PortVelocityMs.Add(Math.Max(vFront, vRear));
                // The separate front and rear lists fill only when a rear port exists. The later
                // passes test their length to know this.
                if (Sb > 0)
                {
                    res.FrontPortVelocityMs.Add(vFront);
                    res.RearPortVelocityMs.Add(vRear);
                }
            }
            else
            {
                res.PortVelocityMs.Add(0);
            }

            if (isPassiveRadiator)
            {
                // The radiator volume velocity splits across nPr identical units.
                res.PassiveRadiatorExcursionMm.Add(Uport.Magnitude / (w * nPr * SPrEff) * 1000.0);
            }

            // The crossover scales excursion and velocity by its linear gain, applied after the
            // box solution, and [^1] reads the value appended for this frequency.
            if (crossover != null && crossover.Enabled)
            {
                double crossoverLinear = Math.Pow(10.0, CrossoverGainDb(f, crossover) / 20.0);
                res.ConeExcursionMmWithCrossover.Add(xd.Magnitude * 1000.0 * crossoverLinear);
                res.PortVelocityMsWithCrossover.Add(res.PortVelocityMs[^1] * crossoverLinear);
                if (isPassiveRadiator)
                    res.PassiveRadiatorExcursionMmWithCrossover.Add(res.PassiveRadiatorExcursionMm[^1] * crossoverLinear);
            }
        }

        // SPL reference at 1 m from the driver's efficiency and the reference power.
        double refSpl10 = 39.47841760435743 / Math.Pow(SpeedOfSound, 3.0) * Math.Pow(fs, 3.0) * Vas / Qes;
        // The efficiency reference is converted to dB with a floor of 1e-12, so a zero or negative
        // parameter gives a finite, very low level.
        double refSpl = 112 + 10 * Math.Log10(Math.Max(refSpl10, 1e-12));
        // The power reference in dB is floored at 1e-9 W, so the curve stays finite.
        double pref10 = 10.0 * Math.Log10(Math.Max(referencePowerW, 1e-9));
        // With several placed speakers the distance term is already inside splWithRoom through
        // roomDb, so it is not added again to the absolute room curve.
        double absoluteDistanceDb = useBothSpeakers ? 0.0 : freeFieldDb;
        for (int i = 0; i < spl.Count; i++)
        {
            double distanceDb = useBothSpeakers ? multiSpeakerAttenuationDb[i] : freeFieldDb;
            // Both relative curves share the free-field peak as 0 dB, so the room curve shows the
            // room's effect directly as gain above or below that reference.
            double relativeFreeField = spl[i] - freeFieldPeak;
            double relativeRoom = splWithRoom[i] - freeFieldPeak;
            res.SplDbRelativeFreeField.Add(relativeFreeField);
            // Absolute level is reference SPL plus drive power plus distance plus the relative
            // curve. At the free-field peak it equals refSpl + pref10 + distanceDb.
            res.SplDbAbsoluteFreeField.Add(refSpl + pref10 + distanceDb + relativeFreeField);
            res.ListenerDistanceAttenuationDb.Add(distanceDb);
            res.SplDbRelative.Add(relativeRoom);
            double absoluteRoom = refSpl + pref10 + absoluteDistanceDb + relativeRoom;
            res.SplDbAbsolute.Add(absoluteRoom);

            // Listener pressure: source phase plus the room transfer, or the free-field travel delay.
            double phase = Uin[i].Phase + Math.PI / 2.0;
            // The listener phase is the source phase plus π/2 for the jω in pressure. It then adds
            // the room transfer phase when present, and otherwise a plain delay of 2πf·d/c.
            Complex roomTransfer = room[i];
            if (roomTransfer != Complex.Zero)
            {
                phase += roomTransfer.Phase;
            }
            else if (directDistance > 0)
            {
                phase -= 2 * Math.PI * freqs[i] * directDistance / SpeedOfSound;
            }
            // The amplitude is the absolute room level converted from dB back to a linear factor
            // on the same reference scale.
            double amplitude = Math.Pow(10.0, absoluteRoom / 20.0);
            res.ListenerPressureRe.Add(amplitude * Math.Cos(phase));
            res.ListenerPressureIm.Add(amplitude * Math.Sin(phase));

            double diffuseShare = 0.0;
            // The diffuse share is computed only with a room transfer and a non-default scattering
            // setting, and is 0 otherwise.
            if (roomTransfer != Complex.Zero && advancedPlacement != null && advancedPlacement.Scattering != default)
            {
                double roomPower = Math.Pow(10.0, cos[i] / 10.0);
                double coherentPower = roomTransfer.Magnitude * roomTransfer.Magnitude;
                // For example, a room gain of 3 dB gives a total power of about 2.0. A coherent
                // |room|² of 1.5 then leaves a diffuse share of 0.25, clamped to 0..1.
                diffuseShare = roomPower > 0 ? Math.Clamp(1.0 - coherentPower / roomPower, 0.0, 1.0) : 0.0;
            }
            res.ListenerDiffuseShare.Add(diffuseShare);

            if (trackPerChannel)
            {
                // The driver-only and port-only traces use the same free-field reference and
                // distance as the combined curve, so the three can be compared in absolute dB.
                res.SplDbAbsoluteDriverOnly.Add(refSpl + pref10 + distanceDb + (trackDriverSpl[i] - freeFieldPeak));
                res.SplDbAbsolutePortOnly.Add(refSpl + pref10 + distanceDb + (trackPortSplRaw[i] - freeFieldPeak));
            }
            if (crossover != null && crossover.Enabled)
            {
                // The crossover gain is added in dB to the room-relative curve. The absolute
                // version uses the same distance rule as the plain room curve.
                double relativeWithCrossover = relativeRoom + CrossoverGainDb(freqs[i], crossover);
                res.SplDbRelativeWithCrossover.Add(relativeWithCrossover);
                res.SplDbAbsoluteWithCrossover.Add(refSpl + pref10 + absoluteDistanceDb + relativeWithCrossover);
            }
        }

        // The minimum phase of the summed shaping gain gives the phase those filters add, separate
        // from the acoustic phase.
        res.SplShapingPhaseDeg = (from rad in MinimumPhaseRad(ShapingGainDb, freqs)
                                  select rad * 180.0 / Math.PI).ToList();

        // The unwrapped copy removes 2π jumps so that the differences in the group-delay loop stay
        // small and continuous.
        var rawPhaseRad = Uin.Select(u => u.Phase).ToList();
        var unwrappedPhaseRad = Unwrap(rawPhaseRad);
        foreach (double rad in rawPhaseRad)
        {
            double normalized = (rad + Math.PI / 2.0) * 180.0 / Math.PI;
            // The +90° is wrapped into about ±180°. For example, raw 170° becomes 260°,
            // Round(0.72) = 1, and the result is −100°.
            res.SplPhaseDeg.Add(normalized - 360.0 * Math.Round(normalized / 360.0));
        }

        // Group delay τ(f) = −dφ/dω; one-sided differences at the ends, centered inside.
        for (int i = 0; i < N; i++)
        {
            double groupDelay;
            // The end points use one-sided differences, and the first one reads index 1, so the
            // sweep needs at least two points. For example, a drop of 0.1 rad between 99 and 101
            // Hz gives 0.1 / (2π·2) ≈ 7.96 ms.
            if (i == 0)
            {
                double diff = 2 * Math.PI * (freqs[1] - freqs[0]);
                groupDelay = -(unwrappedPhaseRad[1] - unwrappedPhaseRad[0]) / diff;
            }
            else if (i == N - 1)
            {
                double denom = 2 * Math.PI * (freqs[i] - freqs[i - 1]);
                groupDelay = -(unwrappedPhaseRad[i] - unwrappedPhaseRad[i - 1]) / denom;
            }
            else
            {
                double cDiff = 2 * Math.PI * (freqs[i + 1] - freqs[i - 1]);
                groupDelay = -(unwrappedPhaseRad[i + 1] - unwrappedPhaseRad[i - 1]) / cDiff;
            }
            res.GroupDelayMs.Add(groupDelay * 1000.0);
        }

        // A transmission line has no Fc or Qtc here, and PortLengthCm keeps the line length set
        // earlier instead of a port length.
        if (!hasTransmissionLine)
        {
            double alpha = Vas / V_box;
            res.Fc = fs * Math.Sqrt(1 + alpha);
            res.Qtc = Qts * Math.Sqrt(1 + alpha);
            res.PortLengthCm = portLengthCm;
        }

        // F3 is read against the peak of each curve.
        bool hasBaffleStep = baffleStepDb != null;
        // With a baffle step the placed curve is measured from its baffled peak. Otherwise a
        // baffle loss would leave the whole curve below 0 dB and shift F3.
        double placedF3Peak = hasBaffleStep ? placedPeakWithBaffle : placedPeak;
        // The free-field relative curve is referenced to the unbaffled peak, and this shift moves
        // it to the baffled peak. For example, peaks of 90 and 84 dB give +6 dB.
        double freeFieldF3Shift = hasBaffleStep ? freeFieldPeak - freeFieldPeakWithBaffle : 0.0;
        var placedForF3 = splWithRoom.Select(v => v - placedF3Peak).ToList();
        res.F3 = FindF3(res.FrequencyHz, placedForF3);
        res.F3FreeField = FindF3(res.FrequencyHz, freeFieldF3Shift == 0.0
            ? res.SplDbRelativeFreeField
            : res.SplDbRelativeFreeField.Select(v => v + freeFieldF3Shift).ToList());

        // Maximum output: displacement-limited and power-limited SPL, and excursion / velocity at the operating power.
        double operatingPower = operatingPowerWatts ?? Pe;
        for (int i = 0; i < res.FrequencyHz.Count; i++)
        {
            double impedance = res.ImpedanceOhms[i];
            // Current at rated power into Re is √(Pe/Re), and multiplying by |Z| gives the
            // voltage. For example, 100 W, 4 Ω and |Z| = 6 Ω give 30 V. Against 2.83 V at unity
            // drive gain that is a ratio of about 10.6, or +20.5 dB.
            double powerVoltageRatio = (Re > 0 ? impedance * Math.Sqrt(Math.Max(Pe, 0.0) / Re) : 0.0) / (voltageRms * driveGains[i]);
            double operatingVoltageRatio = (Re > 0 ? impedance * Math.Sqrt(Math.Max(operatingPower, 0.0) / Re) : 0.0) / (voltageRms * driveGains[i]);
            double excursion = Math.Max(res.ConeExcursionMm[i], 1e-9);
            // The model is linear, so excursion scales with voltage. The voltage that reaches Xmax
            // is the drive voltage times Xmax over the present excursion. Without an Xmax this
            // limit is infinite.
            double xmaxVoltage = driver.Xmax > 0 ? voltageRms * (driver.Xmax / excursion) : double.PositiveInfinity;
            // A passive radiator with its own Xmax can set a lower limit than the driver, and the
            // smaller voltage is kept.
            if (isPassiveRadiator && box.PassiveRadiatorXmax > 0)
            {
                double prExcursion = Math.Max(res.PassiveRadiatorExcursionMm[i], 1e-9);
                xmaxVoltage = Math.Min(xmaxVoltage, voltageRms * (box.PassiveRadiatorXmax / prExcursion));
            }
            // The limits are added to the free-field absolute SPL, floored at 1e-12 so the
            // logarithm stays finite.
            double displacementLimitedDb = res.SplDbAbsoluteFreeField[i] + 20.0 * Math.Log10(Math.Max(xmaxVoltage / voltageRms, 1e-12));
            double powerLimitedDb = res.SplDbAbsoluteFreeField[i] + 20.0 * Math.Log10(Math.Max(powerVoltageRatio, 1e-12));
            res.MolDisplacementLimitedDb.Add(displacementLimitedDb);
            res.MolPowerLimitedDb.Add(powerLimitedDb);
            // The achievable SPL at each frequency is the lower of the displacement and power
            // limits.
            res.MolMaxSplDb.Add(Math.Min(displacementLimitedDb, powerLimitedDb));

            double xmaxRatio = driver.Xmax > 0 ? driver.Xmax / excursion : double.PositiveInfinity;
            // The operating-power scale is capped at the Xmax ratio. For example, excursion 2 mm,
            // Xmax 10 mm and voltage ratio 8 give scale 5, so 10 mm is reported, never more than
            // Xmax.
            double scale = Math.Min(operatingVoltageRatio, xmaxRatio);
            res.ConeExcursionMmAtRatedPower.Add(excursion * scale);
            res.PortVelocityMsAtRatedPower.Add(res.PortVelocityMs[i] * scale);
            // The list length tells whether this run filled separate front and rear velocities, so
            // the same index is safe to read.
            bool hasFrontRear = res.RearPortVelocityMs.Count > i;
            if (hasFrontRear)
            {
                res.FrontPortVelocityMsAtRatedPower.Add(res.FrontPortVelocityMs[i] * scale);
                res.RearPortVelocityMsAtRatedPower.Add(res.RearPortVelocityMs[i] * scale);
            }
            if (isPassiveRadiator)
            {
                res.PassiveRadiatorExcursionMmAtRatedPower.Add(res.PassiveRadiatorExcursionMm[i] * scale);
            }
            if (crossover != null && crossover.Enabled)
            {
                double excursionWithCrossover = Math.Max(res.ConeExcursionMmWithCrossover[i], 1e-9);
                double xmaxRatioWithCrossover = driver.Xmax > 0 ? driver.Xmax / excursionWithCrossover : double.PositiveInfinity;
                double scaleWithCrossover = Math.Min(operatingVoltageRatio, xmaxRatioWithCrossover);
                res.ConeExcursionMmAtRatedPowerWithCrossover.Add(res.ConeExcursionMmWithCrossover[i] * scaleWithCrossover);
                res.PortVelocityMsAtRatedPowerWithCrossover.Add(res.PortVelocityMsWithCrossover[i] * scaleWithCrossover);
                if (hasFrontRear)
                {
                    // The separate port velocities have no crossover lists of their own, so the
                    // crossover's effect is applied to them as the ratio of crossover to plain
                    // combined velocity.
                    double crossoverRatio = res.PortVelocityMs[i] > 0 ? res.PortVelocityMsWithCrossover[i] / res.PortVelocityMs[i] : 0.0;
                    res.FrontPortVelocityMsAtRatedPowerWithCrossover.Add(res.FrontPortVelocityMs[i] * crossoverRatio * scaleWithCrossover);
                    res.RearPortVelocityMsAtRatedPowerWithCrossover.Add(res.RearPortVelocityMs[i] * crossoverRatio * scaleWithCrossover);
                }
                if (isPassiveRadiator)
                {
                    res.PassiveRadiatorExcursionMmAtRatedPowerWithCrossover.Add(res.PassiveRadiatorExcursionMmWithCrossover[i] * scaleWithCrossover);
                }
            }
        }
        // Finds the frequency where the displacement limit and the power limit trade places as the
        // lower bound.
        res.MolTransitionHz = FindMolTransitionHz(res.FrequencyHz, res.MolDisplacementLimitedDb, res.MolPowerLimitedDb);

        if (roomGain != null && roomGain.Enabled)
        {
            var (extentX, extentY) = RoomHorizontalExtentsM(roomGain);
            // The largest of the horizontal extents and the height sets the room transition. For
            // example, 5 m gives c/10.
            double largestDimension = Math.Max(extentY, Math.Max(extentX, roomGain.RoomHeightCm / 100.0));
            if (largestDimension > 0)
            {
                res.RoomGainTransitionHz = SpeedOfSound / (2.0 * largestDimension);
            }
        }

        if (hasPort)
        {
            double maxPortVelocity = res.PortVelocityMsAtRatedPower.Count > 0 ? res.PortVelocityMsAtRatedPower.Max() : 0.0;
            // The warning tests the highest port velocity at operating power against 17 m/s and
            // prints it to one decimal.
            if (maxPortVelocity > 17.0)
            {
                res.Warnings.Add(new Msg("warn_port_velocity_high", maxPortVelocity.ToString("0.0")));
            }
        }
        if (isPassiveRadiator && box.PassiveRadiatorXmax > 0 && res.PassiveRadiatorExcursionMmAtRatedPower.Count > 0)
        {
            // Excursion at rated power was scaled by the driver's Xmax ratio, not the radiator's,
            // so it can still exceed the radiator's Xmax here.
            double maxPrExcursion = res.PassiveRadiatorExcursionMmAtRatedPower.Max();
            if (maxPrExcursion > box.PassiveRadiatorXmax)
            {
                res.Warnings.Add(new Msg("warn_pr_excursion_high", maxPrExcursion.ToString("0.0"), box.PassiveRadiatorXmax.ToString("0.0")));
            }
        }
        if (hasTransmissionLine)
        {
            double maxLineVelocity = res.PortVelocityMsAtRatedPower.Count > 0 ? res.PortVelocityMsAtRatedPower.Max() : 0.0;
            if (maxLineVelocity > 17.0)
            {
                res.Warnings.Add(new Msg("warn_line_velocity_high", maxLineVelocity.ToString("0.0")));
            }
        }

        // Several speakers without a placed room model add a constant level.
        if (speakerCount > 1 && !useBothSpeakers)
        {
            // Several speakers without the placed model add one constant level to every absolute
            // and maximum-output curve. The relative curves are left unchanged.
            double speakerCountDb = SeparateSpeakerCountGainDb(speakerCount, useBothSpeakers);
            AddConstant(res.SplDbAbsolute, speakerCountDb);
            AddConstant(res.SplDbAbsoluteFreeField, speakerCountDb);
            AddConstant(res.SplDbAbsoluteWithCrossover, speakerCountDb);
            AddConstant(res.MolDisplacementLimitedDb, speakerCountDb);
            AddConstant(res.MolPowerLimitedDb, speakerCountDb);
            AddConstant(res.MolMaxSplDb, speakerCountDb);
            AddConstant(res.SplDbAbsoluteDriverOnly, speakerCountDb);
            AddConstant(res.SplDbAbsolutePortOnly, speakerCountDb);
        }

        // The raw copies are taken after the speaker-count constant and before smoothing, so they
        // hold the unsmoothed absolute levels.
        res.SplDbRelativeRaw = new List<double>(res.SplDbRelative);
        res.SplDbAbsoluteRaw = new List<double>(res.SplDbAbsolute);
        res.SplDbRelativeWithCrossoverRaw = new List<double>(res.SplDbRelativeWithCrossover);
        res.SplDbAbsoluteWithCrossoverRaw = new List<double>(res.SplDbAbsoluteWithCrossover);

        // A fraction of zero turns smoothing off. Only the room curves and their crossover
        // versions are smoothed; the free-field and per-channel curves stay raw.
        if (splSmoothingFractionOfOctave != 0)
        {
            Stopwatch? swSmoothing = CollectPhaseTimings ? Stopwatch.StartNew() : null;
            res.SplDbRelative = ApplySplSmoothing(res.FrequencyHz, res.SplDbRelative, splSmoothingFractionOfOctave);
            res.SplDbAbsolute = ApplySplSmoothing(res.FrequencyHz, res.SplDbAbsolute, splSmoothingFractionOfOctave);
            if (crossover != null && crossover.Enabled)
            {
                res.SplDbRelativeWithCrossover = ApplySplSmoothing(res.FrequencyHz, res.SplDbRelativeWithCrossover, splSmoothingFractionOfOctave);
                res.SplDbAbsoluteWithCrossover = ApplySplSmoothing(res.FrequencyHz, res.SplDbAbsoluteWithCrossover, splSmoothingFractionOfOctave);
            }
            if (swSmoothing is not null)
            {
                swSmoothing.Stop();
                res.SmoothingMs = swSmoothing.Elapsed.TotalMilliseconds;
            }
        }

        // The local functions below capture the method's locals (listenerEvalMs, the shaping
        // settings), so they are declared after the return.
        return res;

        // Evaluates listener images, accumulating the time spent when phase timings are collected.
        T TimeListenerEval<T>(Func<T> evaluate)
        {
            // Without timing collection the evaluator runs directly and adds no stopwatch cost.
            if (!CollectPhaseTimings)
            {
                return evaluate();
            }
            var sw = Stopwatch.StartNew();
            T result = evaluate();
            sw.Stop();
            // The time is summed across all speakers' evaluations, and the total is reported once
            // the geometry stopwatch stops.
            listenerEvalMs += sw.Elapsed.TotalMilliseconds;
            return result;
        }

        // Gain of the signal shaping (pre-amp, baffle step, tone shaping) at a frequency.
        double ShapingGainDb(double freq)
        {
            // This follows the drive-gain steps of the main loop but also adds the baffle step, so
            // the shaping phase covers every gain applied to the SPL curve.
            double gainDb = (preAmpGainDb?.Invoke(freq) ?? 0) + (baffleStepDb?.Invoke(freq) ?? 0);
            if (toneShaping != null)
            {
                gainDb += ShelfGainDb(toneShaping.BassShelf, freq, true);
                gainDb += ShelfGainDb(toneShaping.TrebleShelf, freq, false);
                if (toneShapingLinkwitzApplicable)
                {
                    double sourceDb = SecondOrderFilterGainDb(freq, toneShapingSourceFcHz, toneShapingSourceQtc, true);
                    gainDb += LinkwitzTransformGainDb(toneShaping.LinkwitzTransform, freq, sourceDb);
                }
            }
            return gainDb;
        }
    }
}
