/*
 * Builds passive crossover networks as ordered element lists and evaluates them at one frequency
 * as chained complex voltage dividers. It also holds static room-acoustics helpers: a port-pipe
 * transfer ratio, listener distance and distance loss, porous-layer and roughness-scattering
 * losses, air absorption, and image-source room geometry. A network comes from NamedFilterElements
 * or LadderAsNetwork, and EvaluateNetwork walks it from the driver end back to the source. Room
 * images are made in two stages. BuildRoomImageGeometry enumerates per-axis images through
 * AxisImages and WallHitCounts and prunes weak ones with tabulated reflectivity powers.
 * EvaluateImagesAtListener then turns each surviving image into a distance and emission direction
 * for one listener position.
 */
using System.Numerics;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services
{
    public partial class AcousticsEngine
    {
        // Evaluates an ordered PassiveNetwork at one frequency: each series element adds its
        // impedance, each shunt element hangs off the node after it, and the result is a
        // voltage divider ending at the driver. Returns the transfer function H = V_driver /
        // V_in and the network-plus-driver impedance seen by the source. The asymptotic
        // behaviour of a plain LC filter therefore emerges from the math rather than being
        // hard-coded per filter shape.
        public static (Complex Transfer, Complex ZIn) EvaluateNetwork(PassiveNetwork network, double frequencyHz, Complex driverZ)
        {
            // Flooring the frequency at 1e-6 Hz keeps omega strictly positive, even for a 0 Hz or
            // negative request.
            double omega = 2 * double.Pi * Math.Max(frequencyHz, 1e-6);
            Complex z = driverZ;
            Complex h = Complex.One;
            // The walk runs from the last element, which is nearest the driver, back to the first,
            // which is nearest the source. z holds the load seen looking toward the driver. For
            // one series inductor with jXL = j6.28 ahead of an 8 Ω driver, zNew = 8 + j6.28 and h
            // = 8/(8 + j6.28), so |h| ≈ 0.787, about -2.1 dB.
            for (int i = network.Elements.Count - 1; i >= 0; i--)
            {
                CircuitElement el = network.Elements[i];
                Complex zi = ElementImpedance(el, omega);
                if (el.Position == ElementPosition.Series)
                {
                    Complex zNew = zi + z;
                    // A series element divides the voltage between itself and the downstream load,
                    // so the factor z/(zi + z) is multiplied into h. If the total impedance is
                    // effectively zero, the factor is taken as zero rather than dividing by it.
                    h *= zNew.Magnitude < 1e-15 ? Complex.Zero : z / zNew;
                    z = zNew;
                }
                else
                {
                    // A shunt element sits across the node, so the node voltage ratio h is
                    // unchanged and only the load impedance is reduced by the parallel
                    // combination.
                    z = ParallelImpedance(zi, z);
                }
            }
            // h is the product of every series divider ratio. z is the impedance of the whole
            // network plus driver as seen from the input.
            return (h, z);
        }

        /// <summary>
        /// Converts |H| to decibels. The 1e-15 floor caps the result at -300 dB instead of taking
        /// log10 of zero.
        /// </summary>
        public static double NetworkGainDb(PassiveNetwork network, double frequencyHz, Complex driverZ)
        {
            const double k = 20.0;
            var (transfer, _) = EvaluateNetwork(network, frequencyHz, driverZ);
            return k * Math.Log10(Math.Max(transfer.Magnitude, 1e-15));
        }

        // Returns null plus a non-localized error code when the output is not applicable.
        public static (List<CircuitElement>? Elements, string? Error) NamedFilterElements(NamedFilter filter, NamedFilterInputs inputs)
        {
            // These helpers take SI values and store inductors in mH, capacitors in µF and
            // resistors in Ω, each rounded to two decimals.
            CircuitPart L(double henries) => new() { Kind = PartKind.Inductor, Value = Math.Round(henries * 1000, 2) };
            CircuitPart C(double farads) => new() { Kind = PartKind.Capacitor, Value = Math.Round(farads * 1e6, 2) };
            CircuitPart R(double ohms) => new() { Kind = PartKind.Resistor, Value = Math.Round(ohms, 2) };
            double z = inputs.ImpedanceOhms;
            double f = inputs.FrequencyHz;
            double w = 2 * double.Pi * f;
            // A non-positive Q falls back to 0.7071, the Butterworth value.
            double q = inputs.Q > 0 ? inputs.Q : 0.7071;
            string label = filter.ToString();
            // These four shapes take their values from impedance, level or driver parameters
            // rather than a crossover frequency. Every other shape, including BaffleStep, needs f
            // > 0.
            bool frequencyOptional =
                filter is NamedFilter.SeriesResistor or NamedFilter.Zobel
                    or NamedFilter.ResonanceTrap or NamedFilter.TweeterProtection;
            // A non-positive impedance rejects every shape, before the switch is reached.
            if (z <= 0 || (!frequencyOptional && f <= 0))
            {
                return (null, "network_missing_frequency");
            }

            // The level defaults to 3 dB for the series resistor and the notch. BaffleStep applies
            // its own 6 dB default below.
            double levelDb = inputs.LevelDb > 0 ? inputs.LevelDb : 3.0;
            switch (filter)
            {
                case NamedFilter.FirstOrderLowpass:
                    // L = Z/ω makes the reactance equal Z at f. For 8 Ω at 2000 Hz, ω ≈ 12566 and
                    // L ≈ 0.637 mH, stored as 0.64.
                    return (new List<CircuitElement> { Series(L(z / w)) }, null);
                case NamedFilter.FirstOrderHighpass:
                    // C = 1/(ωZ) makes the capacitive reactance equal Z at f. For 8 Ω at 2000 Hz
                    // this gives about 9.95 µF.
                    return (new List<CircuitElement> { Series(C(1.0 / (w * z))) }, null);
                case NamedFilter.SecondOrderLowpass:
                    // L = Z/(Qω) and C = Q/(ωZ) give LC = 1/ω², so the pair resonates at f
                    // whatever Q is chosen. For 8 Ω, 2000 Hz and Q 0.7071, this gives about 0.90
                    // mH and 7.03 µF.
                    return (new List<CircuitElement> { Series(L(z / (q * w))), Shunt(C(q / (w * z))) }, null);
                case NamedFilter.SecondOrderHighpass:
                    return (new List<CircuitElement> { Series(C(q / (w * z))), Shunt(L(z / (q * w))) }, null);
                case NamedFilter.DampedSecondOrderLowpass:
                    // Same values as the plain second-order lowpass, but the shunt branch has R =
                    // Z/4 in series with the capacitor.
                    return (new List<CircuitElement>
                    {
                        Series(L(z / (q * w))),
                        Shunt(C(q / (w * z)), R(z / 4.0))
                    }, null);
                case NamedFilter.DampedSecondOrderHighpass:
                    return (new List<CircuitElement>
                    {
                        Series(C(q / (w * z))),
                        Shunt(L(z / (q * w)), R(z / 4.0))
                    }, null);
                case NamedFilter.ThirdOrderLowpass:
                    // The list runs source to driver: 3Z/(2ω), then a shunt capacitor of 4/(3Zω),
                    // then Z/(2ω) next to the driver.
                    return (new List<CircuitElement> { Series(L(3 * z / (2 * w))), Shunt(C(4.0 / (3 * z * w))), Series(L(z / (2 * w))) }, null);
                case NamedFilter.ThirdOrderHighpass:
                    return (new List<CircuitElement> { Series(C(2.0 / (3 * z * w))), Shunt(L(3 * z / (4 * w))), Series(C(2.0 / (z * w))) }, null);
                case NamedFilter.SeriesResistor:
                    // R = Z·(10^(dB/20) − 1) makes Z/(Z + R) equal the requested attenuation for a
                    // resistive load. For 8 Ω and 3 dB, 10^0.15 ≈ 1.4125, so R ≈ 3.30 Ω.
                    return (new List<CircuitElement> { Series(R(z * (Math.Pow(10.0, levelDb / 20.0) - 1.0))) }, null);
                case NamedFilter.Zobel:
                {
                    // The Zobel needs both Re and Le. Le arrives in mH, so it is divided by 1000
                    // before C = Le/Re². For Re = 6 Ω and Le = 0.5 mH, C ≈ 13.9 µF in series with
                    // 6 Ω.
                    if (inputs.ReOhms == null || inputs.ReOhms <= 0 || inputs.LeMh == null || inputs.LeMh <= 0)
                    {
                        return (null, "network_missing_re_le");
                    }
                    double re = inputs.ReOhms.Value;
                    return (new List<CircuitElement>
                    {
                        Shunt(R(re), C(inputs.LeMh.Value / 1000.0 / (re * re)))
                    }, null);
                }
                case NamedFilter.ResonanceTrap:
                    if (inputs.ReOhms == null || inputs.ReOhms <= 0 || inputs.FsHz == null || inputs.FsHz <= 0
                        || inputs.Qes == null || inputs.Qes <= 0 || inputs.Qms == null || inputs.Qms <= 0)
                    {
                        return (null, "network_missing_ts");
                    }
                    double reTrap = inputs.ReOhms.Value, fs = inputs.FsHz.Value, qes = inputs.Qes.Value, qms = inputs.Qms.Value;
                    // lt·ct = 1/(2π·fs)², so this series R-L-C shunt branch resonates at fs. R =
                    // Re·(1 + Qes/Qms).
                    double lt = qes * reTrap / (2d * double.Pi * fs), ct = 1.0 / (2d * double.Pi * fs * reTrap * qes);
                    return (new List<CircuitElement>
                    {
                        Shunt(R(reTrap + reTrap * qes / qms), L(lt), C(ct))
                    }, null);
                case NamedFilter.Notch:
                    // The L, C and R are in parallel with each other as one series element. lN =
                    // Z/2 gives L = (Z/2)/ω and C = 1/(ω·Z/2), with LC = 1/ω², so the LC pair
                    // resonates at f. At resonance the parallel LC leaves only R in the path, and
                    // R uses the same level formula as the series resistor, which sets the notch
                    // depth.
                    double lN = z / 2.0;
                    return (new List<CircuitElement> { Element(ElementPosition.Series, L(lN / w), C(1.0 / (w * lN)), R(z * (Math.Pow(10.0, levelDb / 20.0) - 1.0))) }, null);
                case NamedFilter.BaffleStep:
                {
                    // The returned inductance is divided by 1000 and then multiplied by 1000
                    // inside L(), so the stored value equals it rounded. It therefore passes
                    // through in the units it arrives in. It forms an L‖R pair in the series path.
                    var (rb, lbH) = BaffleStepCorrectionComponents(f, z, inputs.LevelDb > 0 ? inputs.LevelDb : 6.0);
                    return (new List<CircuitElement>
                    {
                        Element(ElementPosition.Series, L(lbH / 1000.0), R(rb))
                    }, null);
                }
                case NamedFilter.TweeterProtection:
                    // The fuse is a single series part with a fixed value of 1.0. No input is used
                    // beyond the impedance check.
                    return (new List<CircuitElement> { Series(new CircuitPart { Kind = PartKind.Fuse, Value = 1.0 }) }, null);
                default:
                    // Any other shape gets the same error code as a missing frequency.
                    return (null, "network_missing_frequency");
            }
        }

        // One part in the series path.
        private static CircuitElement Series(CircuitPart part) =>
            new() { Position = ElementPosition.Series, Parts = { part } };

        // A shunt branch across the driver; its parts are in series with one another.
        private static CircuitElement Shunt(params CircuitPart[] parts) =>
            new() { Position = ElementPosition.Shunt, Parts = parts.ToList() };

        // Parts in parallel with one another at the given position (a parallel trap or an L‖R).
        private static CircuitElement Element(ElementPosition position, params CircuitPart[] parts) =>
            new() { Position = position, Parts = parts.ToList(), PartsInParallel = true };

        // Summarises a simple ladder - one optional series element closest to the source, one
        // optional shunt element hanging off the driver, and an optional L-pad - as the
        // equivalent explicit list-and-position PassiveNetwork. The UI still models new designs as
        // ladders; this keeps the circuit response and the schematic rendering on one code path.
        public static PassiveNetwork LadderAsNetwork(double? seriesValue, PartKind seriesKind, double? shuntValue,
            PartKind shuntKind, (double Series, double Shunt)? pad)
        {
            // Unlike the NamedFilterElements helpers, no unit conversion happens here. Values are
            // only rounded to two decimals.
            CircuitElement One(ElementPosition position, PartKind kind, double value) => new()
            {
                Position = position,
                Parts = { new CircuitPart { Kind = kind, Value = Math.Round(value, 2) } }
            };
            var network = new PassiveNetwork();
            // A null nullable value compares false with 0, so a missing or non-positive series or
            // shunt value adds nothing. The series part goes first, on the source side, and the
            // shunt second, so any pad ends up nearest the driver.
            if (seriesValue > 0) network.Elements.Add(One(ElementPosition.Series, seriesKind, seriesValue.Value));
            if (shuntValue > 0) network.Elements.Add(One(ElementPosition.Shunt, shuntKind, shuntValue.Value));
            // Matches only a non-null pad tuple and deconstructs it.
            if (pad is (double padSeries, double padShunt))
            {
                if (padSeries > 0) network.Elements.Add(One(ElementPosition.Series, PartKind.Resistor, padSeries));
                // Given a pad, its shunt resistor is added whatever its value, while its series
                // resistor is skipped when non-positive.
                network.Elements.Add(One(ElementPosition.Shunt, PartKind.Resistor, padShunt));
            }
            return network;
        }

        /// <summary>
        /// Returns the complex ratio (r + γ)/(r·cosh γ + sinh γ). Here γ = (α + jk)·L combines a
        /// viscous loss term, proportional to sqrt(ω) over radius, with the wavenumber.
        /// Non-positive length, radius or frequency returns exactly 1.
        /// </summary>
        public static Complex PortPipeRatio(double frequencyHz, double effectiveLengthM, double radiusM)
        {
            if (effectiveLengthM <= 0 || radiusM <= 0 || frequencyHz <= 0)
            {
                return Complex.One;
            }
            double omega = 2 * double.Pi * frequencyHz;
            double k = omega / SpeedOfSound;
            Complex gamma = new Complex(1.475 * Math.Sqrt(omega * AirKinematicViscosity / 2) / (radiusM * SpeedOfSound), k) * effectiveLengthM;
            // sigma = (ka)²/2, and radiation = sigma/(1 + sigma) stays below 1. For ka = 0.1,
            // sigma = 0.005 and radiation ≈ 0.004975.
            double sigma = k * radiusM * (k * radiusM) / 2.0;
            double radiation = sigma / (1 + sigma);
            Complex denominator = radiation * Complex.Cosh(gamma) + Complex.Sinh(gamma);
            // As γ and radiation shrink toward zero the ratio tends to γ/sinh γ, which approaches
            // 1. A zero denominator also yields 1.
            return denominator != Complex.Zero ? (radiation + gamma) / denominator : Complex.One;
        }

        /// <summary>
        /// Without an advanced placement config the loss is 0 dB. Otherwise it is -20·log10(d)
        /// relative to 1 m: 2 m gives about -6.02 dB, and the 0.1 m floor caps the gain at +20 dB.
        /// </summary>
        private static double ListenerDistanceAttenuationDb(RoomAdvancedPlacementConfig? advanced, bool roomModelingEnabled)
        {
            if (advanced is null) return 0;
            return -20.0 * Math.Log10(roomModelingEnabled
                ? ListenerDistanceM(advanced)
                : FreeFieldListenerDistanceM(advanced));
        }

        // Manual listener/speaker distance from XY plane placement when enabled; otherwise derived from 3D coordinates.
        // Both paths floor the distance at 0.1 m to keep -20·log10(d) finite.
        internal static double FreeFieldListenerDistanceM(RoomAdvancedPlacementConfig advanced)
        {
            // A manual listener distance is honoured only on the free-field path. With room
            // modelling on, the caller goes straight to the 3D coordinates.
            return advanced.ListenerDistanceCm is { } manualCm
                ? Math.Max(manualCm / 100.0, 0.1)
                : ListenerDistanceM(advanced);
        }

        private static double ListenerDistanceM(RoomAdvancedPlacementConfig advanced)
        {
            double dx = advanced.SpeakerXCm - advanced.ListenerXCm;
            double dy = advanced.SpeakerYCm - advanced.ListenerYCm;
            double dz = advanced.SpeakerZCm - advanced.ListenerZCm;
            // Coordinates are in centimetres, and the distance is returned in metres.
            return Math.Max(Math.Sqrt(dx * dx + dy * dy + dz * dz) / 100.0, 0.1);
        }

        /// <summary>
        /// Energy reflection 1 − α becomes amplitude reflection through the square root, scaled by
        /// the clamped base value. With base 0.9 and α = 0.36, the result is 0.9 × 0.8 = 0.72.
        /// </summary>
        internal static double CombinedBoundaryReflectivity(double f, double baseReflectivity, double flowResistivity, double thicknessM) =>
            Math.Clamp(baseReflectivity, 0, 1) * Math.Sqrt(1 - PorousAbsorberAbsorption(f, flowResistivity, thicknessM));

        // Absorption 1 - |R|^2 of a rigidly backed porous layer, from an empirical wave impedance
        // and propagation constant that depend on f / flow resistivity.
        internal static double PorousAbsorberAbsorption(double f, double flowResistivity, double thicknessM)
        {
            // Missing layer data or a non-positive frequency means no absorption.
            if (flowResistivity <= 0 || thicknessM <= 0 || f <= 0)
            {
                return 0;
            }

            double rhoOverRs = 412.972; // characteristic impedance of air
            double r = f / flowResistivity;
            // invR = 2 − log10(f/σ), so it drops to zero once f is at least 100 times the flow
            // resistivity, and the layer then counts as non-absorbing. For σ = 10000 and f = 1000,
            // r = 0.1 and invR = 3.
            double invR = 2 - Math.Log10(r);
            if (invR <= 0)
            {
                return 0;
            }

            double x7 = Math.Pow(invR, 6.2); // x_7
            double x9 = Math.Pow(invR, 4.1); // x_9

            // Both the layer impedance and its complex wavenumber are air's values scaled by
            // corrections that grow with powers of invR. A lower f/σ therefore departs further
            // from air.
            Complex zcOverRhoC = rhoOverRs * new Complex(1 + 0.27e-3 * x7, -4.7e-3 * x9);
            double k0 = 2 * double.Pi * f / SpeedOfSound;
            Complex ko = new(k0 * (1 + 0.4e-3 * x7), -k0 * (6.9e-3 * x9));
            // The value scales the complex wavenumber by the layer thickness. The quotient on the
            // next line is tan(ko·d), so dividing by it below gives zs = −j·Zc·cot(ko·d) for the
            // rigidly backed layer.
            Complex tanTerm = new Complex(ko.Real * thicknessM, ko.Imaginary * thicknessM);
            Complex cotKoD = Complex.Sin(tanTerm) / Complex.Cos(tanTerm);
            // A near-zero tangent would make zs unbounded, so that case is reported as no
            // absorption.
            if (Complex.Abs(cotKoD) < 1e-9)
            {
                return 0;
            }

            Complex zs = -Complex.ImaginaryOne * zcOverRhoC / cotKoD; // cot = 1/tan
            // The reflection factor is taken against the same reference impedance that scales zc.
            double reflectivity = Complex.Abs((zs - rhoOverRs) / (zs + rhoOverRs));
            // Hard-wall guard in case |R| exceeds 1.
            return Math.Clamp(1.0 - reflectivity * reflectivity, 0, 0.999);
        }

        /// <summary>
        /// Being static, one setting applies process-wide to every caller.
        /// </summary>
        public static bool CollectPhaseTimings { get; set; }

        internal static (double AngleDeg, double Nu) EmissionOnMeasuredGrid(double cos, double rayZ, double aimZ, double zSign)
        {
            // The angle off the aim axis is returned in tens of degrees. For example, cos = 0.6
            // gives 53.13° and returns 5.313.
            double angle = Math.Acos(Math.Clamp(cos, -1, 1)) * 180.0 / double.Pi / 10.0;
            double horiz2 = 1 - cos * cos;
            double aim2 = 1 - aimZ * aimZ;
            // When the ray lies on the aim axis or the aim is vertical, there is no defined plane,
            // and nu is 0.
            if (horiz2 < 1e-12 || aim2 < 1e-12)
            {
                return (angle, 0);
            }
            // nuRaw is the ray component along the direction perpendicular to the aim in its
            // vertical plane, with the sign flipped by zSign. With aim (0,1,0) and ray
            // (0,0.6,0.8), horiz2 = 0.64 and nuRaw = 0.8, so nu = 1, fully vertical. A ray
            // (0.8,0.6,0) gives nu = 0.
            double nuRaw = zSign * (rayZ - aimZ * cos) / Math.Sqrt(aim2);
            double nu = Math.Clamp(nuRaw * nuRaw / horiz2, 0, 1);
            // nu is the squared share of the off-axis deviation lying in that vertical direction,
            // clamped to [0,1] and re-signed from nuRaw.
            return (angle, nuRaw >= 0 ? nu : -nu);
        }

        private static List<RoomImage> EvaluateImagesAtListener(
            List<RoomImageGeometry> geometry,
            double lxCm, double lyCm, double lzCm,
            double aimXM = 0, double aimYM = 0, double aimZM = 0,
            bool useDirectivity = false)
        {
            // Listener coordinates arrive in centimetres while image positions are in metres.
            double lx = lxCm / 100.0, ly = lyCm / 100.0, lz = lzCm / 100.0;
            var result = new List<RoomImage>(geometry.Count);
            foreach (var g in geometry)
            {
                double dx = g.PosXM - lx;
                double dy = g.PosYM - ly;
                double dz = g.PosZM - lz;
                double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // Without directivity, or for an image at the listener, each image keeps sine 0,
                // candidate 1, angle 0 and nu 0.
                double sine = 0, candidate = 1, nu = 0, angleDeg = 0;
                if (useDirectivity && d > PolygonGeometryEpsilon)
                {
                    // Each mirroring on an axis reverses the aim component along it. An odd total
                    // of hits on that axis's two walls negates it, and an even total leaves it
                    // unchanged.
                    double iAimX = (g.NX0 + g.NXL) % 2 == 0 ? aimXM : -aimXM;
                    double iAimY = (g.NY0 + g.NYL) % 2 == 0 ? aimYM : -aimYM;
                    bool iUpFlips = (g.NZ0 + g.NZL) % 2 == 0;
                    double iAimZ = iUpFlips ? aimZM : -aimZM;
                    // Unit propagation direction from the image toward the listener.
                    double ux = -dx / d, uy = -dy / d, uz = -dz / d;
                    double cos = Math.Clamp(ux * iAimX + uy * iAimY + uz * iAimZ, -1, 1);
                    // Sine of angle off the flipped baffle normal (used by pistonic-edge effects).
                    sine = cos < 0 ? -1 : Math.Sqrt(Math.Max(1 - cos * cos, 0));
                    candidate = DirectivityProfile.BoxShape(cos);
                    // The vertical sense is mirrored for images with an odd number of floor and
                    // ceiling hits, so nu keeps its up and down meaning.
                    var emission = EmissionOnMeasuredGrid(cos, uz, iAimZ, iUpFlips ? 1 : -1);
                    angleDeg = emission.AngleDeg;
                    nu = emission.Nu;
                }
                result.Add(new RoomImage(d, g.NX0, g.NXL, g.NY0, g.NYL, g.NZ0, g.NZL, sine, candidate, angleDeg, nu));
            }
            return result;
        }

        private static (double X, double Y, double Z) SpeakerAimUnitVector(RoomAdvancedPlacementConfig advanced, double listenerXCm, double listenerYCm, double listenerZCm)
        {
            var aiming = advanced.Aiming;
            // Straight-ahead aiming ignores both positions.
            if (aiming == SpeakerAiming.StraightAhead)
            {
                // Straight-ahead aiming fires along +Y.
                return (0, 1, 0);
            }
            double ax = listenerXCm - advanced.SpeakerXCm;
            double ay = listenerYCm - advanced.SpeakerYCm;
            double az = listenerZCm - advanced.SpeakerZCm;
            double m = Math.Sqrt(ax * ax + ay * ay + az * az);
            // If the speaker and listener coincide, the aim falls back to +Y instead of dividing
            // by a near-zero length.
            return m < PolygonGeometryEpsilon ? (0, 1, 0) : (ax / m, ay / m, az / m);
        }

        // Per-axis (msi, ms) hit counts for reflection order n.
        private static (int Msi, int Ms) WallHitCounts(int n)
        {
            // Order zero is the source itself, with no wall hits.
            if (n == 0)
            {
                return (0, 0);
            }
            int msi = 0, ms = 0;
            // Hits alternate between the two walls, and the total equals |n|. For n = 3 the steps
            // go ms, msi, ms, giving (1,2). For n = −1 the result is (1,0), and for n = −2 it is
            // (1,1).
            if (n > 0)
            {
                for (int n2 = 1; n2 <= n; n2++)
                {
                    if (n2 % 2 == 0) msi++; else ms++;
                }
            }
            else
            {
                for (int k = -n, n2 = 0; n2 < k; n2++)
                {
                    if (-n2 % 2 == 0) msi++; else ms++;
                }
            }
            return (msi, ms);
        }

        // 1-D axis images for one listener axis. Each entry is {position in metres,
        // first-surface hits, second-surface hits}; the geometric image positions and hit
        // counts are identical at every frequency, so they are computed once per image set.
        private static List<(double PosM, int Msi, int Ms)> AxisImages(double lengthM, double sourceM, int maxOrder)
        {
            var axis = new List<(double, int, int)>();
            // Each n yields an even image at 2nL + s and an odd image at 2nL − s, so an axis holds
            // 2·(2·maxOrder + 1) entries. With L = 4 and s = 1, n = 0 odd gives −1 with one hit on
            // the wall at 0. n = 1 odd gives 7 with one hit on the far wall.
            for (int n = -maxOrder; n <= maxOrder; n++)
            {
                for (int sign = 0; sign <= 1; sign++)
                {
                    // even image: x = 2n*m + ms ; odd image: x = 2n*m - ms
                    int hits = sign == 0 ? 2 * n : 2 * n - 1;
                    double p = sign == 0 ? (2 * n * lengthM) + sourceM : (2 * n * lengthM) - sourceM;
                    var (msi, ms) = WallHitCounts(hits);
                    axis.Add((p, msi, ms));
                }
            }
            return axis;
        }

        private static List<RoomImageGeometry> BuildRoomImageGeometry(double widthCm, double lengthCm, double heightCm,
            double sxCm, double syCm, double szCm,
            double baseReflLeft, double baseReflRight, double baseReflFront, double baseReflBack, double baseReflFloor, double baseReflCeiling,
            int maxOrder,
            System.Threading.CancellationToken cancellationToken = default)
        {
            var result = new List<RoomImageGeometry>();
            if (widthCm <= 0 || lengthCm <= 0 || heightCm <= 0)
            {
                return result;
            }
            double widthM = widthCm / 100.0;
            double lengthM = lengthCm / 100.0;
            double heightM = heightCm / 100.0;
            double sourceXM = sxCm / 100.0;
            double sourceYM = syCm / 100.0;
            double sourceZM = szCm / 100.0;
            // msi counts hits on the wall at coordinate 0 and ms hits on the wall at the axis
            // length. That is why the 0-side tables (left, front, floor) are indexed by msi below.
            var xs = AxisImages(widthM, sourceXM, maxOrder);
            var ys = AxisImages(lengthM, sourceYM, maxOrder);
            var zs = AxisImages(heightM, sourceZM, maxOrder);
            // Per-wall powers are pure functions of the hit counts, so reflectivity^n is looked up
            // from a table instead of recomputed.
            var powX0 = BuildPowTable(baseReflLeft, RoomImagePowTableSize);
            // Hit counts are used directly as indices, so each must stay below
            // RoomImagePowTableSize.
            var powXL = BuildPowTable(baseReflRight, RoomImagePowTableSize);
            var powY0 = BuildPowTable(baseReflFront, RoomImagePowTableSize);
            var powYL = BuildPowTable(baseReflBack, RoomImagePowTableSize);
            var powZ0 = BuildPowTable(baseReflFloor, RoomImagePowTableSize);
            var powZL = BuildPowTable(baseReflCeiling, RoomImagePowTableSize);
            // The product is formed in long so three large axis counts cannot overflow int. The
            // reserved capacity is capped at 1.5 million.
            long estimate = (long)xs.Count * ys.Count * zs.Count;
            result.Capacity = (int)Math.Min(estimate, 1_500_000L);
            // Images whose combined reflectivity product falls below 1e-5 are skipped.
            foreach (var (txm, tmsi, tms) in xs)
            {
                // Cancellation is checked per x and per y entry but not inside the innermost loop.
                cancellationToken.ThrowIfCancellationRequested();
                // When the x-factor alone falls below 1e-5, the y and z loops for that image are
                // skipped entirely. With reflectivity 0.5 on both x walls, 16 hits give 1.53e-5
                // and stay, while 17 hits give 7.6e-6 and are dropped.
                double pX = powX0[tmsi] * powXL[tms];
                if (pX < 1e-5)
                {
                    continue;
                }
                foreach (var (tym, ymsi, yms) in ys)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    double pXY = pX * powY0[ymsi] * powYL[yms];
                    if (pXY < 1e-5)
                    {
                        continue;
                    }
                    foreach (var (tzm, zmsi, zms) in zs)
                    {
                        double pXYZ = pXY * powZ0[zmsi] * powZL[zms];
                        if (pXYZ < 1e-5)
                        {
                            continue;
                        }
                        result.Add(new RoomImageGeometry(txm, tym, tzm, tmsi, tms, ymsi, yms, zmsi, zms));
                    }
                }
            }
            // Unused reserved space is released only when less than half of it was filled.
            if (result.Count < result.Capacity / 2)
            {
                result.TrimExcess();
            }
            return result;
        }

        /// <summary>
        /// Unlike ListenerDistanceM, this applies no 0.1 m floor, so coincident points give 0.
        /// </summary>
        private static double DirectDistanceM(double sxCm, double syCm, double szCm, double lxCm, double lyCm, double lzCm)
        {
            double dx = (sxCm - lxCm) / 100.0;
            double dy = (syCm - lyCm) / 100.0;
            double dz = (szCm - lzCm) / 100.0;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // ISO 9613-1 air absorption coefficient (dB per metre) at 20 °C.
        public static double AirAbsorptionDbPerMetre(double frequencyHz)
        {
            // A non-positive frequency gives no absorption.
            if (frequencyHz <= 0)
            {
                return 0;
            }
            const double t = 293.15;
            double vibrational = Math.Pow(10, -6.8346 * Math.Pow(273.16 / t, 1.261) + 4.6151);
            double tm = 50 * vibrational;
            double nitrogen = 24 + 40400 * tm * (0.02 + tm) / (0.391 + tm);
            double oxygen = 9 + 280 * tm;
            double f2 = frequencyHz * frequencyHz;
            const double classical = 1.84e-11;
            double rotational = 0.01275 * Math.Exp(-2239.1 / t) / (nitrogen + f2 / nitrogen);
            double vibrational2 = 0.1068 * Math.Exp(-3352 / t) / (oxygen + f2 / oxygen);
            // The factor 8.686 converts nepers to decibels. The attenuation grows with f² times
            // the sum of the classical and two relaxation terms.
            return 8.686 * f2 * (classical + rotational + vibrational2);
        }

        private static bool AirAbsorptionApplies(double fMaxHz)
        {
            return fMaxHz > AirAbsorptionMinSweepFMaxHz;
        }

        private static double SurfaceRoughnessMetres(SurfaceScattering scattering)
        {
            // Off, and any value not listed, means a smooth surface with zero roughness.
            return scattering switch
            {
                SurfaceScattering.Low => 1e-3,
                SurfaceScattering.Medium => 2.5e-3,
                SurfaceScattering.High => 6e-3,
                _ => 0
            };
        }

        // Roughness-based scattering coefficient 1 - exp(-(2 k h)^2), capped at ScatteringMaxCoefficient.
        private static double ScatteringCoefficient(double frequencyHz, double roughnessM)
        {
            if (roughnessM <= 0 || frequencyHz <= 0)
            {
                return 0;
            }
            double k = 2 * double.Pi * frequencyHz / SpeedOfSound;
            double p = 2 * k * roughnessM;
            // The coefficient is 1 − exp(−(2kh)²) before the cap. At 2kh = 1 it reaches about
            // 0.63.
            return Math.Min(1 - Math.Exp(-(p * p)), ScatteringMaxCoefficient);
        }

        private static double SpecularEnergyFraction(double scatteringCoefficient, int reflectionOrder)
        {
            if (reflectionOrder <= 0 || scatteringCoefficient <= 0)
            {
                return 1d;
            }
            // Each reflection keeps the unscattered share 1 − s. For s = 0.2 at order 3, the
            // result is 0.8³ = 0.512. Order 0 or no scattering returns 1.
            return Math.Pow(1d - scatteringCoefficient, reflectionOrder);
        }

        public static bool ScatteringApplies(RoomAdvancedPlacementConfig advanced) =>
            advanced.Scattering != SurfaceScattering.Off;

        // Scattering coefficient using the configured surface roughness.
        public static double ScatteringCoefficientAt(
            RoomAdvancedPlacementConfig advanced,
            double frequencyHz) =>
            ScatteringCoefficient(frequencyHz, SurfaceRoughnessMetres(advanced.Scattering));

        // Direct (specular) share of the wall/floor reflected sum at a frequency.
        public static double SpecularShareAt(
            RoomAdvancedPlacementConfig advanced,
            double frequencyHz,
            int reflectionOrder)
        {
            double w = ScatteringCoefficientAt(advanced, frequencyHz);
            return SpecularEnergyFraction(w, reflectionOrder);
        }

        // Wall reflectivity at a frequency: the base percentage, optionally reduced by the
        // absorption of a porous layer of the given material and thickness.
        private static double WallReflectivityAtFrequency(
            double f,
            double basePercent,
            AbsorbentMaterial material,
            double thicknessCm,
            bool useFrequencyDependentAbsorption)
        {
            // The percentage is clamped to 0–100 %. When frequency dependence is off, the material
            // and thickness are ignored.
            double baseReflectivity = Math.Clamp(basePercent / 100.0, 0, 1);
            if (!useFrequencyDependentAbsorption)
            {
                return baseReflectivity;
            }
            double flowResistivity = AbsorbentMaterialCatalog.FlowResistivity(material);
            // Thickness is converted from centimetres to metres for the absorber model.
            return CombinedBoundaryReflectivity(f, baseReflectivity, flowResistivity, thicknessCm / 100.0);
        }

        private static double[] BuildPowTable(double baseValue, int size)
        {
            var table = new double[size];
            // table[i] = base^i, for example 1, 0.8, 0.64 for base 0.8. Writing table[0]
            // unconditionally means size must be at least 1.
            table[0] = 1.0;
            for (int i = 1; i < size; i++)
            {
                table[i] = table[i - 1] * baseValue;
            }
            return table;
        }
    }
}
