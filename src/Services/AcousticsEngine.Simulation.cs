/*
 * Static helpers for the speaker-box simulation. They build log-spaced frequency grids, unwrap
 * phase and interpolate crossing points on those grids, and evaluate piston directivity through a
 * polynomial Bessel J1. They also measure faceplate outlines and the gaps between them, give
 * filter, EQ, shelf and Linkwitz-transform gains in dB, and resample and splice measured curves.
 * Most methods are pure and take parallel lists of ascending frequencies and values. The layers
 * chain: CrossoverFilterGainDb feeds SpeakerRoomCrossoverGainDb, FaceplateGapCm goes through
 * FaceplateOutline to the convex-polygon tests, and MeasuredCurveFrom builds the
 * 48-points-per-octave grid that the lookups interpolate on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Numerics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

public partial class AcousticsEngine
{
    /// <summary>
    /// Gives a real resistance Ql/(wref·Cab), or 1e12 as an effectively open branch when Ql or Cab
    /// is not positive, which also avoids dividing by zero. Example: Ql=7, wref=188.5, Cab=1e-5
    /// gives about 3714.
    /// </summary>
    private static Complex ParallelLeakResistance(double Ql, double Cab, double wref)
    {
        if (Ql <= 0 || Cab <= 0)
        {
            return new Complex(1e12, 0.0);
        }
        return new Complex(Ql / (wref * Cab), 0.0);
    }

    /// <summary>
    /// Product over sum. A zero branch shorts the pair, so the result is zero; this also covers
    /// both being zero, which would otherwise be 0/0.
    /// </summary>
    private static Complex ParallelImpedance(Complex z1, Complex z2)
    {
        if (z1 == Complex.Zero || z2 == Complex.Zero)
        {
            return Complex.Zero;
        }
        return (z1 * z2) / (z1 + z2);
    }

    private static void AddConstant(List<double> values, double deltaDb)
    {
        for (var i = 0; i < values.Count; i++)
        {
            values[i] += deltaDb;
        }
    }

    /// <summary>
    /// Parallel.Invoke wraps failures in an AggregateException. The first non-cancellation
    /// exception is rethrown with its original stack trace, so a real fault is not hidden behind a
    /// cancellation raised by a sibling action.
    /// </summary>
    internal static void RunConcurrently(CancellationToken cancellationToken, params Action[] work)
    {
        try
        {
            Parallel.Invoke(new ParallelOptions { CancellationToken = cancellationToken }, work);
        }
        catch (AggregateException ex)
        {
            ReadOnlyCollection<Exception> flattened = ex.Flatten().InnerExceptions;
            ExceptionDispatchInfo.Capture(
                flattened.FirstOrDefault(e => e is not OperationCanceledException) ?? flattened[0]).Throw();
            // Never reached, because Throw does not return.
            throw;
        }
    }

    internal static List<double> SweepFrequencies(double fMin, double fMax, int points)
    {
        return LogSpace(fMin, fMax, points);
    }

    /// <summary>
    /// Equal steps in log10 space; fMin must be positive. Example: 10, 1000 and 3 points give 10,
    /// 100, 1000. One point gives only fMin, and zero points gives an empty list.
    /// </summary>
    private static List<double> LogSpace(double fMin, double fMax, int points)
    {
        var result = new List<double>(points);
        var a = Math.Log10(fMin);
        var b = Math.Log10(fMax);
        for (var i = 0; i < points; i++)
        {
            var frac = points == 1 ? 0.0 : (double)i / (points - 1);
            result.Add(Math.Pow(10.0, a + frac * (b - a)));
        }
        return result;
    }

    /// <summary>
    /// Works in radians and needs a non-empty list. A raw jump bigger than π is taken as a wrap,
    /// and the running offset moves 2π the other way. Example: 3.0 then -3.0 is a delta of -6.0, so
    /// +2π is added and the output is about 3.283.
    /// </summary>
    private static List<double> Unwrap(List<double> phases)
    {
        var output = new List<double>(phases.Count);
        var offset = 0.0;
        var prev = phases[0];
        output.Add(phases[0]);
        for (var i = 1; i < phases.Count; i++)
        {
            var delta = phases[i] - prev;
            if (delta > Math.PI)
            {
                offset -= 2.0 * Math.PI;
            }
            else if (delta < -Math.PI)
            {
                offset += 2.0 * Math.PI;
            }
            output.Add(phases[i] + offset);
            prev = phases[i];
        }
        return output;
    }

    /// <summary>
    /// Walks up from the lowest frequency while the level stays at or below -3 dB, then
    /// interpolates dB linearly against log frequency to the next sample. That sample is above -3,
    /// so the denominator is positive. Example: -4 dB at 40 Hz and -2 dB at 50 Hz give t=0.5 and
    /// the geometric mean, about 44.7 Hz.
    /// </summary>
    private static double FindF3(List<double> freqs, List<double> relDb)
    {
        var lastBelow = -1;
        for (var i = 0; i < relDb.Count; i++)
        {
            if (relDb[i] <= -3.0)
            {
                lastBelow = i;
            }
            else
            {
                break;
            }
        }
        // The first sample is already above -3 dB.
        if (lastBelow < 0)
        {
            return freqs[0];
        }
        // Every sample is at or below -3 dB, so the top of the sweep is returned.
        if (lastBelow >= freqs.Count - 1)
        {
            return freqs[^1];
        }
        var a = lastBelow;
        var c = lastBelow + 1;
        var t = (-3.0 - relDb[a]) / (relDb[c] - relDb[a]);
        var logF = Math.Log10(freqs[a]) + t * (Math.Log10(freqs[c]) - Math.Log10(freqs[a]));
        return Math.Pow(10.0, logF);
    }

    /// <summary>
    /// Same scan as FindF3, on the difference between the two limit curves. It finds where the
    /// displacement-limited level first rises above the power-limited one, and interpolates the
    /// zero crossing in log frequency. Example: differences of -2 and +2 dB give t=0.5.
    /// </summary>
    private static double FindMolTransitionHz(List<double> freqs, List<double> displacementLimitedDb, List<double> powerLimitedDb)
    {
        var lastBelow = -1;
        for (var i = 0; i < freqs.Count; i++)
        {
            if (displacementLimitedDb[i] <= powerLimitedDb[i])
            {
                lastBelow = i;
            }
            else
            {
                break;
            }
        }
        if (lastBelow < 0)
        {
            return freqs[0];
        }
        if (lastBelow >= freqs.Count - 1)
        {
            return freqs[^1];
        }
        var a = lastBelow;
        var c = lastBelow + 1;
        var diffAt = displacementLimitedDb[a] - powerLimitedDb[a];
        var diffNext = displacementLimitedDb[c] - powerLimitedDb[c];
        var t = diffNext == diffAt ? 0.0 : (-diffAt) / (diffNext - diffAt);
        var logF = Math.Log10(freqs[a]) + t * (Math.Log10(freqs[c]) - Math.Log10(freqs[a]));
        return Math.Pow(10.0, logF);
    }

    /// <summary>
    /// Polynomial approximation of the Bessel function J1: a series in (x/3)² up to |x|=3, and an
    /// amplitude-times-cosine form beyond. The function is odd, so the sign of x is applied to the
    /// large-argument branch.
    /// </summary>
    public static double BesselJ1(double x)
    {
        var ax = Math.Abs(x);
        double result;
        if (ax <= 3.0)
        {
            var y = x / 3.0;
            y = y * y;
            result = x * (0.5
                - y * (0.56249985 - y * (0.21093573 - y * (0.03954289 - y * (0.00443319 - y * (0.00031761 - y * 0.00001109))))));
        }
        else
        {
            var y = 3.0 / ax;
            var f = 0.79788456 + y * (0.00000156 + y * (0.01659667
                + y * (0.00017105 - y * (0.00249511 - y * (0.00113653 - y * 0.00020033)))));
            var th = ax - 2.35619449 + y * (0.12499612 + y * (0.00005650
                - y * (0.00637879 - y * (0.00074348 + y * (0.00079824 - y * 0.00029166)))));
            var magnitude = f / Math.Sqrt(ax) * Math.Cos(th);
            result = x >= 0.0 ? magnitude : -magnitude;
        }
        return result;
    }

    /// <summary>
    /// Rigid-piston pattern |2·J1(x)/x| with x = ka·sinθ, floored at 0.1 (-20 dB). A negative
    /// sinTheta is treated as 90°. A tiny x returns 1 to avoid 0/0, and x ≥ 6.4 returns the floor
    /// directly, past the first null near 3.83.
    /// </summary>
    private static double PistonDirectivityLinear(double kTimesRadius, double sinTheta)
    {
        if (sinTheta < 0)
        {
            sinTheta = 1.0;
        }
        var x = kTimesRadius * sinTheta;
        if (Math.Abs(x) < 1e-9)
        {
            return 1.0;
        }
        if (x >= 6.4)
        {
            return 0.1;
        }
        return Math.Max(Math.Abs(2.0 * BesselJ1(x) / x), 0.1);
    }

    /// <summary>
    /// Scales the piston factor by the square root of a blend between omni and the box shape.
    /// Example: fraction 0.5 and boxShape 0.2 give sqrt(0.6), about 0.775. A fraction of 1 ignores
    /// boxShape.
    /// </summary>
    internal static double RoomDirectivityLinear(double kTimesRadius, double boxOmniFraction, double sinTheta, double boxShape)
    {
        return PistonDirectivityLinear(kTimesRadius, sinTheta) * Math.Sqrt(boxOmniFraction + (1.0 - boxOmniFraction) * boxShape);
    }

    public static double PistonDirectivityAttenuationDb(double f, double angleDeg, double sdCm2)
    {
        angleDeg = Math.Abs(angleDeg);
        if (angleDeg == 0.0 || f <= 0.0 || sdCm2 <= 0.0)
        {
            return 0.0;
        }
        // Converts the area from cm² to m² and takes the radius of the equivalent circle. Example:
        // 314 cm² becomes 0.0314 m², so a is about 0.1 m.
        var a = Math.Sqrt(sdCm2 / 10000.0 / Math.PI);
        var x = 2.0 * Math.PI * f / SpeedOfSound * a * Math.Sin(angleDeg * Math.PI / 180.0);
        var r = Math.Abs(x) < 1e-9 ? 1.0 : Math.Abs(2.0 * BesselJ1(x) / x);
        r = Math.Max(r, 1e-6);
        // r is floored first so Log10 never sees zero; the result is limited to -20 dB, and the
        // sign of the angle is ignored.
        return Math.Max(20.0 * Math.Log10(r), -20.0);
    }

    public static bool FaceplateIsTruncated(string shape)
    {
        return shape == FaceplateTruncated || shape == FaceplateTruncatedSides;
    }

    /// Half width/height of the faceplate, centred on its own centre (x = width along the cabinet face, y = height).
    public static (double HalfWidthCm, double HalfHeightCm) FaceplateHalfExtents(string shape, double frontDiameterCm, double flatsCm)
    {
        // Flats clamp only one axis. Example: diameter 10 and flats 8 give (5, 4) for
        // FaceplateTruncated and (4, 5) for FaceplateTruncatedSides. Flats of zero or less keep
        // the full circle.
        var r = Math.Max(frontDiameterCm, 0) / 2.0;
        switch (shape)
        {
            case FaceplateSquare:
                return (r, r);
            case FaceplateTruncated:
                return flatsCm > 0 ? (r, Math.Min(r, flatsCm / 2.0)) : (r, r);
            case FaceplateTruncatedSides:
                return flatsCm > 0 ? (Math.Min(r, flatsCm / 2.0), r) : (r, r);
            default:
                return (r, r);
        }
    }

    public static bool FaceplateIsRound(string shape, double frontDiameterCm, double flatsCm)
    {
        // A square is never round. A truncated shape counts as round when its flats are not
        // positive or not narrower than the diameter, and unknown shapes count as round. Because
        // of the negated comparisons, NaN flats also count as round.
        return shape != FaceplateSquare && (!FaceplateIsTruncated(shape) || !(flatsCm > 0) || !(flatsCm < frontDiameterCm));
    }

    /// Ring of points (cm, relative to the faceplate centre) along the shape's outer edge: four corners for a square,
    /// `segments` points for a round faceplate, and two opposite arcs joined by straight flats for a truncated one.
    public static List<(double X, double Y)> FaceplateOutline(string shape, double frontDiameterCm, double flatsCm, int segments = 180)
    {
        // An empty list marks a missing faceplate; FaceplateGapCm turns that into an infinite gap.
        var r = Math.Max(frontDiameterCm, 0) / 2.0;
        var points = new List<(double, double)>();
        if (r <= 0)
        {
            return points;
        }
        if (shape == FaceplateSquare)
        {
            // Corners are listed counterclockwise, which makes the edge normals in
            // SeparatedOnAnAxis point outward.
            points.Add((r, -r));
            points.Add((r, r));
            points.Add((-r, r));
            points.Add((-r, -r));
            return points;
        }
        // The vertices lie on the circle, so the polygon sits just inside it.
        if (FaceplateIsRound(shape, frontDiameterCm, flatsCm))
        {
            for (var i = 0; i < segments; i++)
            {
                var a = 2.0 * Math.PI * i / segments;
                points.Add((r * Math.Cos(a), r * Math.Sin(a)));
            }
            return points;
        }
        // theta0 is the half-angle of each arc, with sin θ0 = (flats/2)/r, so the arc ends sit at
        // ±flats/2 across the flats. The straight flats are the polygon edges that join one arc's
        // end to the next arc's start, including the wrap-around.
        var theta0 = Math.Asin(flatsCm / 2.0 / r);
        // Even, and at least 4. Example: r=5, flats=8 and 180 segments give θ0≈0.927,
        // ceil(26.56)=27, walkN=54, so each arc has 55 points.
        var walkN = 2 * (int)Math.Max(2, Math.Ceiling(segments * theta0 / Math.PI / 2.0));
        var centers = shape == FaceplateTruncatedSides ? new[] { Math.PI / 2.0, 3.0 * Math.PI / 2.0 } : new[] { 0.0, Math.PI };
        foreach (var center in centers)
        {
            for (var step = 0; step <= walkN; step++)
            {
                var a = center - theta0 + (2.0 * theta0 * step / walkN);
                points.Add((r * Math.Cos(a), r * Math.Sin(a)));
            }
        }
        return points;
    }

    /// Edge-to-edge gap between two faceplates: plain circle distance when both are round, otherwise a
    /// convex-polygon separation test (separating-axis theorem) on their outlines.
    public static double FaceplateGapCm(BaffleOpening a, BaffleOpening b)
    {
        var dx = b.OffsetXCm - a.OffsetXCm;
        var dy = b.OffsetYCm - a.OffsetYCm;
        if (FaceplateIsRound(a.Faceplate, a.FrontDiameterCm, a.FlatsCm) && FaceplateIsRound(b.Faceplate, b.FrontDiameterCm, b.FlatsCm))
        {
            // The distance between centres minus both radii; a negative value is the overlap
            // depth.
            return Math.Sqrt(dx * dx + dy * dy) - a.FrontDiameterCm / 2.0 - b.FrontDiameterCm / 2.0;
        }
        var polyA = FaceplateOutline(a.Faceplate, a.FrontDiameterCm, a.FlatsCm);
        // Baffle-local x and this app's internal enclosure-diagram/sim y axis point in opposite directions, so
        // the translated copy's y components must be negated, while x stays as-is.
        var polyB = FaceplateOutline(b.Faceplate, b.FrontDiameterCm, b.FlatsCm).Select(p => (p.X + dx, p.Y - dy)).ToList();
        if (polyA.Count == 0 || polyB.Count == 0)
        {
            return double.PositiveInfinity;
        }
        return ConvexPolygonGap(polyA, polyB);
    }

    /// <summary>
    /// For disjoint convex polygons the closest pair always involves a vertex of one of them, so
    /// the vertex-to-edge minimum in both directions is the gap. Overlapping or touching outlines
    /// return 0, not a negative depth as in the round case.
    /// </summary>
    private static double ConvexPolygonGap(List<(double X, double Y)> a, List<(double X, double Y)> b)
    {
        if (SeparatedOnAnAxis(a, b) || SeparatedOnAnAxis(b, a))
        {
            double gap = double.PositiveInfinity;
            foreach (var v in a)
            {
                gap = Math.Min(gap, DistanceToPolygonEdges(v, b));
            }
            foreach (var v in b)
            {
                gap = Math.Min(gap, DistanceToPolygonEdges(v, a));
            }
            return gap;
        }
        return 0.0;
    }

    /// Projects both polygons onto each of `a`'s own edge normals (outward, unnormalized — only the sign is used to
    /// prove separation; an actual gap distance is always left to `ConvexPolygonGap`'s edge-to-edge fallback).
    private static bool SeparatedOnAnAxis(List<(double X, double Y)> a, List<(double X, double Y)> b)
    {
        for (var i = 0; i < a.Count; i++)
        {
            var (ax, ay) = a[i];
            var (bx, by) = a[(i + 1) % a.Count];
            // (Δy, -Δx) of the edge, which points outward for counterclockwise vertices. Example:
            // the square edge (r,-r)→(r,r) gives (2r, 0), along +x.
            double normalX = by - ay;
            double normalY = ax - bx;
            var aMax = a.Max(v => v.X * normalX + v.Y * normalY);
            var bMin = b.Min(v => v.X * normalX + v.Y * normalY);
            // The strict test means polygons that touch are not separated, so their gap is 0.
            if (bMin > aMax)
            {
                return true;
            }
        }
        return false;
    }

    private static double DistanceToPolygonEdges((double X, double Y) p, List<(double X, double Y)> poly)
    {
        var best = double.PositiveInfinity;
        for (var i = 0; i < poly.Count; i++)
        {
            var (ax, ay) = poly[i];
            var (bx, by) = poly[(i + 1) % poly.Count];
            double ex = bx - ax, ey = by - ay;
            var lenSq = ex * ex + ey * ey;
            // t clamps the projection onto the segment, and a zero-length edge falls back to its
            // start point. Example: p=(2,1) and edge (0,0)–(4,0) give t=0.5, projection (2,0) and
            // distance 1.
            double t = lenSq > 0 ? Math.Clamp(((p.X - ax) * ex + (p.Y - ay) * ey) / lenSq, 0.0, 1.0) : 0.0;
            double projX = ax + t * ex;
            double projY = ay + t * ey;
            best = Math.Min(best, Math.Sqrt((p.X - projX) * (p.X - projX) + (p.Y - projY) * (p.Y - projY)));
        }
        return best;
    }

    public static double CrossoverGainDb(double f, CrossoverConfig crossover)
    {
        // Low-pass only. A missing or disabled crossover and invalid frequencies pass 0 dB.
        if (crossover == null || !crossover.Enabled || crossover.FrequencyHz <= 0.0 || f <= 0.0)
        {
            return 0.0;
        }
        var order = Math.Clamp(crossover.Order, 1, 8);
        var ratio = f / crossover.FrequencyHz;
        // Lowpass power response of order n: |H|^2 = 1/(1 + x^(2n)).
        var power = 1.0 / (1.0 + Math.Pow(ratio, 2 * order));
        // The 1e-300 floor keeps Log10 finite, at about -3000 dB. Example: ratio 2 with order 2
        // gives 1/17, about -12.3 dB; at ratio 1 every order gives -3.01 dB.
        return 10.0 * Math.Log10(Math.Max(power, 1e-300));
    }

    // Subsonic high-pass and ultrasonic low-pass, each a Butterworth filter whose order is its slope in 6 dB/oct
    // steps; the two gains add.
    public static double SpeakerRoomCrossoverGainDb(SpeakerRoomCrossoverConfig crossover, double f)
    {
        if (crossover == null || !crossover.FiltersAnything || f <= 0.0)
        {
            return 0.0;
        }
        var gainDb = 0.0;
        if (crossover.HighPassHz > 0.0)
        {
            // The slope is divided by 6 in integer division, which truncates: 24 dB/oct gives
            // order 4 and 10 dB/oct gives order 1. Anything under 6 gives 0, which the callee
            // clamps to 1.
            gainDb += CrossoverFilterGainDb(f, crossover.HighPassHz, crossover.HighPassSlopeDbPerOctave / 6, true, CrossoverAlignment.Butterworth, 0.0);
        }
        if (crossover.LowPassHz > 0.0)
        {
            gainDb += CrossoverFilterGainDb(f, crossover.LowPassHz, crossover.LowPassSlopeDbPerOctave / 6, false, CrossoverAlignment.Butterworth, 0.0);
        }
        return gainDb;
    }

    public static double ButterworthFilterGainDb(double f, double fcHz, int order, bool highpass)
    {
        if (fcHz <= 0.0 || f <= 0.0)
        {
            // With no valid corner a high-pass blocks at -300 dB and a low-pass passes at 0 dB.
            return highpass ? -300.0 : 0.0;
        }
        order = Math.Clamp(order, 1, 8);
        var ratio = Math.Pow(f / fcHz, 2 * order);
        // Butterworth power response: |H|^2 = x^(2n)/(1+x^(2n)) for highpass, 1/(1+x^(2n)) for lowpass.
        var power = highpass ? ratio / (1.0 + ratio) : 1.0 / (1.0 + ratio);
        return 10.0 * Math.Log10(Math.Max(power, 1e-300));
    }

    public static double ResolveCrossoverQ(CrossoverAlignment alignment, double customQ)
    {
        // Q 0.5 for Linkwitz-Riley, a custom Q clamped to 0.1–5, and 1/√2 ≈ 0.707 for anything
        // else.
        return alignment switch
        {
            CrossoverAlignment.LinkwitzRiley => 0.5,
            CrossoverAlignment.Custom => Math.Clamp(customQ, 0.1, 5.0),
            _ => 1.0 / Math.Sqrt(2.0),
        };
    }

    private static double SecondOrderFilterGainDb(double f, double fcHz, double q, bool highpass)
    {
        if (fcHz <= 0.0 || f <= 0.0)
        {
            return highpass ? -300.0 : 0.0;
        }
        var ratio = f / fcHz;
        var x = ratio * ratio;
        // At f=fc, x=1, the denominator is 1/q², so the power is q². Q 0.707 gives -3.01 dB and Q
        // 0.5 gives -6.02 dB.
        var denom = (1.0 - x) * (1.0 - x) + x / (q * q);
        var power = highpass ? (x * x) / denom : 1.0 / denom;
        return 10.0 * Math.Log10(Math.Max(power, 1e-300));
    }

    /// <summary>
    /// Sums bell-shaped cuts. The weight 1/(1+Q²(s-1/s)²) is 1 at the centre and symmetric in log
    /// frequency. Positive DepthDb cuts because of the final negation, and negative depth boosts.
    /// Example: Q=2, depth 6 at twice the centre gives t=0.1, a 0.6 dB cut.
    /// </summary>
    public static double EqBandGainDb(IReadOnlyList<EqBand> bands, double f)
    {
        if (bands == null || bands.Count == 0 || f <= 0.0)
        {
            return 0.0;
        }
        var gainDb = 0.0;
        foreach (var band in bands)
        {
            if (!band.Enabled || band.CenterFrequencyHz <= 0.0 || band.Q <= 0.0 || band.DepthDb == 0.0)
            {
                continue;
            }
            var s = f / band.CenterFrequencyHz;
            var dev = s - 1.0 / s;
            var t = 1.0 / (1.0 + band.Q * band.Q * dev * dev);
            gainDb += band.DepthDb * t;
        }
        return -gainDb;
    }

    // Component values for one EQ band's notch network, built on the L-pad resistance for the band's depth.
    // Returns null when the band is disabled, has no positive depth, center frequency or Q, when the impedance is
    // not positive, or when the L-pad can't be sized.
    public static (double ResistorOhms, double InductorMh, double CapacitorUf)? EqNotchComponents(EqBand band, double impedanceOhms)
    {
        if (!band.Enabled || band.CenterFrequencyHz <= 0.0 || band.Q <= 0.0 || band.DepthDb <= 0.0 || impedanceOhms <= 0.0)
        {
            return null;
        }
        var lpad = LPadComponents(impedanceOhms, band.DepthDb);
        if (!lpad.HasValue)
        {
            return null;
        }
        // The L-pad shunt leg becomes the resistor, and L = QR/ω0 with C = 1/(ω0·QR), so sqrt(L/C)
        // = QR. Example: 1 kHz, Q=2 and R=4 give 1.273 mH and 19.9 µF.
        var lPadOhms = lpad.Value.Shunt;
        var w0 = 2.0 * Math.PI * band.CenterFrequencyHz;
        var resistanceScaled = band.Q * lPadOhms;
        var inductorHenries = resistanceScaled / w0;        // L and C resonate at the band's center frequency
        var capacitorFarads = 1.0 / (w0 * resistanceScaled);
        return (lPadOhms, inductorHenries * 1000.0, capacitorFarads * 1e6);
    }

    public static double ShelfGainDb(ShelfFilterConfig shelf, double f, bool isLowShelf)
    {
        if (shelf == null || !shelf.Enabled || f <= 0.0 || shelf.FrequencyHz <= 0.0)
        {
            return 0.0;
        }
        // The low shelf applies full gain well below the corner and half at it. Inverting the
        // ratio mirrors this for a high shelf. Example: a 6 dB low shelf at twice the corner gives
        // 6/5 = 1.2 dB.
        var ratio = isLowShelf ? f / shelf.FrequencyHz : shelf.FrequencyHz / f;
        return shelf.GainDb / (1.0 + ratio * ratio);
    }

    public static double LinkwitzTransformGainDb(LinkwitzTransformConfig transform, double f, double sourceRolloffDb)
    {
        if (transform == null || !transform.Enabled || f <= 0.0 || transform.TargetFcHz <= 0.0 || transform.TargetQtc <= 0.0)
        {
            return 0.0;
        }
        // The target is a second-order high-pass at TargetFcHz and TargetQtc. The return is the dB
        // change that moves the caller's source roll-off onto it. Example: a target of -6 dB and a
        // source of -12 dB give +6 dB.
        var target = SecondOrderFilterGainDb(f, transform.TargetFcHz, transform.TargetQtc, true);
        return target - sourceRolloffDb;
    }

    public static double CrossoverFilterGainDb(double f, double fcHz, int order, bool highpass, CrossoverAlignment alignment, double customQ)
    {
        if (fcHz <= 0.0 || f <= 0.0)
        {
            return highpass ? -300.0 : 0.0;
        }
        order = Math.Clamp(order, 1, 8);
        // Odd orders always use the Butterworth formula, whatever the alignment requests.
        if (alignment == CrossoverAlignment.Butterworth || order % 2 != 0)
        {
            return ButterworthFilterGainDb(f, fcHz, order, highpass);
        }
        if (alignment == CrossoverAlignment.LinkwitzRiley)
        {
            // Even-order Linkwitz-Riley is two cascaded Butterworth filters of half the order, so
            // the dB doubles; LR4 at fc gives 2 × -3.01 = -6.02 dB.
            return 2.0 * ButterworthFilterGainDb(f, fcHz, order / 2, highpass);
        }
        var q = ResolveCrossoverQ(alignment, customQ);
        var pairGain = SecondOrderFilterGainDb(f, fcHz, q, highpass);
        var pairs = order / 2;
        // The remaining even alignments are order/2 identical second-order sections at the
        // resolved Q.
        return pairs * pairGain;
    }

    public static double FrameEdgeResponseDb(double frequencyHz, string frameShape, double frameSizeCm, double flatsCm, double stepCm, double driverSdCm2)
    {
        if (frequencyHz <= 0.0 || frameSizeCm <= 0.0 || stepCm <= 0.0)
        {
            return 0.0;
        }
        // The diffraction strength rises as a first-order high-pass whose corner is set by the
        // step depth in metres. At f = cornerHz, volume is 1/3 × 1/2 = 1/6.
        var cornerHz = SpeedOfSound / (2.0 * Math.PI * (stepCm / 100.0));
        var volume = 0.3333333333333333333 * (frequencyHz / cornerHz) / (1.0 + frequencyHz / cornerHz);
        if (driverSdCm2 > 0.0)
        {
            // Scaled by the driver's own pattern at 90°, the direction of the edge.
            volume *= Math.Pow(10.0, PistonDirectivityAttenuationDb(frequencyHz, 90.0, driverSdCm2) / 20.0);
        }
        var k = 2.0 * Math.PI * frequencyHz / SpeedOfSound;
        Complex sum;
        if (FaceplateIsRound(frameShape, frameSizeCm, flatsCm))
        {
            // A round frame has a single path length, the radius. Each edge phasor lags by k times
            // the distance in metres.
            sum = Complex.FromPolarCoordinates(1.0, -k * (frameSizeCm / 2.0) / 100.0);
        }
        else
        {
            var edges = FrameOutlineCache(frameShape, frameSizeCm, flatsCm);
            var acc = Complex.Zero;
            foreach (var edgeMeters in edges)
            {
                acc += Complex.FromPolarCoordinates(1.0, -k * edgeMeters);
            }
            sum = acc / edges.Length;
        }
        // The direct sound minus the averaged edge echo. Example: at low frequency the phasor is
        // about 1, so volume 1/6 gives 20·log10(5/6) ≈ -1.58 dB.
        return 20.0 * Math.Log10(Complex.Abs(Complex.One - volume * sum));
    }

    /// <summary>
    /// Recomputed on every call, with no caching. It casts FrameEdgeDirections rays from the
    /// centre, offset by half a step, and stores the distance in metres to the outline.
    /// </summary>
    private static double[] FrameOutlineCache(string shape, double sizeCm, double flatsCm)
    {
        var (halfW, halfH) = FaceplateHalfExtents(shape, sizeCm, flatsCm);
        var r = sizeCm / 2.0;
        var edges = new double[FrameEdgeDirections];
        for (var i = 0; i < FrameEdgeDirections; i++)
        {
            var a = 2.0 * Math.PI * (i + 0.5) / FrameEdgeDirections;
            var x = Math.Abs(Math.Cos(a));
            var y = Math.Abs(Math.Sin(a));
            // The distance along the ray to the bounding rectangle. Example: half-extent 5 at 45°
            // gives 5/0.707 ≈ 7.07 cm.
            var boundX = Math.Min(x > 1e-12 ? halfW / x : double.PositiveInfinity, y > 1e-12 ? halfH / y : double.PositiveInfinity);
            // Except for a square, the ray is also capped at the circle radius, which yields a
            // circle cut by the flats.
            double rayCm = shape == FaceplateSquare ? boundX : Math.Min(r, boundX);
            edges[i] = rayCm / 100.0;
        }
        return edges;
    }

    public static MeasuredCurve MeasuredCurveFrom(string fileName, IReadOnlyList<double> frequencyHz, IReadOnlyList<double> values, IReadOnlyList<double> phaseDeg)
    {
        var count = Math.Min(frequencyHz.Count, values.Count);
        // Only the endpoints are checked; at least two points are needed, with a positive first
        // frequency and a higher last one.
        if (count < 2 || !(frequencyHz[0] > 0.0) || !(frequencyHz[count - 1] > frequencyHz[0]))
        {
            return null;
        }
        // Phase is unwrapped before resampling so that points on either side of a ±180° wrap are
        // not averaged toward zero. It is kept only when at least count values exist.
        var unwrappedPhase = phaseDeg != null && phaseDeg.Count >= count
            ? UnwrapDegrees(phaseDeg.Take(count).ToList())
            : null;
        var minF = frequencyHz[0];
        var maxF = frequencyHz[count - 1];
        // 48 points per octave. Example: 20–20000 Hz is 9.966 octaves, giving ceil(478.4) + 1 =
        // 480 points.
        var points = Math.Max(2, (int)Math.Ceiling(Math.Log2(maxF / minF) * 48.0) + 1);
        var curve = new MeasuredCurve
        {
            FileName = fileName,
            FrequencyHz = new List<double>(points),
            Values = new List<double>(points),
            PhaseDeg = unwrappedPhase == null ? null : new List<double>(points),
        };
        var inputF = frequencyHz.Take(count).ToList();
        var inputV = values.Take(count).ToList();
        for (var i = 0; i < points; i++)
        {
            // The last point is pinned to maxF so rounding in Pow cannot leave the top short.
            var gridF = i == points - 1 ? maxF : minF * Math.Pow(maxF / minF, i / (double)(points - 1));
            curve.FrequencyHz.Add(Math.Round(gridF, 2));
            curve.Values.Add(Math.Round(InterpolateAtLogF(inputF, inputV, gridF), 3));
            curve.PhaseDeg?.Add(Math.Round(InterpolateAtLogF(inputF, unwrappedPhase, gridF), 2));
        }
        return curve;
    }

    public static double MeasuredLevelDb(MeasuredCurve response, double frequencyHz)
    {
        return MeasuredLevelDbWithoutOffset(response, frequencyHz) + response.LevelOffsetDb;
    }

    private static double MeasuredLevelDbWithoutOffset(MeasuredCurve response, double frequencyHz)
    {
        var f0 = response.FrequencyHz[0];
        if (frequencyHz < f0)
        {
            // Below the data the level falls at 40 dB/decade (about 12 dB/octave). Example: f0=20
            // and f=10 give -12.04 dB. The 1e-6 keeps Log10 valid for zero or negative input.
            return response.Values[0] - 40.0 * Math.Log10(f0 / Math.Max(frequencyHz, 1e-6));
        }
        return InterpolateAtLogF(response.FrequencyHz, response.Values, frequencyHz);
    }

    public static double MeasuredPhaseRad(MeasuredCurve response, double frequencyHz)
    {
        if (!response.UsesFilePhase)
        {
            // Without file phase, the minimum phase derived from the curve is used, with no delay
            // term.
            return InterpolateAtLogF(response.FrequencyHz, MinimumPhaseDeg(response, true), frequencyHz) * Math.PI / 180.0;
        }
        // Adds 2πf·DelayMs back to the file phase, which undoes the falling excess phase that
        // EstimateMeasuredDelayMs measures. Example: 0.5 ms at 1 kHz adds π rad.
        return InterpolateAtLogF(response.FrequencyHz, response.PhaseDeg, frequencyHz) * Math.PI / 180.0
            + 2.0 * Math.PI * frequencyHz * response.DelayMs / 1000.0;
    }

    public static double WooferSpliceHzFor(double? typedHz, double crossoverHz)
    {
        if (typedHz.HasValue && typedHz.Value > 0)
        {
            return typedHz.Value;
        }
        // Without a positive typed value, half the crossover is used, with a floor of 1 Hz.
        // Example: an 800 Hz crossover gives 400 Hz.
        return Math.Max(crossoverHz / 2.0, 1.0);
    }

    public static double WooferSpliceWeight(double frequencyHz, double spliceHz)
    {
        // A smoothstep across one third of an octave centred on the splice: u is 0 one sixth of an
        // octave below and 1 one sixth above. At the splice u=0.5, and the weight is 0.5.
        var u = (Math.Log2(frequencyHz / spliceHz) + 1.0 / 6.0) / (1.0 / 3.0);
        u = Math.Clamp(u, 0.0, 1.0);
        return u * u * (3.0 - 2.0 * u);
    }

    public static List<double> WooferSpliceDeltaDb(MeasuredCurve measured, double spliceHz, IReadOnlyList<double> frequencyHz, IReadOnlyList<double> simulatedDb)
    {
        var count = Math.Min(frequencyHz.Count, simulatedDb.Count);
        var output = new List<double>(frequencyHz.Count);
        if (count < 2 || !(spliceHz > 0.0) || measured.FrequencyHz.Count < 2)
        {
            output.AddRange(Enumerable.Repeat(0.0, frequencyHz.Count));
            return output;
        }
        var fs = frequencyHz.Take(count).ToList();
        var vs = simulatedDb.Take(count).ToList();
        // The offset that pins the measured curve to the simulated level at the splice.
        var atSplice = InterpolateAtLogF(fs, vs, spliceHz) - MeasuredLevelDbWithoutOffset(measured, spliceHz);
        for (var i = 0; i < frequencyHz.Count; i++)
        {
            var w = i < count ? WooferSpliceWeight(fs[i], spliceHz) : 0.0;
            // With full weight, simulated plus delta equals the measured shape shifted by
            // atSplice. Below the blend, and past count, the delta is 0.
            output.Add(w > 0 ? w * (MeasuredLevelDbWithoutOffset(measured, fs[i]) + atSplice - vs[i]) : 0.0);
        }
        return output;
    }

    public static List<double> WooferSplicePhaseRad(IReadOnlyList<double> frequencyHz, IReadOnlyList<double> deltaDb)
    {
        // No correction, or fewer than two points, gives zero phase. Otherwise the phase is the
        // minimum phase of the dB delta, which is held at deltaDb[0] below the first frequency.
        if (deltaDb.All(d => d == 0.0) || frequencyHz.Count < 2)
        {
            return Enumerable.Repeat(0.0, frequencyHz.Count).ToList();
        }
        return MinimumPhaseRad(
            f => f <= frequencyHz[0] ? deltaDb[0] : InterpolateAtLogF(frequencyHz, deltaDb, f),
            frequencyHz);
    }

    public static double EstimateMeasuredDelayMs(MeasuredCurve response)
    {
        var phase = response.PhaseDeg;
        if (phase == null || phase.Count != response.FrequencyHz.Count)
        {
            return 0.0;
        }
        var minimum = MinimumPhaseDeg(response, true);
        var bestLevel = response.Values.Max();
        var n = 0.0;
        var sx = 0.0;
        var sy = 0.0;
        var sxx = 0.0;
        var sxy = 0.0;
        for (var i = 0; i < phase.Count; i++)
        {
            // Only points within 10 dB of the peak enter the fit, so noisy low-level data does not
            // pull on the slope.
            if (response.Values[i] < bestLevel - 10.0)
            {
                continue;
            }
            var x = response.FrequencyHz[i];
            // Excess phase: the file phase minus the minimum phase from magnitude.
            var y = phase[i] - minimum[i];
            n++;
            sx += x;
            sy += y;
            sxx += x * x;
            sxy += x * y;
        }
        var den = n * sxx - sx * sx;
        if (n < 3 || !(den > 0.0))
        {
            return 0.0;
        }
        var slope = (n * sxy - sx * sy) / den;
        // A least-squares slope in degrees per Hz; delay = -slope/360 seconds, shown in ms to
        // microsecond resolution. Example: -0.36 °/Hz gives 1 ms.
        return Math.Round(-slope / 360.0 * 1000.0, 3);
    }

    public static List<double> CrossoversNearMeasuredEdge(MeasuredCurve curve, IEnumerable<double> crossoverHz)
    {
        // Keeps positive crossovers within an octave of either end of the measured range. Example:
        // for 20–20000 Hz, those below 40 Hz or above 10 kHz.
        return crossoverHz
            .Where(f => f > 0.0 && (f < 2.0 * curve.FrequencyHz[0] || f > curve.FrequencyHz[^1] / 2.0))
            .ToList();
    }

    public static Complex MeasuredImpedanceAt(MeasuredCurve impedance, double frequencyHz)
    {
        // The magnitude is floored at 0.01 so the complex value is never zero.
        var magnitude = Math.Max(InterpolateAtLogF(impedance.FrequencyHz, impedance.Values, frequencyHz), 0.01);
        List<double> phase;
        // File phase is used only when it lines up with the frequency list; otherwise phase is
        // derived from the magnitude.
        if (impedance.PhaseDeg != null && impedance.PhaseDeg.Count == impedance.FrequencyHz.Count)
        {
            phase = impedance.PhaseDeg;
        }
        else
        {
            phase = MinimumPhaseDeg(impedance, false);
        }
        var degrees = InterpolateAtLogF(impedance.FrequencyHz, phase, frequencyHz);
        return Complex.FromPolarCoordinates(magnitude, degrees * Math.PI / 180.0);
    }
}
