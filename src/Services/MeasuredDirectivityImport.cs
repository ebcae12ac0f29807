using SpeakerBoxDesigner.Models;
using System.IO;
using System.Text.RegularExpressions;

namespace SpeakerBoxDesigner.Services
{
    /// <summary>
    /// Imports a 2-D directivity map from individually exported curves with the angle encoded
    /// in the filename ("name_H-90deg.txt", "name_V60deg.txt", …).
    /// <see cref="MeasuredPolarProvider"/> regenerates any angle at arbitrary resolution from
    /// what this returns.
    ///
    /// Each in-file level is relative to that file's own on-axis spectrum, so nothing absolute
    /// survives an export/import round trip. The map is therefore referenced to the on-axis
    /// response's spectrum.
    ///
    /// Band power averaging of the squared response rejects isolated notches and spikes;
    /// broader spectral details are retained because they span many adjacent narrow bands.
    /// </summary>
    public static class MeasuredDirectivityImport
    {
        /// <summary>
        /// The orbit word must follow the start or a separator, so an "h" or "v" inside a word is
        /// not taken. The angle must end the stem, with only "deg" or "°" and one closing bracket
        /// allowed after it.
        /// </summary>
        private static readonly Regex AngleInName = new(
            @"(?:^|[\s_\-.,(\[])(horizontal|hor|h|vertical|ver|v)[\s_]*([+\-]?\d{1,3})\s*(?:deg|°)?\s*[)\]]?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex OnAxisName = new(
            @"on[\s_\-]?axis\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>One exported curve together with the orbit and angle encoded in its name.</summary>
        public sealed record AngleCurve(bool Vertical, int AngleDeg,
            IReadOnlyList<double> FrequencyHz, IReadOnlyList<double> LevelDb);

        /// <summary>
        /// Reads the orbit and angle from a file name. <see langword="null"/> unless the
        /// convention is unmistakable; an <c>On Axis</c> file is read as the horizontal 0° curve.
        /// </summary>
        public static (bool Vertical, int Angle)? AngleFromFileName(string fileName)
        {
            var stem = Path.GetFileNameWithoutExtension(fileName).Trim();
            // This is tested before the angle pattern, so an "On Axis" stem never falls through to
            // it.
            if (OnAxisName.IsMatch(stem)) return (false, 0);
            var m = AngleInName.Match(stem);
            if (!m.Success
                || !int.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.AllowLeadingSign,
                                 System.Globalization.CultureInfo.InvariantCulture, out var angle)
                || angle is < -180 or > 360) return null;
            // Folds 181..360 into -179..0, so 270 becomes -90.
            if (angle > 180) angle -= 360;
            return (char.ToLowerInvariant(m.Groups[1].Value[0]) == 'v', angle);
        }

        /// <summary>Returns null on failure and the reason in the second value.</summary>
        public static (MeasuredDirectivity? Map, string? Error) Build(
            IReadOnlyList<AngleCurve> curves, string source)
        {
            // A horizontal 0° curve is preferred, and a vertical 0° curve is used only when there
            // is none.
            var onAxis = curves.FirstOrDefault(c => c.AngleDeg == 0 && !c.Vertical)
                         ?? curves.FirstOrDefault(c => c.AngleDeg == 0);
            if (onAxis is null) return (null, "no_on_axis");
            if (curves.Count(c => c.AngleDeg != 0) < 2) return (null, "too_few_angles");

            // The common range runs from the highest first frequency to the lowest last one,
            // assuming each curve is ascending. A curve with no points forces a failure.
            double fLo = curves.Max(c => c.FrequencyHz.Count > 0 ? c.FrequencyHz[0] : double.MaxValue);
            double fHi = curves.Min(c => c.FrequencyHz.Count > 0 ? c.FrequencyHz[^1] : 0);
            fLo = Math.Max(fLo, 10);
            fHi = Math.Min(fHi, 40000);
            // The negated test also rejects NaN. At least half an octave of overlap is required.
            if (!(fHi > fLo * 1.5)) return (null, "no_common_range");

            const int perOct = 12;
            // For 20 Hz to 20 kHz, log2(1000)·12 = 119.6, which gives 120 points. The last point
            // is about 19.6 kHz, so the grid never passes fHi.
            int n = (int)Math.Floor(Math.Log2(fHi / fLo) * perOct) + 1;
            var grid = Enumerable.Range(0, n).Select(i => fLo * Math.Pow(2, i / (double)perOct)).ToList();

            double[] BandPowerLevels(AngleCurve c) => grid.Select(f => BandPowerDb(c.FrequencyHz, c.LevelDb, f)).ToArray();
            var reference = BandPowerLevels(onAxis);

            // Relative to on-axis.
            double[] Rel(AngleCurve c) =>
                BandPowerLevels(c).Select((v, i) => v - reference[i]).ToArray();

            var horizontal = new Dictionary<int, List<double[]>>();
            var upper = new Dictionary<int, List<double[]>>();
            var lower = new Dictionary<int, List<double[]>>();
            var onAxisRelative = new double[grid.Count];

            foreach (var c in curves)
            {
                // The reference relative to itself is all zeros. This one array is shared by every
                // 0° slot.
                var rel = ReferenceEquals(c, onAxis) ? onAxisRelative : Rel(c);
                // Horizontal ±angles share a slot through Abs, so both sides are averaged
                // together. A vertical 0° curve goes to both upper and lower.
                if (!c.Vertical) Put(horizontal, c.AngleDeg, rel);
                else if (c.AngleDeg >= 0) Put(upper, c.AngleDeg, rel);
                if (c.Vertical && c.AngleDeg <= 0) Put(lower, c.AngleDeg, rel);
            }

            void Put(Dictionary<int, List<double[]>> half, int angle, double[] rel)
            {
                // Slots are 10° apart, and only angles within 2° of a slot are kept. For example,
                // 92 goes to slot 9, while 47 is dropped.
                var slot = (int)Math.Round(Math.Abs(angle) / 10.0);
                if (slot >= 19 || Math.Abs(Math.Abs(angle) - slot * 10) > 2) return;
                if (!half.TryGetValue(slot, out var bucket)) half[slot] = bucket = new();
                bucket.Add(rel);
            }

            // This replaces any other 0° curves, so on-axis stays exactly 0 dB.
            horizontal[0] = new() { onAxisRelative };
            // 0° is seeded only when vertical data exists. Otherwise both halves stay empty and
            // copy the horizontal map.
            if (upper.Count > 0 || lower.Count > 0) { upper[0] = new() { onAxisRelative }; lower[0] = new() { onAxisRelative }; }

            var hFull = Fill(horizontal, null, grid.Count);
            // Fails when fewer than two horizontal slots survive, for example when every off-axis
            // curve is vertical.
            if (hFull is null) return (null, "too_few_angles");

            var map = new MeasuredDirectivity
            {
                Source = source,
                FrequencyHz = grid.Select(f => Math.Round(f, 2)).ToList(),
                HorizontalDb = hFull,
                VerticalUpDb = upper.Count > 1 ? Fill(upper, hFull, grid.Count)! : Copy(hFull),
                VerticalDownDb = lower.Count > 1 ? Fill(lower, hFull, grid.Count)! : Copy(hFull),
                HorizontalAnglesMeasured = curves.Count(c => !c.Vertical),
                VerticalAnglesMeasured = curves.Count(c => c.Vertical),
            };
            return (map, null);
        }

        private static List<List<double>> Copy(List<List<double>> orbit)
            => orbit.Select(a => new List<double>(a)).ToList();

        // An angle can be exported twice (straight and smoothed); average power, not dB, so the
        // two are not weighted unequally.
        private static List<List<double>>? Fill(Dictionary<int, List<double[]>> half, List<List<double>>? beyond, int n)
        {
            var measured = half.OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key, kv =>
                Enumerable.Range(0, n).Select(i => 10 * Math.Log10(kv.Value.Average(r => Math.Pow(10, r[i] / 10)))).ToArray());
            var have = measured.Keys.ToList();
            // Interpolation needs two slots. Slot 0 is always present, so any gap has a lower
            // neighbour.
            if (have.Count < 2) return null;

            var full = new List<List<double>>(19);
            for (int a = 0; a < 19; a++)
            {
                double[] q;
                if (measured.TryGetValue(a, out var own)) q = own;
                else if (a > have[^1])
                    q = beyond is not null ? beyond[a].ToArray() : measured[have[^1]];
                else
                {
                    int lo = have.Last(k => k < a), hi = have.First(k => k > a);
                    // Interpolation is linear in dB. With slots 3 and 6 measured, slot 4 uses t =
                    // 1/3.
                    var t = (a - lo) / (double)(hi - lo);
                    q = Enumerable.Range(0, n).Select(i => measured[lo][i] + (measured[hi][i] - measured[lo][i]) * t).ToArray();
                }
                full.Add(q.Select(v => Math.Round(v, 2)).ToList());
            }
            return full;
        }

        /// <summary>
        /// Linear-power mean over one-twelfth-octave bands, converted back to dB; averaging in
        /// dB instead is wrong by construction, since ⟨L⟩ ≠ L when levels vary within a band.
        ///
        /// A band holding no point falls back to log-frequency interpolation. Returned in dB
        /// relative to the file's own normalisation, which is what makes subtracting the on-axis
        /// spectrum meaningful.
        /// </summary>
        private static double BandPowerDb(IReadOnlyList<double> f, IReadOnlyList<double> db, double centreHz)
        {
            // The edges sit 1/24 octave either side of the centre, so the 1/12-octave bands tile
            // the grid. A half-open interval counts a boundary point only once.
            var ratio = Math.Pow(2, 1.0 / 24);
            var lo = centreHz / ratio; var hi = centreHz * ratio;
            double sum = 0; int count = 0;
            // Points beyond the shorter of the two lists are ignored.
            int n = Math.Min(f.Count, db.Count);
            for (int i = 0; i < n; i++)
                if (f[i] >= lo && f[i] < hi) { sum += Math.Pow(10, db[i] / 10); count++; }
            return count > 0
                ? 10 * Math.Log10(sum / count)
                : AcousticsEngine.InterpolateAtLogF(f.Take(n).ToList(), db.Take(n).ToList(), centreHz);
        }
    }
}
