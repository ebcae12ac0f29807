using System.Numerics;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

public partial class AcousticsEngine
{
   // ----------------------------------------------- --- simple boundary gain ---

   /// <summary>
   /// Distances, in centimetres, from the loudspeaker to the wall behind it, the
   /// nearest side wall and the floor, each clamped at zero.
   /// </summary>
   public static (double wallBehindCm, double sideWallCm, double floorCm) SimpleBoundaryDistancesCm(RoomAdvancedPlacementConfig placement)
   {
      // Y is the wall behind, X the side wall and Z the floor; SimpleBoundaryImageSources mirrors
      // along these same axes.
      return (
         Math.Max(placement.SpeakerYCm, 0),
         Math.Max(placement.SpeakerXCm, 0),
         Math.Max(placement.SpeakerZCm, 0)
      );
   }

   /// <summary>
   /// How much louder, in dB, the box is at <paramref name="f"/> once each enabled
   /// boundary is added on. The direct source and every image source are summed,
   /// each weighted by 1 / (1 + (kr)²/6), so distant images stop adding as the
   /// frequency rises.
   /// </summary>
   public static double SimpleBoundaryGainDb(double f, RoomGainConfig room, RoomAdvancedPlacementConfig placement)
   {
      if (!room.SimpleBoundaryGain || f <= 0) return 0.0;
      var sources = SimpleBoundaryImageSources(room, placement);
      // With no boundary enabled only the direct source remains, which would give exactly 0 dB
      // anyway.
      if (sources.Count <= 1) return 0.0;

      var k = 2.0 * Math.PI * f / SpeedOfSound;
      double sum = 0.0;
      foreach (var (x, y, z) in sources)
      {
         // Offsets are in centimetres, so dividing by 100 puts r in metres. The direct source at r
         // = 0 always weighs 1.
         var kr = k * Math.Sqrt(x * x + y * y + z * z) / 100.0;
         sum += 1.0 / (1.0 + kr * kr / 6.0);
      }
      // Below the first boundary's influence every weight is near 1. Three boundaries give 8
      // sources and 20·log10(8) ≈ 18.1 dB; one boundary gives about 6.0 dB.
      return 20.0 * Math.Log10(sum);
   }

   /// <summary>
   /// Mirror-image sources of the loudspeaker for the enabled boundaries (wall behind,
   /// one side wall, floor): every combination of those mirrors, the direct source at
   /// the origin included, as offsets in centimetres from the loudspeaker.
   /// </summary>
   internal static List<(double xCm, double yCm, double zCm)> SimpleBoundaryImageSources(
      RoomGainConfig room,
      RoomAdvancedPlacementConfig placement)
   {
      var (wallD, sideD, floorD) = SimpleBoundaryDistancesCm(placement);
      var mirrors = new List<(char Axis, double AxisOffset)>();
      if (room.SimpleBoundaryWallBehind)
      {
         mirrors.Add(('Y', -wallD));
      }
      if (room.SimpleBoundarySideWall)
      {
         mirrors.Add(('X', -sideD));
      }
      if (room.SimpleBoundaryFloor)
      {
         mirrors.Add(('Z', -floorD));
      }
      var sources = new List<(double X, double Y, double Z)>();
      // Every subset of mirrors yields one source, 2ⁿ in all, and mask 0 is the direct source.
      // Each axis has one mirror at most, so the order of reflection does not matter.
      for (int mask = 0; mask < 1 << mirrors.Count; mask++)
      {
         double x = 0, y = 0, z = 0;
         for (int i = 0; i < mirrors.Count; i++)
         {
            if ((mask & (1 << i)) == 0) continue;
            var (axis, axisOffset) = mirrors[i];
            switch (axis)
            {
               // Reflects across the plane at axisOffset. From the origin, a wall 50 cm away
               // (offset −50) puts the image at −100 cm.
               case 'X': x = 2 * axisOffset - x; break;
               case 'Y': y = 2 * axisOffset - y; break;
               default: z = 2 * axisOffset - z; break;
            }
         }
         sources.Add((x, y, z));
      }
      return sources;
   }

   // ----------------------------------------- --- backend pure math ---

   /// <summary>
   /// Smooths an SPL curve (one value per <c>freqs</c> entry) with a Gaussian window in
   /// log-frequency space at a fixed fraction-of-an-octave resolution, fitting a local
   /// line at each point so a flat curve is left unchanged. `0` (the GUI's "none") or
   /// any negative value returns <c>valuesDb</c> unchanged.
   /// </summary>
   public static List<double> SmoothFractionalOctave(IReadOnlyList<double> freqs, IReadOnlyList<double> valuesDb, double fractionOfOctave)
   {
      if (fractionOfOctave <= 0 || freqs.Count == 0) return valuesDb.ToList();

      // A larger fraction gives a narrower window, since σ scales with 1/fractionOfOctave.
      var sigmaOctaves = 1.0 / fractionOfOctave / GaussianSigmaPerOctaveWidth;
      var onGrid = SmoothFractionalOctaveOnLogGrid(freqs, valuesDb, sigmaOctaves);
      // The shared-kernel path handles uniform log grids; any other grid gets a full fit at every
      // point.
      if (onGrid != null) return onGrid;

      var smoothed = new List<double>(freqs.Count);
      for (int i = 0; i < freqs.Count; i++)
         smoothed.Add(GaussianLocalLinearDb(freqs, valuesDb, i, sigmaOctaves));
      return smoothed;
   }

   /// <summary>
   /// Step in octaves between neighbouring frequencies when <paramref name="freqs"/> is a
   /// uniform geometric grid; <c>null</c> otherwise.
   /// </summary>
   private static double? GeometricGridStepOctaves(IReadOnlyList<double> freqs)
   {
      int count = freqs.Count;
      // Fewer than three points are never treated as a grid.
      if (count < 3 || freqs[0] <= 0 || freqs[count - 1] <= 0) return null;

      var step = Math.Log2(freqs[count - 1] / freqs[0]) / (count - 1);
      if (!double.IsFinite(step) || step <= 0) return null;

      for (int i = 1; i < count; i++)
      {
         if (!(freqs[i] > 0)) return null;
         // The negated comparison also rejects NaN. Tolerance is relative to the step.
         if (!(Math.Abs(Math.Log2(freqs[i] / freqs[i - 1]) - step) <= 1e-9 * step)) return null;
      }
      return step;
   }

   /// <summary>
   /// Same smoothing as <see cref="GaussianLocalLinearDb"/>, but with one shared kernel
   /// for a uniform geometric grid. Returns <c>null</c> when the grid is not uniform or
   /// the kernel would not reach a single neighbour.
   /// </summary>
   private static List<double> SmoothFractionalOctaveOnLogGrid(IReadOnlyList<double> freqs, IReadOnlyList<double> valuesDb, double sigmaOctaves)
   {
      int count = freqs.Count;
      if (sigmaOctaves <= 0 || valuesDb.Count != count) return null;
      if (GeometricGridStepOctaves(freqs) is not double step) return null;

      // Half-width in grid steps covering ±4σ, the same window GaussianLocalLinear uses. Example:
      // σ = 0.1 octave on a 0.02-octave grid gives 20 steps each side.
      int half = (int)(4.0 * sigmaOctaves / step);
      // A kernel that reaches no neighbour is left to the per-point path.
      if (half < 1) return null;
      // Capped so the kernel is never wider than the curve. Index j = m − i + half below stays
      // within [0, width).
      half = Math.Min(half, count - 1);

      int width = 2 * half + 1;
      var offsets = new double[width];
      var weights = new double[width];
      double weightSum = 0.0;
      for (int j = 0; j < width; j++)
      {
         var u = (j - half) * step / sigmaOctaves;
         var w = Math.Exp(-0.5 * u * u);
         offsets[j] = u;
         weights[j] = w;
         weightSum += w;
      }

      var values = new double[count];
      // nonFiniteBefore[b] − nonFiniteBefore[a] counts the non-finite samples in [a, b), so the
      // check below for a gap-free window costs O(1).
      var nonFiniteBefore = new int[count + 1];
      for (int i = 0; i < count; i++)
      {
         var v = valuesDb[i];
         values[i] = v;
         nonFiniteBefore[i + 1] = nonFiniteBefore[i] + (double.IsFinite(v) ? 0 : 1);
      }

      var smoothed = new List<double>(count);
      for (int i = 0; i < count; i++)
      {
         var own = values[i];
         if (!double.IsFinite(own))
         {
            smoothed.Add(own);
            continue;
         }

         // A full, gap-free window is symmetric, so the local line's slope term vanishes.
         if (i - half >= 0 && i + half <= count - 1 && nonFiniteBefore[i + half + 1] - nonFiniteBefore[i - half] == 0)
         {
            double acc = 0.0;
            int start = i - half;
            for (int j = 0; j < width; j++)
               acc += weights[j] * values[start + j];
            var mean = acc / weightSum;
            // An overflowing weighted mean keeps the raw value.
            smoothed.Add(double.IsFinite(mean) ? mean : own);
            continue;
         }

         int lo = Math.Max(0, i - half);
         int hi = Math.Min(count - 1, i + half);
         double sumW = 0.0, sumWU = 0.0, sumWY = 0.0;
         for (int m = lo; m <= hi; m++)
         {
            var y = values[m];
            if (!double.IsFinite(y)) continue;
            // Maps sample m to its kernel slot. Because m − i lies in [−half, half], j stays
            // within [0, width).
            int j = m - i + half;
            var w = weights[j];
            sumW += w;
            sumWU += w * offsets[j];
            sumWY += w * y;
         }
         if (sumW <= 0)
         {
            smoothed.Add(own);
            continue;
         }

         var meanU = sumWU / sumW;
         var meanY = sumWY / sumW;
         double sumUU = 0.0, sumUY = 0.0;
         for (int m = lo; m <= hi; m++)
         {
            var y = values[m];
            if (!double.IsFinite(y)) continue;
            int j = m - i + half;
            var w = weights[j];
            var du = offsets[j] - meanU;
            sumUU += w * du * du;
            sumUY += w * du * (y - meanY);
         }
         // The local line is evaluated at the centre, u = 0, which is meanY + slope·(0 − meanU). A
         // near-zero spread of offsets (for example one usable sample) leaves only the mean.
         var fit = sumUU <= 1e-18 ? meanY : meanY + sumUY / sumUU * -meanU;
         smoothed.Add(double.IsFinite(fit) ? fit : own);
      }
      return smoothed;
   }

   /// <summary>
   /// Gaussian-weighted local linear fit in log2(frequency) around <paramref name="index"/>,
   /// evaluated at that point; <c>NaN</c> when nothing usable falls inside the window.
   /// </summary>
   private static double GaussianLocalLinear(IReadOnlyList<double> freqs, IReadOnlyList<double> valuesDb, int index, double sigmaOctaves)
   {
      var centre = freqs[index];
      if (centre <= 0 || !double.IsFinite(valuesDb[index]) || sigmaOctaves <= 0) return double.NaN;

      // The window spans ±4σ. Example: σ = 0.1 octave gives 2^±0.4, about 0.758× to 1.32× the
      // centre frequency.
      var lower = centre * Math.Pow(2.0, -4.0 * sigmaOctaves);
      var upper = centre * Math.Pow(2.0, 4.0 * sigmaOctaves);
      var (start, end) = KernelWindowBounds(freqs, lower, upper);

      double sumW = 0.0, sumWU = 0.0, sumWY = 0.0;
      for (int i = start; i < end; i++)
      {
         var fi = freqs[i];
         // Bounds are checked again because KernelWindowBounds returns the whole list when
         // frequencies are not ascending.
         if (fi < lower || fi > upper || fi <= 0 || !double.IsFinite(valuesDb[i])) continue;
         var u = Math.Log2(fi / centre) / sigmaOctaves;
         var w = Math.Exp(-0.5 * u * u);
         sumW += w;
         sumWU += w * u;
         sumWY += w * valuesDb[i];
      }
      if (sumW <= 0) return double.NaN;

      var meanU = sumWU / sumW;
      var meanY = sumWY / sumW;
      double sumUU = 0.0, sumUY = 0.0;
      for (int i = start; i < end; i++)
      {
         var fi = freqs[i];
         if (fi < lower || fi > upper || fi <= 0 || !double.IsFinite(valuesDb[i])) continue;
         var u = Math.Log2(fi / centre) / sigmaOctaves;
         var w = Math.Exp(-0.5 * u * u);
         var du = u - meanU;
         sumUU += w * du * du;
         sumUY += w * du * (valuesDb[i] - meanY);
      }
      if (sumUU <= 1e-18) return meanY;
      // The line is evaluated at u = 0, the point being smoothed.
      return meanY + sumUY / sumUU * -meanU;
   }

   /// <summary>
   /// Index range [Start, End) of an ascending <paramref name="freqs"/> lying within
   /// [<paramref name="lower"/>, <paramref name="upper"/>]; the whole list when it is
   /// not ascending.
   /// </summary>
   private static (int Start, int End) KernelWindowBounds(IReadOnlyList<double> freqs, double lower, double upper)
   {
      int count = freqs.Count;
      // Only the end points are compared. A list that is not ascending throughout may still be
      // binary-searched.
      if (count < 2 || freqs[0] > freqs[count - 1]) return (0, count);

      int lo = 0;
      int hi = count;
      while (lo < hi)
      {
         // The unsigned shift keeps the midpoint correct even if lo + hi wraps past int.MaxValue.
         int mid = (lo + hi) >>> 1;
         if (freqs[mid] < lower)
            lo = mid + 1;
         else
            hi = mid;
      }
      int start = lo;

      // Searching again from lo = start is enough, since lower ≤ upper. This finds the first index
      // above upper, giving an exclusive End.
      hi = count;
      while (lo < hi)
      {
         int mid = (lo + hi) >>> 1;
         if (freqs[mid] <= upper)
            lo = mid + 1;
         else
            hi = mid;
      }
      return (start, lo);
   }

   private static double GaussianLocalLinearDb(IReadOnlyList<double> freqs, IReadOnlyList<double> valuesDb, int index, double sigmaOctaves)
   {
      var fit = GaussianLocalLinear(freqs, valuesDb, index, sigmaOctaves);
      if (!double.IsFinite(fit)) return valuesDb[index];
      return fit;
   }

   /// <summary>
   /// How far, in dB, the cube-mean amplitude inside the Gaussian window sits above the
   /// window's mean level, so peaks weigh more than dips.
   /// </summary>
   private static bool TryGaussianPeakLeanDb(IReadOnlyList<double> freqs, IReadOnlyList<double> valuesDb, int index, double sigmaOctaves, out double leanDb)
   {
      leanDb = 0.0;
      var centre = freqs[index];
      if (centre <= 0 || sigmaOctaves <= 0) return false;

      var lower = centre * Math.Pow(2.0, -4.0 * sigmaOctaves);
      var upper = centre * Math.Pow(2.0, 4.0 * sigmaOctaves);
      var (start, end) = KernelWindowBounds(freqs, lower, upper);

      double sumW = 0.0, sumWDb = 0.0, sumWCubed = 0.0;
      for (int i = start; i < end; i++)
      {
         var fi = freqs[i];
         if (fi < lower || fi > upper || fi <= 0 || !double.IsFinite(valuesDb[i])) continue;
         var u = Math.Log2(fi / centre) / sigmaOctaves;
         var w = Math.Exp(-0.5 * u * u);
         var amplitude = Math.Pow(10.0, valuesDb[i] / 20.0);
         sumW += w;
         sumWDb += w * valuesDb[i];
         sumWCubed += w * amplitude * amplitude * amplitude;
      }
      if (sumW <= 0 || sumWCubed <= 0) return false;

      var cubeMeanDb = 20.0 * Math.Log10(Math.Cbrt(sumWCubed / sumW));
      var meanDb = sumWDb / sumW;
      if (!double.IsFinite(cubeMeanDb) || !double.IsFinite(meanDb)) return false;

      // The cube mean of amplitudes is never below their geometric mean (the dB mean), so the lean
      // is non-negative up to rounding. Example: equal weights at 0 and −20 dB give a cube mean of
      // about −2.0 dB against a mean of −10 dB, a lean of about 8 dB.
      leanDb = Math.Max(cubeMeanDb - meanDb, 0.0);
      return true;
   }

   /// <summary>
   /// Applies the GUI's smoothing choice: <c>-1</c> psychoacoustic, <c>-2</c> ERB,
   /// anything else a fixed fraction of an octave.
   /// </summary>
   public static List<double> ApplySplSmoothing(IReadOnlyList<double> freqs, IReadOnlyList<double> valuesDb, double fractionOfOctave)
   {
      // These sentinel values are compared exactly. Other negatives reach SmoothFractionalOctave
      // and come back unchanged.
      if (fractionOfOctave == -1) return SmoothPsychoacoustic(freqs, valuesDb);
      if (fractionOfOctave == -2) return SmoothErb(freqs, valuesDb);
      return SmoothFractionalOctave(freqs, valuesDb, fractionOfOctave);
   }

   /// <summary>
   /// Smoothing whose width runs from 1/3 octave below 100 Hz to 1/6 octave above 1 kHz,
   /// leaning each point towards the peaks inside its window.
   /// </summary>
   public static List<double> SmoothPsychoacoustic(IReadOnlyList<double> freqs, IReadOnlyList<double> valuesDb)
   {
      if (freqs.Count == 0) return valuesDb.ToList();

      var smoothed = new List<double>(freqs.Count);
      for (int i = 0; i < freqs.Count; i++)
      {
         var f = freqs[i];
         if (f <= 0 || !double.IsFinite(valuesDb[i]))
         {
            smoothed.Add(valuesDb[i]);
            continue;
         }
         var sigmaOctaves = 1.0 / PsychoacousticFractionOfOctaveAt(f) / GaussianSigmaPerOctaveWidth;
         var fit = GaussianLocalLinearDb(freqs, valuesDb, i, sigmaOctaves);
         // The lean is added even when the fit fell back to the raw value.
         smoothed.Add(TryGaussianPeakLeanDb(freqs, valuesDb, i, sigmaOctaves, out var leanDb) ? fit + leanDb : fit);
      }
      return smoothed;
   }

   /// <summary>
   /// Gaussian weight a smoothing window gives its immediate neighbour on a geometric
   /// sweep grid of <paramref name="points"/> from <paramref name="fMinHz"/> to
   /// <paramref name="fMaxHz"/>; 1 when no smoothing applies.
   /// </summary>
   public static double SmoothingNeighbourWeight(double fMinHz, double fMaxHz, int points, double fractionOfOctave)
   {
      if (points < 2 || fMinHz <= 0 || fMaxHz <= fMinHz) return 1.0;
      if (fractionOfOctave == 0) return 1.0;

      var fraction = fractionOfOctave;
      // Variable-width modes are judged by their width at fMinHz only. Any other negative code
      // means no smoothing, weight 1.
      if (fractionOfOctave == -1)
         fraction = PsychoacousticFractionOfOctaveAt(fMinHz);
      else if (fractionOfOctave == -2)
         fraction = ErbFractionOfOctaveAt(fMinHz);
      else if (fractionOfOctave < 0)
         return 1.0;

      var stepOctaves = Math.Log2(fMaxHz / fMinHz) / (points - 1);
      var sigmaOctaves = 1.0 / fraction / GaussianSigmaPerOctaveWidth;
      if (stepOctaves <= 0 || sigmaOctaves <= 0) return 1.0;

      // u is the grid step in units of σ. A step of one σ gives exp(−0.5) ≈ 0.607.
      var u = stepOctaves / sigmaOctaves;
      return Math.Exp(-0.5 * u * u);
   }

   public static int SweepPointsFor(RoomGainConfig roomGain)
   {
      return roomGain?.HighResolutionSweep == true ? HighResolutionSweepPoints : DefaultSweepPoints;
   }

   public static bool IsSmoothingResolvable(double fMinHz, double fMaxHz, int points, double fractionOfOctave)
   {
      return SmoothingNeighbourWeight(fMinHz, fMaxHz, points, fractionOfOctave) >= MinimumSmoothingNeighbourWeight;
   }

   /// <summary>
   /// Indices shared by a lower and an upper curve for display: per bin the lower
   /// curve's minimum and the upper curve's maximum, plus the bin's first gap when it
   /// comes after both. <c>null</c> when no decimation is needed.
   /// </summary>
   public static List<int> DecimateSharedIndices(int count, IReadOnlyList<double> lowerDb, IReadOnlyList<double> upperDb)
   {
      if (count <= MaxChartPoints) return null;

      // Each bin can contribute up to three indices, so the output may somewhat exceed
      // MaxChartPoints.
      int bins = Math.Max(MaxChartPoints / 2, 1);
      var indices = new List<int>(MaxChartPoints + 2);
      for (int bin = 0; bin < bins; bin++)
      {
         // The product is done in long so bin·count cannot overflow. The bins partition [0, count)
         // exactly.
         int start = (int)((long)bin * count / bins);
         int end = (int)((long)(bin + 1) * count / bins);
         if (end <= start) continue;

         int minIndex = -1;
         int maxIndex = -1;
         int gapIndex = -1;
         for (int i = start; i < end; i++)
         {
            // Indices past the end of a shorter curve count as gaps.
            bool lowerFinite = i < lowerDb.Count && double.IsFinite(lowerDb[i]);
            bool upperFinite = i < upperDb.Count && double.IsFinite(upperDb[i]);
            if (!lowerFinite && !upperFinite && gapIndex < 0) gapIndex = i;
            if (lowerFinite && (minIndex < 0 || lowerDb[i] < lowerDb[minIndex])) minIndex = i;
            if (upperFinite && (maxIndex < 0 || upperDb[i] > upperDb[maxIndex])) maxIndex = i;
         }

         if (minIndex < 0 && maxIndex < 0)
         {
            // An all-gap bin still contributes its first index, so the chart shows the break.
            indices.Add(start);
            continue;
         }
         if (minIndex < 0) minIndex = maxIndex;
         if (maxIndex < 0) maxIndex = minIndex;

         int first = Math.Min(minIndex, maxIndex);
         int last = Math.Max(minIndex, maxIndex);
         indices.Add(first);
         if (last != first) indices.Add(last);
         // A gap is kept only after both extremes, which keeps indices ascending without sorting.
         if (gapIndex >= 0 && gapIndex > last) indices.Add(gapIndex);
      }
      return indices;
   }

   public static IReadOnlyList<double> ApplyIndices(IReadOnlyList<double> values, List<int> indices)
   {
      if (indices == null) return values;

      var picked = new List<double>(indices.Count);
      foreach (var index in indices)
         picked.Add(index < values.Count ? values[index] : double.NaN);
      return picked;
   }

   /// <summary>
   /// Thins a curve to at most about <see cref="MaxChartPoints"/> points for the chart,
   /// keeping each bin's minimum, maximum and first gap in frequency order.
   /// </summary>
   public static (List<double> FreqsHz, List<double> ValuesDb) DecimateForDisplay(IReadOnlyList<double> freqsHz, IReadOnlyList<double> valuesDb)
   {
      int count = Math.Min(freqsHz.Count, valuesDb.Count);
      // Both lists are cut to their common length even when no thinning is needed.
      if (count <= MaxChartPoints) return (freqsHz.Take(count).ToList(), valuesDb.Take(count).ToList());

      int bins = Math.Max(MaxChartPoints / 2, 1);
      var outFreqs = new List<double>(bins * 3);
      var outValues = new List<double>(bins * 3);
      Span<int> picks = stackalloc int[3];
      for (int bin = 0; bin < bins; bin++)
      {
         int start = (int)((long)bin * count / bins);
         int end = (int)((long)(bin + 1) * count / bins);
         if (end <= start) continue;

         int minIndex = -1;
         int maxIndex = -1;
         int gapIndex = -1;
         for (int i = start; i < end; i++)
         {
            if (!double.IsFinite(valuesDb[i]))
            {
               if (gapIndex < 0) gapIndex = i;
               continue;
            }
            if (minIndex < 0 || valuesDb[i] < valuesDb[minIndex]) minIndex = i;
            if (maxIndex < 0 || valuesDb[i] > valuesDb[maxIndex]) maxIndex = i;
         }

         // Here every sample in the bin is non-finite, so the added value is one too, keeping the
         // gap.
         if (minIndex < 0)
         {
            outFreqs.Add(freqsHz[start]);
            outValues.Add(valuesDb[start]);
            continue;
         }

         int first = Math.Min(minIndex, maxIndex);
         int last = Math.Max(minIndex, maxIndex);
         int picked = 0;
         picks[picked++] = first;
         if (last != first) picks[picked++] = last;
         // The gap can fall anywhere in the bin. The insertion sort below restores frequency order
         // over at most three picks.
         if (gapIndex >= 0 && gapIndex != first && gapIndex != last) picks[picked++] = gapIndex;

         for (int i = 1; i < picked; i++)
            for (int j = i; j > 0 && picks[j] < picks[j - 1]; j--)
               (picks[j], picks[j - 1]) = (picks[j - 1], picks[j]);

         for (int i = 0; i < picked; i++)
         {
            outFreqs.Add(freqsHz[picks[i]]);
            outValues.Add(valuesDb[picks[i]]);
         }
      }
      return (outFreqs, outValues);
   }

   /// <summary>Smoothing whose width follows the equivalent rectangular bandwidth at each frequency.</summary>
   public static List<double> SmoothErb(IReadOnlyList<double> freqs, IReadOnlyList<double> valuesDb)
   {
      if (freqs.Count == 0) return valuesDb.ToList();

      var smoothed = new List<double>(freqs.Count);
      for (int i = 0; i < freqs.Count; i++)
      {
         var sigmaOctaves = 1.0 / ErbFractionOfOctaveAt(freqs[i]) / GaussianSigmaPerOctaveWidth;
         smoothed.Add(GaussianLocalLinearDb(freqs, valuesDb, i, sigmaOctaves));
      }
      return smoothed;
   }

   /// <summary>Equivalent rectangular bandwidth at a frequency, as a fraction of an octave (at most 2 octaves wide).</summary>
   private static double ErbFractionOfOctaveAt(double frequencyHz)
   {
      if (frequencyHz <= 0) return 0.5;

      // Example: at 1 kHz the ERB is about 132.4 Hz. Spanning 933.8 to 1066.2 Hz, that is about
      // 0.191 octave, a fraction of about 5.23.
      var erbHz = 107.77 * (frequencyHz / 1000.0) + 24.673;
      var lowHz = frequencyHz - erbHz / 2.0;
      var highHz = frequencyHz + erbHz / 2.0;
      // Below roughly 12.4 Hz half the ERB exceeds the frequency itself. The width then falls back
      // to the 2-octave cap.
      var widthOctaves = lowHz > 0 ? Math.Log2(highHz / lowHz) : 2.0;
      return 1.0 / Math.Min(widthOctaves, 2.0);
   }

   /// <summary>1/3 octave up to 100 Hz, 1/6 octave from 1 kHz, log-interpolated between.</summary>
   private static double PsychoacousticFractionOfOctaveAt(double f)
   {
      if (f <= 100) return 3.0;
      if (f >= 1000) return 6.0;

      // Example: 316 Hz lies halfway in log terms between 100 Hz and 1 kHz, giving a fraction of
      // 4.5.
      var along = Math.Log10(f / 100.0) / Math.Log10(1000.0 / 100.0);
      return 3.0 + along * 3.0;
   }

   public static double LineTaperRatio(EnclosureConfig box)
   {
      // A non-finite ratio means a uniform line.
      if (!double.IsFinite(box.LineTaperRatio)) return 1.0;
      return Math.Clamp(box.LineTaperRatio, 0.1, 4.0);
   }

   public static double TaperAreaFactor(double taper, double along)
   {
      // Area scales linearly from 1 at the throat to taper at the mouth. Example: taper 0.5 at
      // along 0.5 gives 0.75.
      return 1.0 + (taper - 1.0) * Math.Clamp(along, 0.0, 1.0);
   }

   /// <summary>
   /// Area factor of taper segment <paramref name="segmentIndex"/>, throat first, spaced as in
   /// <see cref="TaperedLineLengthM"/>.
   /// </summary>
   public static double LineSegmentFraction(int segmentIndex, double taper) =>
      TaperAreaFactor(taper, segmentIndex / (double)(LineTaperSegments - 1));

   /// <summary>
   /// Cascades one two-port line section per entry of <paramref name="z"/>, each with the
   /// same propagation term <paramref name="gammaPiece"/>, and returns the B and D
   /// entries of the resulting chain matrix.
   /// </summary>
   public static (Complex B, Complex D) LineChainBD(double[] z, Complex gammaPiece)
   {
      var aCos = Complex.Cosh(gammaPiece);
      var aSin = Complex.Sinh(gammaPiece);

      var accL = Complex.One;
      var accR = Complex.Zero;
      var incL = Complex.Zero;
      var incR = Complex.One;
      foreach (var pz in z)
      {
         var pzSin = pz * aSin;
         var sinPz = aSin / pz;
         // The rows [accL accR] and [incL incR] start as the identity matrix. Each section
         // multiplies them on the right by [[cosh, pz·sinh], [sinh/pz, cosh]], so the returned
         // accR and incR are B and D. A pz of zero would divide by zero here.
         var nextAccL = accL * aCos + accR * sinPz;
         var nextAccR = accL * pzSin + accR * aCos;
         var nextIncL = incL * aCos + incR * sinPz;
         // incR is assigned only after nextIncL is computed from the old incR, and incL is
         // overwritten last. Both rows must be advanced from the previous section's values, so
         // reordering these assignments breaks the cascade.
         incR = incL * pzSin + incR * aCos;
         incL = nextIncL;
         accR = nextAccR;
         accL = nextAccL;
      }

      return (accR, incR);
   }

   /// <summary>
   /// Quarter-wave tuning length [m] of a line closed at its throat and open at its
   /// mouth, whose cross-section follows <see cref="TaperAreaFactor"/>. A
   /// <paramref name="taper"/> of <c>1.0</c> returns the uniform v/(4f) exactly;
   /// otherwise the first zero of the chain's D entry is bracketed by an upward scan
   /// and refined by bisection, returning the midpoint of the final bracket.
   /// </summary>
   public static double TaperedLineLengthM(double targetHz, double speedMps, double taper)
   {
      if (!(targetHz > 0 && speedMps > 0)) return 0.0;
      var uniformLength = speedMps / (4.0 * targetHz);
      // The test is exact equality. A taper merely close to 1 still goes through the search.
      if (taper == 1.0) return uniformLength;

      var kappa = 2.0 * Math.PI * targetHz / speedMps;
      // Segment i sits at along = i/(N−1), so the first segment has factor 1 and the last has the
      // full taper. Example: taper 0.5 with 5 segments gives 1, 0.875, 0.75, 0.625, 0.5.
      var z = Enumerable.Range(0, LineTaperSegments).Select(i => TaperAreaFactor(taper, i / (double)(LineTaperSegments - 1))).ToArray();
      double residual(double lengthM)
      {
         // The propagation term is purely imaginary (lossless), so cosh and sinh become cos and
         // j·sin. For a uniform line D is cos(κL), which first crosses zero at κL = π/2, the
         // quarter wave.
         var (_, bd) = LineChainBD(z, Complex.ImaginaryOne * kappa * lengthM / LineTaperSegments);
         return bd.Real;
      }

      // Scan upward in 1/50 steps of the uniform quarter-wave length, up to four
      // times that length, for the first sign change.
      double lower = 0.0;
      var scanStep = uniformLength / 50.0;
      double upper = scanStep;
      // The scan takes at most 200 steps. If no sign change turns up before 4× the uniform length,
      // bisection runs between the last two scan points anyway.
      while (residual(upper) > 0.0 && upper < 4 * uniformLength)
      {
         lower = upper;
         upper += scanStep;
      }
      // Sixty halvings shrink the bracket by 2⁻⁶⁰, far below double precision for lengths of
      // metres. Example: 40 Hz at 343 m/s gives a uniform 2.144 m and a 4.29 cm scan step.
      for (int iteration = 0; iteration < 60; iteration++)
      {
         var mid = (lower + upper) / 2.0;
         if (residual(mid) > 0.0)
            lower = mid;
         else
            upper = mid;
      }
      return (lower + upper) / 2.0;
   }

   /// <summary>
   /// Complex woofer-branch filter for a two-way crossover: the user's network, the
   /// committed passive low-pass parts, or the textbook alignment low-pass.
   /// </summary>
   public static Func<double, Complex> TwoWayWooferFilterComplex(TwoWayCrossoverConfig twoWay, double tweeterImpedanceOhms,
                                                               Func<double, Complex> wooferZAt = null)
   {
      if (twoWay.Mode == CrossoverMode.Network)
         return NetworkFilterComplex(twoWay.WooferNetwork, wooferZAt, twoWay.WooferImpedanceOhms);
      if (UsesCustomParts(twoWay.Mode, twoWay.UseCustomComponents))
      {
         var parts = EffectivePassiveComponents(twoWay, tweeterImpedanceOhms);
         // A null result fails this pattern and falls through to the alignment filter.
         if (parts is (var coilRes, var coilInd, _, _, _, _))
         {
            var load = twoWay.WooferImpedanceOhms;
            return f => PassiveLowpassComplex(f, coilRes, coilInd, load);
         }
      }
      return f => CrossoverFilterComplex(f, twoWay.FrequencyHz, twoWay.Order, highpass: false, twoWay.Alignment, twoWay.CustomQ);
   }

   /// <summary>
   /// Complex tweeter-branch filter for a two-way crossover: the user's network, the
   /// committed passive high-pass parts, or the textbook alignment high-pass.
   /// </summary>
   public static Func<double, Complex> TwoWayTweeterFilterComplex(TwoWayCrossoverConfig twoWay, double tweeterImpedanceOhms,
                                                                  Func<double, Complex> tweeterZAt = null)
   {
      if (twoWay.Mode == CrossoverMode.Network)
         return NetworkFilterComplex(twoWay.TweeterNetwork, tweeterZAt, tweeterImpedanceOhms);
      if (UsesCustomParts(twoWay.Mode, twoWay.UseCustomComponents))
      {
         var parts = EffectivePassiveComponents(twoWay, tweeterImpedanceOhms);
         // A null result fails this pattern and falls through to the alignment filter. The
         // high-pass load is the tweeter impedance.
         if (parts is (_, _, var highRes, var highInd, _, _))
            return f => PassiveHighpassComplex(f, highRes, highInd, tweeterImpedanceOhms);
      }
      return f => CrossoverFilterComplex(f, twoWay.FrequencyHz, twoWay.Order, highpass: true, twoWay.Alignment, twoWay.CustomQ);
   }

   /// <summary>
   /// Complex woofer-branch filter for a three-way crossover: the user's network, the
   /// committed passive low-pass parts, or the textbook alignment low-pass at the
   /// low/mid crossover frequency.
   /// </summary>
   public static Func<double, Complex> ThreeWayWooferFilterComplex(ThreeWayCrossoverConfig threeWay, double midImpedanceOhms,
                                                                   double tweeterImpedanceOhms,
                                                                   Func<double, Complex> wooferZAt = null)
   {
      if (threeWay.Mode == CrossoverMode.Network)
         return NetworkFilterComplex(threeWay.WooferNetwork, wooferZAt, threeWay.WooferImpedanceOhms);
      if (UsesCustomParts(threeWay.Mode, threeWay.UseCustomComponents))
      {
         var parts = EffectivePassiveThreeWayComponents(threeWay, midImpedanceOhms, tweeterImpedanceOhms);
         // A null result fails this pattern and falls through to the alignment filter at the
         // low/mid frequency.
         if (parts is (var coilRes, var coilInd, _, _, _, _, _, _, _, _, _))
         {
            var load = threeWay.WooferImpedanceOhms;
            return f => PassiveLowpassComplex(f, coilRes, coilInd, load);
         }
      }
      return f => CrossoverFilterComplex(f, threeWay.LowMidFrequencyHz, threeWay.Order, highpass: false, threeWay.Alignment,
                  threeWay.CustomQ);
   }

}
