/*
 * Estimates how a room changes a speaker's level at a listener, in dB, using image sources. Each
 * image's amplitude is built from per-surface reflectivity raised to its bounce counts, optional
 * directivity, air absorption and 1/r spreading. Images are summed as phasors e^{-jkd}, and
 * surface roughness moves part of each image's energy into an incoherent diffuse term. Geometry is
 * built once per placement as a plain rectangle, a rectangle recovered from an axis-aligned
 * polygon, or a general polygon; it is then evaluated at a listener and swept over log-spaced
 * frequencies, with a sealed-room low-frequency boost added. Driver-height deltas sweep the room
 * at several source heights concurrently and subtract the mounting-height sweep.
 */
using SpeakerBoxDesigner.Models;
using System.Numerics;
using System.Threading;
namespace SpeakerBoxDesigner.Services;
public partial class AcousticsEngine
{
    /// <summary>
    /// Sums the image phasors at one frequency and returns the result in dB relative to free-field
    /// direct sound. The final magnitude is multiplied by directRm, so an image with no bounces at
    /// distance directRm and no other losses contributes exactly 1, which is 0 dB.
    /// </summary>
    private static double ImageSourceRoomGainDb(
        double f,
        List<RoomImage> images,
        double directRm,
        double reflX0,
        double reflXL,
        double reflY0,
        double reflYL,
        double reflZ0,
        double reflZL,
        DirectivityProfile? directivity,
        bool applyAirAbsorption,
        double roughnessM = 0,
        Complex[]? complexOut = null)
    {
        // Returns a neutral 0 dB when there is nothing to sum or the frequency or direct distance
        // is not positive.
        if (images.Count == 0 || f <= 0 || directRm <= 0) return 0;
        // Six tables of per-bounce-count factors, one per surface. They are indexed by how many
        // times an image hit that surface, so the loop multiplies six lookups per image instead of
        // computing powers.
        var px0 = BuildPowTable(reflX0, RoomImagePowTableSize);
        var pxL = BuildPowTable(reflXL, RoomImagePowTableSize);
        var py0 = BuildPowTable(reflY0, RoomImagePowTableSize);
        var pyL = BuildPowTable(reflYL, RoomImagePowTableSize);
        var pz0 = BuildPowTable(reflZ0, RoomImagePowTableSize);
        var pzL = BuildPowTable(reflZL, RoomImagePowTableSize);
        double sre = 0, sim = 0;
        // Wavenumber k = 2πf/c; the phase of each image is k times its path length.
        double k = 2.0 * Math.PI * f / SpeedOfSound;
        double ka = directivity?.EffectiveKaAt(f, SpeedOfSound) ?? 0;
        double wKf = directivity?.BoxOmniFractionAt(f, SpeedOfSound) ?? 1.0;
        // When measured directivity data exists for this frequency, it takes precedence over the
        // modelled ka-based directivity in the loop.
        var measuredRm = directivity?.MeasuredAt(f);
        // Air absorption is expressed in dB per metre. The loop turns it into a linear factor
        // 10^(-oexp·d/20); for example, 0.01 dB/m over 10 m gives 0.1 dB, a factor of about
        // 0.9886.
        double oexp = applyAirAbsorption ? AirAbsorptionDbPerMetre(f) : 0;
        // Frequency 0 is passed when the surface is perfectly smooth, and a null table skips the
        // specular/diffuse split entirely.
        double[]? specE = BuildSpecularEnergyTable(roughnessM > 0 ? f : 0, roughnessM);
        double diffuseE = 0;
        foreach (var img in images)
        {
            // Amplitude loss from reflections is the product of each surface's factor for this
            // image's bounce count on that surface.
            double amp = px0[img.NX0] * pxL[img.NXL] *
                         py0[img.NY0] * pyL[img.NYL] *
                         pz0[img.NZ0] * pzL[img.NZL];
            if (measuredRm != null)
                amp *= measuredRm.Gain(img.DirectivityAngleSteps, img.DirectivityVerticalShare);
            else if (directivity != null)
                amp *= RoomDirectivityLinear(ka, wKf, img.DirectivitySinTheta, img.DirectivityBoxShape);
            if (oexp > 0)
                amp *= Math.Pow(10.0, -oexp * img.DistanceM / 20.0);
            // 1/r spherical spreading over the image's full path length.
            double c = amp / img.DistanceM;
            if (specE != null)
            {
                // The total reflection count selects the fraction of energy that stays specular,
                // clamped to the table's last entry for high-order images.
                int bnc = img.NX0 + img.NXL + img.NY0 + img.NYL + img.NZ0 + img.NZL;
                double e = specE[Math.Min(bnc, specE.Length - 1)];
                // The non-specular energy c²(1−e) is added as incoherent power, and the coherent
                // amplitude keeps √e. For example, c = 0.2 and e = 0.64 gives a coherent amplitude
                // of 0.16 and diffuse power of 0.0144.
                diffuseE += c * c * (1 - e);
                c *= Math.Sqrt(e);
            }
            // The imaginary part is subtracted, so each image adds c·e^{-jkd}.
            double phi = k * img.DistanceM;
            sre += c * Math.Cos(phi);
            sim -= c * Math.Sin(phi);
        }
        // Coherent power |Σ|² and diffuse power are added before taking the root, so diffuse
        // energy raises the level but never cancels.
        double mag = Math.Sqrt(sre * sre + sim * sim + diffuseE) * directRm;
        // Only the coherent sum, scaled by directRm, is reported through complexOut, and the
        // diffuse energy is excluded. The caller must supply an array with at least one slot.
        if (complexOut != null)
        {
            complexOut[0] = new Complex(sre * directRm, sim * directRm);
        }
        // The floor of 1e-6 caps deep nulls at −120 dB and avoids Log10(0).
        return 20.0 * Math.Log10(Math.Max(mag, 1e-6));
    }
    /// <summary>
    /// Resolves each surface's reflectivity at frequency f from its percentage, material and
    /// thickness, then delegates the phasor sum. Left/right map to the X walls, front/back to Y,
    /// and floor/ceiling to Z. The scattering setting becomes a roughness in metres.
    /// </summary>
    private static double RoomGainDb(
        double f,
        List<RoomImage> images,
        double directRm,
        RoomAdvancedPlacementConfig advanced,
        bool useFrequencyDependentAbsorption,
        DirectivityProfile? directivity,
        bool applyAirAbsorption,
        Complex[]? complexOut = null)
    {
        double reflX0 = WallReflectivityAtFrequency(
            f,
            advanced.LeftWallReflectivityPercent,
            advanced.LeftWallMaterial,
            advanced.LeftWallThicknessCm,
            useFrequencyDependentAbsorption);
        double reflXL = WallReflectivityAtFrequency(
            f,
            advanced.RightWallReflectivityPercent,
            advanced.RightWallMaterial,
            advanced.RightWallThicknessCm,
            useFrequencyDependentAbsorption);
        double reflY0 = WallReflectivityAtFrequency(
            f,
            advanced.FrontWallReflectivityPercent,
            advanced.FrontWallMaterial,
            advanced.FrontWallThicknessCm,
            useFrequencyDependentAbsorption);
        double reflYL = WallReflectivityAtFrequency(
            f,
            advanced.BackWallReflectivityPercent,
            advanced.BackWallMaterial,
            advanced.BackWallThicknessCm,
            useFrequencyDependentAbsorption);
        double reflZ0 = WallReflectivityAtFrequency(
            f,
            advanced.FloorReflectivityPercent,
            advanced.FloorMaterial,
            advanced.FloorThicknessCm,
            useFrequencyDependentAbsorption);
        double reflZL = WallReflectivityAtFrequency(
            f,
            advanced.CeilingReflectivityPercent,
            advanced.CeilingMaterial,
            advanced.CeilingThicknessCm,
            useFrequencyDependentAbsorption);
        return ImageSourceRoomGainDb(f, images, directRm, reflX0, reflXL, reflY0, reflYL, reflZ0, reflZL, directivity, applyAirAbsorption, SurfaceRoughnessMetres(advanced.Scattering), complexOut);
    }
    /// <summary>Rectangular or polygon-extruded image set from a saved room and the speaker placement.</summary>
    internal static RoomImageGeometryEither? BuildRoomImageGeometryForRoomGain(
        RoomGainConfig roomGain,
        RoomAdvancedPlacementConfig advanced,
        CancellationToken cancellationToken = default)
    {
        // Returns null when there is no height, or when there is neither a usable footprint
        // polygon nor a positive width and length.
        if (roomGain == null || advanced == null ||
            roomGain.RoomHeightCm <= 0 ||
            (!FootprintIsUsable(roomGain) && (roomGain.RoomWidthCm <= 0 || roomGain.RoomLengthCm <= 0)))
            return null;
        // Footprint path. Only floor and ceiling use percentages here, clamped to 0..1 (85 becomes
        // 0.85, 120 becomes 1); walls take their values from the polygon edges.
        if (FootprintIsUsable(roomGain))
        {
            double floorF = Math.Clamp(advanced.FloorReflectivityPercent / 100.0, 0, 1);
            double ceilF = Math.Clamp(advanced.CeilingReflectivityPercent / 100.0, 0, 1);
            // An axis-aligned rectangular polygon is handled with the faster rectangular image
            // method. The speaker is shifted into local coordinates by the polygon origin (ox,
            // oy), and each wall uses its edge's FlatFraction. The origin and edges are kept in
            // RectangleFromPolygonInfo so the listener can be shifted the same way later.
            if (TryGetAxisAlignedRectangleWalls(roomGain.Polygon, out double lxR, out double lyR,
                    out double ox, out double oy,
                    out EdgeSurface l, out EdgeSurface r, out EdgeSurface f, out EdgeSurface bk))
            {
                int maxR = RoomImageMaxOrderRectangular;
                return new RoomImageGeometryEither(
                    BuildRoomImageGeometry(
                        lxR, lyR, roomGain.RoomHeightCm,
                        advanced.SpeakerXCm - ox, advanced.SpeakerYCm - oy, advanced.SpeakerZCm,
                        l.FlatFraction, r.FlatFraction, f.FlatFraction, bk.FlatFraction,
                        floorF, ceilF, maxR, cancellationToken),
                    null,
                    new RectangleFromPolygonInfo(ox, oy, l, r, f, bk));
            }
            // Any other footprint uses the general polygon image builder, capped at
            // PolygonImageMaxOrder. A failed build yields null.
            int maxP = PolygonImageMaxOrder;
            var polyBuilt = BuildPolygonRoomGeometry(
                roomGain.Polygon,
                roomGain.RoomHeightCm,
                advanced.SpeakerXCm,
                advanced.SpeakerYCm,
                advanced.SpeakerZCm,
                floorF,
                ceilF,
                maxP,
                advanced.UseFrequencyDependentAbsorption,
                cancellationToken);
            if (polyBuilt != null)
                return new RoomImageGeometryEither(null, polyBuilt, null);
            return null;
        }

        // Plain box room: the six surface percentages are clamped to 0..1 and passed in the order
        // left, right, front, back, floor, ceiling.
        double a = Math.Clamp(advanced.LeftWallReflectivityPercent / 100.0, 0, 1);
        double b = Math.Clamp(advanced.RightWallReflectivityPercent / 100.0, 0, 1);
        double c = Math.Clamp(advanced.FrontWallReflectivityPercent / 100.0, 0, 1);
        double d = Math.Clamp(advanced.BackWallReflectivityPercent / 100.0, 0, 1);
        double e = Math.Clamp(advanced.FloorReflectivityPercent / 100.0, 0, 1);
        double g = Math.Clamp(advanced.CeilingReflectivityPercent / 100.0, 0, 1);
        int maxOrder = RoomImageMaxOrderRectangular;
        return new RoomImageGeometryEither(
            BuildRoomImageGeometry(
                roomGain.RoomWidthCm, roomGain.RoomLengthCm, roomGain.RoomHeightCm,
                advanced.SpeakerXCm, advanced.SpeakerYCm, advanced.SpeakerZCm,
                a, b, c, d, e, g, maxOrder, cancellationToken),
            null,
            null);
    }

    /// <summary>Sweep delta (dB) of a source at <paramref name="driverZCm"/> vs the speaker at mounting height (single room gain),
    /// one value per frequency; all zeros when the driver sits at the speaker height.</summary>
    internal static List<double> DriverHeightRoomGainDeltaDb(
        RoomGainConfig roomGain,
        RoomAdvancedPlacementConfig advanced,
        double driverZCm,
        IReadOnlyList<double> freqs,
        DirectivityProfile? directivity = null,
        CancellationToken cancellationToken = default)
    {
        // Wraps the batched method with a single driver and returns its only row.
        return DriverHeightRoomGainDeltasDb(roomGain, advanced, new[] { driverZCm }, freqs, directivity, cancellationToken)[0];
    }

    /// <summary>Batched form of <see cref="DriverHeightRoomGainDeltaDb"/> for several drivers: builds the mounting-height
    /// reference sweep ONCE and sweeps every distinct non-mounting driver height concurrently. Result rows align with
    /// <paramref name="driverZCm"/>.</summary>
    internal static List<List<double>> DriverHeightRoomGainDeltasDb(
        RoomGainConfig roomGain,
        RoomAdvancedPlacementConfig advanced,
        IReadOnlyList<double> driverZCm,
        IReadOnlyList<double> freqs,
        DirectivityProfile? directivity = null,
        CancellationToken cancellationToken = default)
    {
        // One zero-filled row per requested driver. These rows are also the result objects, so
        // drivers near speaker height, and drivers whose sweep fails, keep all-zero rows.
        var zeros = driverZCm.Select(_ => new List<double>(new double[freqs.Count])).ToList();
        if (roomGain == null || advanced == null || !roomGain.Enabled || freqs.Count == 0) return zeros;

        // A 0.25 cm tolerance: with the speaker at 100 cm, a driver at 100.2 cm counts as the same
        // height, while one at 130 cm gets its own sweep.
        var distinctIdx = Enumerable.Range(0, driverZCm.Count)
            .Where(i => Math.Abs(driverZCm[i] - advanced.SpeakerZCm) > 0.25).ToList();
        if (distinctIdx.Count == 0) return zeros;

        // heights[0] is the mounting-height reference, and heights[j + 1] belongs to driver index
        // distinctIdx[j]. The delta loop below relies on this alignment.
        var heights = new List<double> { advanced.SpeakerZCm };
        heights.AddRange(distinctIdx.Select(i => driverZCm[i]));

        var sweeps = new double[heights.Count][];
        // Each action writes only its own slot of sweeps, so the concurrent sweeps share no
        // mutable result.
        RunConcurrently(cancellationToken, Enumerable.Range(0, heights.Count).Select(k => (Action)(() =>
            sweeps[k] = RoomGainSweepAtSourceHeight(roomGain, advanced, heights[k], freqs, directivity, cancellationToken)
        )).ToArray());

        var speakerSweep = sweeps[0];
        // If the reference geometry cannot be built, no delta is meaningful and every row stays
        // zero.
        if (speakerSweep == null) return zeros;
        for (int j = 0; j < distinctIdx.Count; j++)
        {
            var dist = sweeps[j + 1];
            if (dist == null) continue;
            var delta = zeros[distinctIdx[j]];
            // The delta is the driver-height gain minus the mounting-height gain; for example, −3
            // dB against +1 dB gives −4 dB. The sealed-room boost is not added to either sweep,
            // since it depends only on frequency and would cancel.
            for (int i = 0; i < freqs.Count; i++) delta[i] = dist[i] - speakerSweep[i];
        }
        return zeros;
    }
    private static double[]? RoomGainSweepAtSourceHeight(
        RoomGainConfig roomGain,
        RoomAdvancedPlacementConfig advanced,
        double sourceZCm,
        IReadOnlyList<double> freqs,
        DirectivityProfile? directivity,
        CancellationToken cancellationToken)
    {
        // Works on a clone, so the caller's placement is not mutated and concurrent sweeps do not
        // share one object. Only the source height changes; the listener and aim still come from
        // the placement.
        var adv = advanced.Clone();
        adv.SpeakerZCm = sourceZCm;
        var geo = BuildRoomImageGeometryForRoomGain(roomGain, adv, cancellationToken);
        if (geo == null) return null;
        return RoomGainSweepCore(geo.Value, roomGain, adv, adv.ListenerXCm, adv.ListenerYCm, adv.ListenerZCm, freqs, directivity);
    }
    internal static List<double> RoomGainSweepDbFromGeometry(
        RoomImageGeometryEither geometry,
        RoomGainConfig roomGain,
        RoomAdvancedPlacementConfig advanced,
        double listenerXCm,
        double listenerYCm,
        double listenerZCm,
        double fMinHz,
        double fMaxHz,
        int points,
        DirectivityProfile? directivity = null)
    {
        // Guards the sweep range: fMin is at least 1 Hz, fMax is at least fMin + 1 Hz, and there
        // are at least 2 points. For example, inputs 0, 0, 1 become two points from 1 to 2 Hz.
        var freqs = LogSpace(Math.Max(fMinHz, 1), Math.Max(fMaxHz, Math.Max(fMinHz, 1) + 1), Math.Max(points, 2));
        double[] raw = RoomGainSweepCore(geometry, roomGain, advanced, listenerXCm, listenerYCm, listenerZCm, freqs, directivity);
        var result = new List<double>(freqs.Count);
        for (int i = 0; i < freqs.Count; i++)
        {
            double f = freqs[i];
            // The sealed-room low-frequency boost is added on top of the image-source result at
            // each frequency.
            result.Add(raw[i] + SealedRoomLowFreqBoostDb(f, roomGain));
        }

        return result;
    }
    private static double[] RoomGainSweepCore(
        RoomImageGeometryEither geometry,
        RoomGainConfig roomGain,
        RoomAdvancedPlacementConfig advanced,
        double listenerXCm,
        double listenerYCm,
        double listenerZCm,
        IReadOnlyList<double> freqs,
        DirectivityProfile? directivity = null)
    {
        // Direct distance in world coordinates. It is translation-invariant, so it also matches
        // the origin-shifted rectangle-from-polygon case.
        double directRm = DirectDistanceM(advanced.SpeakerXCm, advanced.SpeakerYCm, advanced.SpeakerZCm,
            listenerXCm, listenerYCm, listenerZCm);
        // Directivity is used only when aiming is not Omnidirectional. The aim direction uses the
        // placement's own listener, so it does not follow the listener point being evaluated.
        bool applyDirectivity = directivity != null && advanced.Aiming != SpeakerAiming.Omnidirectional;
        DirectivityProfile? dir = applyDirectivity ? directivity : null;
        // The aim vector is zero when directivity is unused, and the evaluators are told not to
        // apply it.
        var (aimDx, aimDy, aimDz) = applyDirectivity
            ? SpeakerAimUnitVector(advanced, advanced.ListenerXCm, advanced.ListenerYCm, advanced.ListenerZCm)
            : (0.0, 0.0, 0.0);
        // Dispatch order: general polygon first, then the rectangle recovered from a polygon, then
        // the plain rectangle. No complex output is requested on any path.
        if (geometry.Poly != null)
        {
            var polyImg = EvaluatePolygonImagesAtListener(
                geometry.Poly.Value,
                roomGain.Polygon,
                listenerXCm,
                listenerYCm,
                listenerZCm,
                advanced.FloorReflectivityPercent,
                advanced.CeilingReflectivityPercent,
                advanced.UseFrequencyDependentAbsorption,
                aimDx,
                aimDy,
                aimDz,
                applyDirectivity);
            return PolygonImageSourceSweepDb(
                polyImg,
                directRm,
                advanced,
                freqs,
                roomGain.Polygon,
                dir,
                null);
        }
        if (geometry.RectFromPolygon is { } rfp)
        {
            // The listener is moved into the same local frame the speaker was moved into when the
            // geometry was built.
            var localImages = EvaluateImagesAtListener(
                geometry.Rect ?? new List<RoomImageGeometry>(),
                listenerXCm - rfp.OriginXCm,
                listenerYCm - rfp.OriginYCm,
                listenerZCm,
                aimDx,
                aimDy,
                aimDz,
                applyDirectivity);
            return RectangleFromPolygonSweepDb(localImages, directRm, advanced, rfp, freqs, dir, null);
        }
        var images = EvaluateImagesAtListener(
            geometry.Rect ?? new List<RoomImageGeometry>(),
            listenerXCm,
            listenerYCm,
            listenerZCm,
            aimDx,
            aimDy,
            aimDz,
            applyDirectivity);
        return ImageSourceSweepDb(
            images,
            directRm,
            advanced,
            advanced.UseFrequencyDependentAbsorption,
            freqs,
            dir,
            null);
    }

    /// <summary>
    /// Performs the same listener evaluation and dispatch as RoomGainSweepCore but returns the
    /// evaluated images instead of sweeping them, so several speakers' images can be merged. The
    /// Rect list is empty on the polygon path.
    /// </summary>
    private static (
        List<RoomImage> Rect,
        List<PolygonRoomImage>? Poly,
        RectangleFromPolygonInfo? RectFromPolygon,
        double DirectRm) EvaluateGeometryAtListener(
            RoomImageGeometryEither geometry,
            RoomGainConfig roomGain,
            RoomAdvancedPlacementConfig advanced,
            double listenerXCm,
            double listenerYCm,
            double listenerZCm,
            DirectivityProfile? directivity)
    {
        double directRm = DirectDistanceM(
            advanced.SpeakerXCm,
            advanced.SpeakerYCm,
            advanced.SpeakerZCm,
            listenerXCm,
            listenerYCm,
            listenerZCm);
        bool applyDirectivity = directivity != null && advanced.Aiming != SpeakerAiming.Omnidirectional;
        var (aimDx, aimDy, aimDz) = applyDirectivity
            ? SpeakerAimUnitVector(advanced, advanced.ListenerXCm, advanced.ListenerYCm, advanced.ListenerZCm)
            : (0.0, 0.0, 0.0);
        if (geometry.Poly != null)
        {
            var polyImg = EvaluatePolygonImagesAtListener(
                geometry.Poly.Value,
                roomGain.Polygon,
                listenerXCm,
                listenerYCm,
                listenerZCm,
                advanced.FloorReflectivityPercent,
                advanced.CeilingReflectivityPercent,
                advanced.UseFrequencyDependentAbsorption,
                aimDx,
                aimDy,
                aimDz,
                applyDirectivity);
            return (new List<RoomImage>(), polyImg, null, directRm);
        }
        if (geometry.RectFromPolygon is { } rfp)
        {
            var localImages = EvaluateImagesAtListener(
                geometry.Rect ?? new List<RoomImageGeometry>(),
                listenerXCm - rfp.OriginXCm,
                listenerYCm - rfp.OriginYCm,
                listenerZCm,
                aimDx,
                aimDy,
                aimDz,
                applyDirectivity);
            return (localImages, null, rfp, directRm);
        }
        var images = EvaluateImagesAtListener(
            geometry.Rect ?? new List<RoomImageGeometry>(),
            listenerXCm,
            listenerYCm,
            listenerZCm,
            aimDx,
            aimDy,
            aimDz,
            applyDirectivity);
        return (images, null, null, directRm);
    }

    /// <summary>
    /// Sums all speakers' images coherently in one sweep. Geometries and placements are paired up
    /// to the shorter list. The direct distance, rectangle-from-polygon info, aiming, absorption
    /// settings and directivity all come from the first placement.
    /// </summary>
    internal static List<double> RoomGainSweepDbFromGeometryMultiSpeaker(
        IReadOnlyList<RoomImageGeometryEither> geometries,
        IReadOnlyList<RoomAdvancedPlacementConfig> placements,
        RoomGainConfig roomGain,
        double listenerXCm,
        double listenerYCm,
        double listenerZCm,
        double fMinHz,
        double fMaxHz,
        int points,
        DirectivityProfile? directivity = null)
    {
        var freqs = LogSpace(Math.Max(fMinHz, 1), Math.Max(fMaxHz, Math.Max(fMinHz, 1) + 1), Math.Max(points, 2));
        int n = Math.Min(geometries.Count, placements.Count);
        if (n == 0)
        {
            return new List<double>(new double[freqs.Count]);
        }

        var combinedRect = new List<RoomImage>();
        List<PolygonRoomImage>? combinedPoly = null;
        RectangleFromPolygonInfo? rectFromPolygonInfo = null;
        double directRm = 0;
        for (int i = 0; i < n; i++)
        {
            var (rect, poly, rfp, dr) = EvaluateGeometryAtListener(
                geometries[i],
                roomGain,
                placements[i],
                listenerXCm,
                listenerYCm,
                listenerZCm,
                directivity);
            // Only the first speaker sets the reference distance and the local-frame info used for
            // the whole sweep.
            if (i == 0)
            {
                directRm = dr;
                rectFromPolygonInfo = rfp;
            }

            combinedRect.AddRange(rect);
            if (poly != null)
            {
                // Once any placement yields polygon images, the polygon list is the one swept
                // below.
                combinedPoly ??= new List<PolygonRoomImage>();
                combinedPoly.AddRange(poly);
            }
        }

        // A zero first-speaker distance gives a flat 0 dB result rather than an undefined level.
        if (directRm <= 0)
        {
            return new List<double>(new double[freqs.Count]);
        }

        var p0 = placements[0];
        DirectivityProfile? dir = directivity != null && p0.Aiming != SpeakerAiming.Omnidirectional ? directivity : null;
        double[] raw;
        if (combinedPoly == null)
        {
            raw = rectFromPolygonInfo.HasValue
                ? RectangleFromPolygonSweepDb(combinedRect, directRm, p0, rectFromPolygonInfo.Value, freqs, dir, null)
                : ImageSourceSweepDb(combinedRect, directRm, p0, p0.UseFrequencyDependentAbsorption, freqs, dir, null);
        }
        else
        {
            raw = PolygonImageSourceSweepDb(combinedPoly, directRm, p0, freqs, roomGain.Polygon, dir, null);
        }

        // Adds −20·log10 of the first speaker's direct distance, with a floor of 0.1 m. For
        // example, 2 m gives −6.02 dB, and 0.05 m is clamped to 0.1 m, giving +20 dB.
        double mainDeltaLocal = -20.0 * Math.Log10(Math.Max(directRm, 0.1));
        var result = new List<double>(freqs.Count);
        for (int i = 0; i < freqs.Count; i++)
        {
            double f = freqs[i];
            result.Add(raw[i] + mainDeltaLocal + SealedRoomLowFreqBoostDb(f, roomGain));
        }

        return result;
    }
    public static List<double> RoomGainSweepDb(
        RoomGainConfig roomGain,
        RoomAdvancedPlacementConfig advanced,
        double listenerXCm,
        double listenerYCm,
        double listenerZCm,
        double fMinHz,
        double fMaxHz,
        int points)
    {
        // Builds a fresh geometry on every call, with no cancellation and no directivity; a room
        // that cannot be built yields a flat 0 dB sweep.
        var freqs = LogSpace(Math.Max(fMinHz, 1), Math.Max(fMaxHz, Math.Max(fMinHz, 1) + 1), Math.Max(points, 2));
        var geo = BuildRoomImageGeometryForRoomGain(roomGain, advanced);
        if (geo == null)
        {
            return freqs.Select(_ => 0.0).ToList();
        }
        return RoomGainSweepDbFromGeometry(
            geo.Value,
            roomGain,
            advanced,
            listenerXCm,
            listenerYCm,
            listenerZCm,
            fMinHz,
            fMaxHz,
            points,
            null);
    }
    /// <summary>Dispatches to the matching image-source sweep path without exposing tuple types publicly.</summary>
    private static double[] RoomGainSweepDbEither(
        RoomGainConfig roomGain,
        List<RoomImage> rectImages,
        List<PolygonRoomImage>? polyImages,
        RectangleFromPolygonInfo? rectFromPolygonInfo,
        double directRm,
        RoomAdvancedPlacementConfig advanced,
        IReadOnlyList<double> freqs,
        DirectivityProfile? directivity = null,
        Complex[]? complexOut = null)
    {
        // The path is chosen by whether the room has a usable footprint, not by which image lists
        // are non-null. With a footprint but neither rectangle info nor polygon images, the result
        // is all zeros.
        if (FootprintIsUsable(roomGain))
        {
            if (rectFromPolygonInfo is { } rinfo)
                return RectangleFromPolygonSweepDb(rectImages, directRm, advanced, rinfo, freqs, directivity, complexOut);
            if (polyImages != null)
                return PolygonImageSourceSweepDb(polyImages, directRm, advanced, freqs, roomGain.Polygon, directivity, complexOut);
            return new double[freqs.Count];
        }

        return ImageSourceSweepDb(
            rectImages,
            directRm,
            advanced,
            advanced.UseFrequencyDependentAbsorption,
            freqs,
            directivity,
            complexOut);
    }
    /// <summary>Horizontal width × length in metres (room X × Y extents for diagonal seats).</summary>
    private static (double widthM, double lengthM) RoomHorizontalExtentsM(RoomGainConfig roomGain)
    {
        // With at least 3 vertices, the polygon's bounding box sets the extents; for example, x
        // 0..400 cm and y 0..550 cm give 4.0 × 5.5 m. Otherwise the stored width and length are
        // used.
        var poly = roomGain.Polygon;
        if (poly != null && poly.Vertices.Count >= 3)
        {
            var (xMinCm, xMaxCm, yMinCm, yMaxCm) = poly.BoundingBoxCm();
            return ((xMaxCm - xMinCm) / 100.0, (yMaxCm - yMinCm) / 100.0);
        }

        return (roomGain.RoomWidthCm / 100.0, roomGain.RoomLengthCm / 100.0);
    }
    /// <summary>
    /// Adds bass lift only for sealed rooms, below the fundamental of the largest dimension.
    /// </summary>
    private static double SealedRoomLowFreqBoostDb(double f, RoomGainConfig? roomGain)
    {
        if (roomGain == null || !roomGain.RoomIsSealed || f <= 0)
        {
            return 0;
        }

        var (widthM, lengthM) = RoomHorizontalExtentsM(roomGain);
        double hM = roomGain.RoomHeightCm / 100.0;
        if (lengthM <= 0 || widthM <= 0 || hM <= 0)
        {
            return 0;
        }

        // The largest of length, width and height sets the lowest axial mode, fFund = c/(2·L).
        double dominant = Math.Max(lengthM, Math.Max(widthM, hM));
        double fFund = SpeedOfSound / (2.0 * dominant);
        if (fFund <= 0 || f >= fFund)
        {
            return 0;
        }

        // Rises 3 dB per octave below fFund and is capped at 6 dB. For example, fFund/2 gives 3
        // dB, fFund/4 gives 6 dB, and fFund/8 would give 9 dB but is clamped to 6 dB.
        double deficit = Math.Log2(fFund / f);
        return Math.Min(3.0 * deficit, 6.0);
    }
    /// <summary>
    /// Lists the first two axial modes along length, width and height that fall within [fMin,
    /// fMax]. They are sorted by frequency, with labels L, W or H kept aligned index for index.
    /// </summary>
    private static (List<double> FrequenciesHz, List<string> Labels) AxialModeFrequenciesForDisplay(
        RoomGainConfig? roomGain,
        double fMin,
        double fMax)
    {
        var freqs = new List<double>();
        var labels = new List<string>();
        // A missing or disabled room gain yields two empty lists.
        if (roomGain == null || !roomGain.Enabled)
        {
            return (freqs, labels);
        }

        var (widthM, lengthM) = RoomHorizontalExtentsM(roomGain);
        double hM = roomGain.RoomHeightCm / 100.0;
        var axes = new List<(double L, string lab)>
        {
            (lengthM, "L"),
            (widthM, "W"),
            (hM, "H")
        };
        var pairs = new List<(double hz, string lab)>();
        foreach (var (L, lab) in axes)
        {
            // A non-positive dimension has no axial mode and is skipped.
            if (L <= 0)
            {
                continue;
            }

            for (int k = 1; k <= 2; k++)
            {
                // Mode k along a dimension L is k·c/(2L), so the second mode on each axis is
                // exactly twice the first.
                double h = k * SpeedOfSound / (2.0 * L);
                if (h >= fMin && h <= fMax)
                {
                    pairs.Add((h, lab));
                }
            }
        }

        // Pairs are sorted together so each frequency keeps its own axis label after ordering.
        foreach (var (h, lab) in pairs.OrderBy(p => p.hz))
        {
            freqs.Add(h);
            labels.Add(lab);
        }

        return (freqs, labels);
    }
}
