using System;
using System.Collections.Generic;
using System.Linq;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// A measured impedance curve becomes a Thiele-Small parameter set.
/// The curve gives Re, fs, Qms, Qes, Qts and an inductance estimate; Mms and
/// Vas come from an added-mass or closed-box measurement, and the rest are
/// solved from those.
/// </summary>
public static class ImpedanceTs
{
    public enum Problem { TooFewPoints, NoPeak, PeakTooLow, NoHalfPoints }

    /// <summary>Free-air half-width fit of a measured driver impedance curve.</summary>
    /// <param name="reOhms">
    /// Voice-coil resistance. When null or not positive, the minimum of the
    /// curve below the resonance peak is taken instead and the fit is marked
    /// as estimated.
    /// </param>
    /// <remarks>
    /// The half-power points are where the curve falls to Re * sqrt(Zmax / Re).
    /// The inductance estimate uses the impedance at the larger of 1 kHz and
    /// ten times fs, and is left out when the curve does not reach that far.
    /// </remarks>
    public static (FreeAirFit? Fit, Problem? Problem) Fit(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> impedanceOhms,
        double? reOhms = null)
    {
        // Lists of unequal length are cut to the shorter one.
        int n = Math.Min(frequencyHz.Count, impedanceOhms.Count);
        if (n < 10) return (null, Problem.TooFewPoints);
        double[] f = frequencyHz.Take(n).ToArray();
        double[] z = impedanceOhms.Take(n).ToArray();

        // The peak kept is the local maximum that rises furthest above the
        // higher of the valleys on either side of it, so a curve with more
        // than one peak keeps the driver's resonance.
        int peak = -1;
        double bestDepth = 0;
        for (int i = 1; i < n - 1; i++)
        {
            // Taking >= on the left and > on the right counts a flat top once, at its right end.
            if (z[i] >= z[i - 1] && z[i] > z[i + 1])
            {
                double above = z[i];
                // The scans stop at the first sample higher than this peak, so each valley lies
                // between this peak and the next higher ground.
                for (int j = i + 1; j < n && z[j] <= z[i]; j++) above = Math.Min(above, z[j]);
                double below = z[i];
                for (int j = i - 1; j >= 0 && z[j] <= z[i]; j--) below = Math.Min(below, z[j]);
                double depth = z[i] - Math.Max(below, above);
                // Because the comparison is strict, the earlier peak wins a tie. A peak with zero
                // depth is never kept.
                if (depth > bestDepth)
                {
                    bestDepth = depth;
                    peak = i;
                }
            }
        }
        if (peak < 0) return (null, Problem.NoPeak);

        // The fit runs on log frequency, so fs lands between samples on a log-spaced sweep. The
        // peak is never the first or last sample, so both neighbours exist.
        var (fsHz, zMax) = ParabolicPeak(Math.Log(f[peak - 1]), Math.Log(f[peak]), Math.Log(f[peak + 1]),
                                         z[peak - 1], z[peak], z[peak + 1]);
        fsHz = Math.Exp(fsHz);
        bool estimated = reOhms is not > 0;
        double r = reOhms is > 0 ? reOhms.Value : Enumerable.Range(0, peak).Select(i => z[i]).DefaultIfEmpty(z[peak]).Min();
        // The 1.1 floor keeps R0 - 1 away from zero in the Qes division and rejects near-flat
        // curves. Written as !(r > 0) so that NaN is also rejected.
        if (!(r > 0) || zMax / r < 1.1) return (null, Problem.PeakTooLow);

        // The half-power points sit at the geometric mean of the peak
        // impedance and Re.
        double r0 = zMax / r;
        // For example, Re 6 Ω and a peak of 54 Ω give R0 9 and a level of 18 Ω.
        double level = r * Math.Sqrt(r0);
        double? f2 = Crossing(f, z, peak, -1, level);
        double? f4 = Crossing(f, z, peak, +1, level);
        if (f2 is null || f4 is null || f4 <= f2) return (null, Problem.NoHalfPoints);

        // Qms uses fs * sqrt(R0) over the half-power bandwidth. For example, with fs 40 Hz, R0 9
        // and crossings at 30 and 50 Hz: Qms = 120 / 20 = 6, Qes = 6 / 8 = 0.75 and Qts = 4.5 /
        // 6.75 ≈ 0.667.
        double fo = fsHz * Math.Sqrt(r0);
        double qms = fo / (f4.Value - f2.Value);
        double qes = qms / (r0 - 1);
        double qts = qes * qms / (qes + qms);

        double? le = null;
        // For example, fs 40 Hz gives 1000 Hz and fs 150 Hz gives 1500 Hz.
        double leAt = Math.Max(1000, 10 * fsHz);
        // Without this guard, Interpolate would return the first sample for a frequency past the
        // sweep.
        if (leAt <= f[n - 1])
        {
            double zAt = Interpolate(f, z, leAt);
            // All of Z above Re is treated as inductive reactance. For example, 10 Ω at 1 kHz with
            // Re 6 Ω gives 8 / 6283 ≈ 1.27 mH.
            if (zAt > r) le = Math.Sqrt(zAt * zAt - r * r) / (2 * Math.PI * leAt) * 1000;  // mH
        }

        return (new FreeAirFit(r, estimated, fsHz, zMax, f2.Value, f4.Value, qms, qes, qts, le, leAt), null);
    }

    /// <summary>Moving mass from the added-mass method: adding a mass lowers the
    /// resonance from fs to the loaded resonance, and Mms follows from the ratio.
    /// Null when the inputs cannot describe such a shift.</summary>
    public static double? MmsFromAddedMass(double fsHz, double loadedFsHz, double addedMassG)
    {
        if (!(addedMassG > 0) || !(loadedFsHz > 0) || !(loadedFsHz < fsHz)) return null;
        // Mms comes out in the unit of the added mass. For example, fs 40 Hz, loaded 32 Hz and 10
        // g give 10 / 0.5625 ≈ 17.8 g.
        return addedMassG / (Math.Pow(fsHz / loadedFsHz, 2) - 1);
    }

    /// <summary>Vas from the closed-box method: the rise of fs * Qes when the
    /// driver is measured in a sealed box of known volume. Null when the box
    /// volume is not positive or the product did not rise.</summary>
    public static double? VasFromClosedBox(FreeAirFit freeAir, FreeAirFit inBox, double boxLitres)
    {
        if (!(boxLitres > 0)) return null;
        // For example, fs * Qes of 20 in free air and 30 in the box gives a ratio of 1.5, so a 20
        // L box yields Vas 10 L.
        double ratio = inBox.FsHz * inBox.Qes / (freeAir.FsHz * freeAir.Qes);
        return ratio > 1 ? boxLitres * (ratio - 1) : null;
    }

    /// <summary>Solves the remaining parameters from the free-air fit and whatever
    /// of Sd, Mms and Vas is known.</summary>
    public static TsSolver.Result Solve(FreeAirFit freeAir, double? sdCm2,
                                        double? mmsG = null, double? vasLitres = null)
    {
        // Unknown values go in as null entries.
        var known = new Dictionary<TsSolver.Var, double?>
        {
            [TsSolver.Var.Fs] = freeAir.FsHz,
            [TsSolver.Var.Qes] = freeAir.Qes,
            [TsSolver.Var.Qms] = freeAir.Qms,
            [TsSolver.Var.Re] = freeAir.ReOhms,
            [TsSolver.Var.Sd] = sdCm2,
            [TsSolver.Var.Mms] = mmsG,
            [TsSolver.Var.Vas] = vasLitres,
        };
        return new TsSolver().Solve(known);
    }

    public static Driver ToDriver(string name, FreeAirFit freeAir, TsSolver.Result solved,
                                  double? xmaxMm, double? peWatts)
    {
        // V yields 0 when the solver gave no value and O yields null, so Vas and Sd read 0 when
        // unknown.
        double V(TsSolver.Var v) => solved.Values.TryGetValue(v, out var x) ? x : 0;
        double? O(TsSolver.Var v) => solved.Values.TryGetValue(v, out var x) ? x : null;

        var d = new Driver
        {
            Name = name,
            Fs = Math.Round(freeAir.FsHz, 2),
            Qts = Math.Round(freeAir.Qts, 3),
            Qes = Math.Round(freeAir.Qes, 3),
            Qms = Math.Round(freeAir.Qms, 3),
            Re = Math.Round(freeAir.ReOhms, 2),
            Le = freeAir.LeMh is { } le ? Math.Round(le, 3) : 0,
            Vas = Math.Round(V(TsSolver.Var.Vas), 2),
            Sd = Math.Round(V(TsSolver.Var.Sd), 1),
            Mms = O(TsSolver.Var.Mms) is { } mms ? Math.Round(mms, 2) : null,
            Cms = O(TsSolver.Var.Cms) is { } cms ? Math.Round(cms, 4) : null,
            Bl = O(TsSolver.Var.Bl) is { } bl ? Math.Round(bl, 2) : null,
            Pe = peWatts is > 0 ? peWatts.Value : 0,
        };
        // A missing or non-positive Xmax is flagged as assumed rather than set.
        if (xmaxMm is > 0) d.Xmax = xmaxMm.Value;
        else d.XmaxAssumed = true;
        return d;
    }

    /// <summary>First point on the given side of the peak where the curve falls to
    /// <paramref name="level"/>, interpolated on the log axis. Null where the
    /// curve leaves the band first.</summary>
    private static double? Crossing(double[] f, double[] z, int peak, int direction, double level)
    {
        for (int i = peak; i + direction >= 0 && i + direction < f.Length; i += direction)
        {
            int j = i + direction;
            if (z[j] <= level)
            {
                // The crossing is interpolated linearly in impedance and logarithmically in
                // frequency.
                double w = (z[i] - level) / (z[i] - z[j]);
                return Math.Exp(Math.Log(f[i]) + w * (Math.Log(f[j]) - Math.Log(f[i])));
            }
        }
        return null;
    }

    /// <summary>Linear interpolation on the log frequency axis. At or below the
    /// first frequency, and where no frequency reaches <paramref name="at"/>, the
    /// first sample is returned.</summary>
    private static double Interpolate(double[] f, double[] z, double at)
    {
        int upper = Array.FindIndex(f, x => x >= at);
        // A result of -1 (none reaches) or 0 (at or below the start) returns the first sample.
        if (upper <= 0) return z[Math.Max(upper, 0)];
        double w = (Math.Log(at) - Math.Log(f[upper - 1])) / (Math.Log(f[upper]) - Math.Log(f[upper - 1]));
        return z[upper - 1] + w * (z[upper] - z[upper - 1]);
    }

    /// <summary>Vertex of the parabola through the three points. Falls back to
    /// the middle point when the parabola does not open downwards or its vertex
    /// lies outside the outer points.</summary>
    private static (double X, double Y) ParabolicPeak(double x0, double x1, double x2,
                                                      double y0, double y1, double y2)
    {
        double d = (x0 - x1) * (x0 - x2) * (x1 - x2);
        double a = (x2 * (y1 - y0) + x1 * (y0 - y2) + x0 * (y2 - y1)) / d;
        double b = (x2 * x2 * (y0 - y1) + x1 * x1 * (y2 - y0) + x0 * x0 * (y1 - y2)) / d;
        double c = (x1 * x2 * (x1 - x2) * y0 + x2 * x0 * (x2 - x0) * y1 + x0 * x1 * (x0 - x1) * y2) / d;
        // Written as !(a < 0) so that a NaN coefficient also takes the fallback.
        if (!(a < 0)) return (x1, y1);
        double x = -b / (2 * a);
        if (x < Math.Min(x0, x2) || x > Math.Max(x0, x2)) return (x1, y1);
        return (x, c - b * b / (4 * a));
    }

    /// <summary>Driver parameters fitted from a free-air impedance curve.</summary>
    /// <param name="ReOhms">Voice-coil resistance, given or taken from the curve.</param>
    /// <param name="ReEstimated">True when Re was taken from the curve.</param>
    /// <param name="FsHz">Resonance frequency.</param>
    /// <param name="ZmaxOhms">Impedance at fs.</param>
    /// <param name="F1Hz">Lower frequency where the curve falls to Re*sqrt(R0).</param>
    /// <param name="F2Hz">Upper frequency where the curve falls to Re*sqrt(R0).</param>
    /// <param name="Qms">fs*sqrt(R0)/(F2-F1).</param>
    /// <param name="Qes">Qms/(R0-1).</param>
    /// <param name="Qts">Qes*Qms/(Qes+Qms).</param>
    /// <param name="LeMh">Voice-coil inductance in mH, or null where it could not
    /// be estimated at <paramref name="LeAtHz"/>.</param>
    /// <param name="LeAtHz">Frequency used for the inductance estimate.</param>
    public sealed record FreeAirFit(double ReOhms, bool ReEstimated, double FsHz, double ZmaxOhms,
                                    double F1Hz, double F2Hz, double Qms, double Qes, double Qts,
                                    double? LeMh, double LeAtHz)
    {
        public double R0 => ZmaxOhms / ReOhms;

        /// <summary>True when the peak is less than twice Re.</summary>
        public bool LowPeak => R0 < 2;
    }
}
