/*
 * Computes a room's frequency response from lists of image sources, using either one FFT of a
 * sampled impulse response or a per-frequency direct sum, whichever is affordable. Each sweep
 * builds a distance array, then SweepDbSplit sends frequencies the FFT can cover to
 * ImpulseResponseSweepDb and sends the rest to a direct callback. The FFT path uses
 * BuildImpulseResponsePlan to place every image's delay on a fractional sample grid, and
 * SpectrumDbFromPlan to read magnitudes and optional phasors from the transform. Per-image
 * amplitudes come from RectangularImageAmplitudes or PolygonImageAmplitudes, called back at a
 * chosen frequency. Those amplitudes fold in reflectivity, spreading, directivity, air absorption
 * and scattering, and any scattered energy is returned as an incoherent term.
 */
using SpeakerBoxDesigner.Models;
using System.Buffers;
using System.Numerics;
using System.Threading.Tasks;

namespace SpeakerBoxDesigner.Services;

public partial class AcousticsEngine
{
    /// <summary>
    /// Returns null for empty input, a non-positive frequency, a non-positive largest distance, or
    /// an impulse response too long to fit IrMaxFftLength. The sample rate is IrOversampleFactor
    /// times the highest frequency needed.
    /// </summary>
    private static ImpulseResponsePlan? BuildImpulseResponsePlan(
        double[] distancesM,
        double fMaxHz)
    {
        if (distancesM.Length == 0 || fMaxHz <= 0)
            return null;

        // Despite their names, after the loop minDistance holds the largest distance and
        // maxDistance holds the smallest; the rest of the method relies on that.
        double minDistance = 0, maxDistance = double.MaxValue;
        foreach (double distance in distancesM)
        {
            if (distance > minDistance) minDistance = distance;
            if (distance < maxDistance) maxDistance = distance;
        }

        if (minDistance <= 0)
            return null;

        double sampleRateHz = IrOversampleFactor * fMaxHz;
        // The length is sized from the largest distance, with two spare samples for the fractional
        // split into bin+1, then multiplied by four for zero padding. The long type keeps a huge
        // distance from overflowing before the limit check.
        long requiredLength = ((long)Math.Ceiling(minDistance / SpeedOfSound * sampleRateHz) + 2) * 4;
        if (requiredLength > IrMaxFftLength)
            return null;
        int fftLength = Fft.NextPowerOfTwo((int)requiredLength);
        if (fftLength <= 0 || fftLength > IrMaxFftLength)
            return null;

        var binIndex = new int[distancesM.Length];
        var binFraction = new double[distancesM.Length];
        for (int i = 0; i < distancesM.Length; i++)
        {
            // Delays are measured from the nearest image, so every delay is zero or more and every
            // bin index is non-negative. The removed common delay is kept in DelayOffsetS.
            // Example: at a 1000 Hz sample rate, an image 0.343 m farther than the nearest one,
            // with SpeedOfSound at 343, gives 1.0 sample, so it lands in bin 1 with fraction 0.
            double delaySamples = (distancesM[i] - maxDistance) / SpeedOfSound * sampleRateHz;
            int floor = (int)Math.Floor(delaySamples);
            binIndex[i] = floor;
            binFraction[i] = delaySamples - floor;
        }

        return new ImpulseResponsePlan(
            SampleRateHz: sampleRateHz,
            FftLength: fftLength,
            BinIndex: binIndex,
            BinFraction: binFraction,
            DelayOffsetS: maxDistance / SpeedOfSound);
    }

    /// <summary>
    /// Spreads each amplitude linearly over two adjacent samples, runs one forward FFT, then
    /// linearly interpolates the complex spectrum at each requested frequency. The returned values
    /// are in dB.
    /// </summary>
    private static double[] SpectrumDbFromPlan(
        ImpulseResponsePlan plan,
        double[] amplitudes,
        int amplitudeCount,
        IReadOnlyList<double> freqs,
        double directRm,
        double diffuseEnergy = 0,
        Complex[]? complexOut = null)
    {
        int fftLength = plan.FftLength;
        var pool = ArrayPool<double>.Shared;
        // Rented arrays can be longer than fftLength, so only the first fftLength entries are
        // cleared and used. Both arrays go back to the pool in finally, even if a callback or the
        // FFT throws.
        double[] re = pool.Rent(fftLength);
        double[]? im = null;
        try
        {
            im = pool.Rent(fftLength);
            Array.Clear(re, 0, fftLength);
            Array.Clear(im, 0, fftLength);
        
            int[] binIndex = plan.BinIndex;
            double[] binFraction = plan.BinFraction;
            for (int k = 0; k < amplitudeCount; k++)
            {
                double amplitude = amplitudes[k];
                // Zero amplitudes, for example fully absorbed paths, add nothing and are skipped.
                if (amplitude == 0) continue;
                int bin = binIndex[k];
                double fraction = binFraction[k];
                re[bin] += amplitude * (1.0 - fraction);
                re[bin + 1] += amplitude * fraction;
            }
        
            Fft.Forward(re, im, fftLength);
        
            // This is samples per hertz, so multiplying a frequency by it gives a fractional FFT
            // bin. Example: with fftLength 256 at 1000 Hz, 100 Hz maps to bin 25.6, so index 25
            // with fraction 0.6.
            double binToFreq = plan.FftLength / plan.SampleRateHz;
            int halfLength = fftLength / 2;
        
            var result = new double[freqs.Count];
            for (int i = 0; i < freqs.Count; i++)
            {
                double bin = freqs[i] * binToFreq;
                if (bin < 0) bin = 0;
                int index = (int)Math.Floor(bin);
                // Clamping to halfLength-1 keeps index+1 inside the positive-frequency half, so
                // frequencies above Nyquist read the last bin pair.
                if (index >= halfLength) index = halfLength - 1;
                double fraction = bin - index;
        
                double reValue = re[index] + (re[index + 1] - re[index]) * fraction;
                double imValue = im[index] + (im[index + 1] - im[index]) * fraction;
                // The diffuse energy is added as power, not amplitude, so scattered energy raises
                // the level without interfering with the specular sum. The 1e-6 floor limits
                // output to -120 dB relative to directRm and avoids log of zero.
                double magnitude = Math.Sqrt(reValue * reValue + imValue * imValue + diffuseEnergy);
                magnitude *= directRm;
                result[i] = 20.0 * Math.Log10(Math.Max(magnitude, 1e-6));

                if (complexOut is not null)
                {
                    // Re-applies the common delay removed when the plan was built, so the phasor
                    // reflects the true propagation time. The diffuse term is not part of the
                    // phasor.
                    Complex delayPhasor = Complex.FromPolarCoordinates(1.0,
                        -2.0 * Math.PI * freqs[i] * plan.DelayOffsetS);
                    complexOut[i] = new Complex(reValue * directRm, imValue * directRm) * delayPhasor;
                }
            }
        
            return result;
        }
        finally
        {
            pool.Return(re, clearArray: false);
            if (im is not null) pool.Return(im, clearArray: false);
        }
    }

    /// <summary>
    /// Without frequency-dependent amplitudes, one FFT serves every frequency. Otherwise
    /// frequencies are grouped into IrAbsorptionBandCount log-spaced bands, and each band uses
    /// amplitudes evaluated at its centre. A band with few frequencies may use the direct callback
    /// instead of an FFT.
    /// </summary>
    private static double[] ImpulseResponseSweepDb(
        ImpulseResponsePlan plan,
        Func<double, double[], double> fillAmplitudes,
        int amplitudeCount,
        bool frequencyDependent,
        IReadOnlyList<double> freqs,
        double directRm,
        Func<double, double>? directAt = null,
        int imageCount = 0,
        Complex[]? complexOut = null,
        Func<double, (double Magnitude, Complex Phasor)>? directWithPhaseAt = null)
    {
        double maxFreq = 0;
        double minFreq = double.MaxValue;
        foreach (double freq in freqs)
        {
            if (freq > maxFreq) maxFreq = freq;
            // minFreq ignores non-positive frequencies. If there are no positive frequencies, it
            // stays at MaxValue, and the single-FFT branch below is taken.
            if (freq > 0 && freq < minFreq) minFreq = freq;
        }

        var amplitudePool = ArrayPool<double>.Shared;

        if (!frequencyDependent || minFreq >= maxFreq)
        {
            double[] amplitudes = amplitudePool.Rent(amplitudeCount);
            try
            {
                // Amplitudes are filled at the highest frequency in this branch. The callback's
                // return value is the diffuse energy.
                double diffuseEnergy = fillAmplitudes(maxFreq, amplitudes);
                return SpectrumDbFromPlan(plan, amplitudes, amplitudeCount, freqs, directRm, diffuseEnergy, complexOut);
            }
            finally { amplitudePool.Return(amplitudes, clearArray: false); }
        }

        double logMin = Math.Log(minFreq);
        double logMax = Math.Log(maxFreq);

        var bandFreqIndices = new List<int>[IrAbsorptionBandCount];
        for (int b = 0; b < IrAbsorptionBandCount; b++)
            bandFreqIndices[b] = new List<int>();

        var result = new double[freqs.Count];
        for (int i = 0; i < freqs.Count; i++)
        {
            if (freqs[i] <= 0) { result[i] = 0; continue; }
            // Frequencies are mapped to a band by their position on the log axis. The top
            // frequency gives band IrAbsorptionBandCount, which the clamp folds into the last
            // band.
            int band = (int)((Math.Log(Math.Max(freqs[i], minFreq)) - logMin) / (logMax - logMin) * IrAbsorptionBandCount);
            bandFreqIndices[Math.Clamp(band, 0, IrAbsorptionBandCount - 1)].Add(i);
        }

        // These are rough operation-count estimates: an FFT costs about N/2·log2 N·6, and a direct
        // evaluation costs about 30 per image. Example: N=4096 gives 147456; with 100 images, each
        // frequency costs 3000, so a band with fewer than about 49 frequencies is summed directly.
        double directCost = plan.FftLength / 2.0 * Math.Log2(Math.Max(plan.FftLength, 2)) * 6.0;
        double directCostPerFreq = Math.Max(imageCount, 1) * 30.0;
        double breakEvenFrequencies = directCost / directCostPerFreq;
        bool canSumDirectly = directAt is not null;

        // Each band writes only to its own indices in result and complexOut, so bands run in
        // parallel without locking. fillAmplitudes and directAt are therefore called concurrently
        // and must tolerate that.
        Parallel.For(0, IrAbsorptionBandCount, band =>
        {
            var indices = bandFreqIndices[band];
            if (indices.Count == 0) return;

            if (canSumDirectly && indices.Count < breakEvenFrequencies)
            {
                foreach (int idx in indices)
                {
                    (result[idx], Complex phasor) = DirectSum(directAt!, directWithPhaseAt, complexOut is not null, freqs[idx]);
                    if (complexOut is not null) complexOut[idx] = phasor;
                }
                return;
            }

            // The band centre is the geometric midpoint of the band's log interval. Absorption for
            // the whole band is evaluated there.
            double bandCenter = Math.Exp(logMin + (logMax - logMin) * (band + 0.5) / IrAbsorptionBandCount);
            double[] bandFreqs = new double[indices.Count];
            for (int j = 0; j < indices.Count; j++)
                bandFreqs[j] = freqs[indices[j]];
            double[] bandAmplitudes = amplitudePool.Rent(amplitudeCount);
            try
            {
                double bandDiffuse = fillAmplitudes(bandCenter, bandAmplitudes);
                Complex[]? bandComplex = complexOut is null ? null : new Complex[indices.Count];
                double[] spectrum = SpectrumDbFromPlan(plan, bandAmplitudes, amplitudeCount, bandFreqs, directRm, bandDiffuse, bandComplex);
                for (int j = 0; j < indices.Count; j++)
                {
                    result[indices[j]] = spectrum[j];
                    if (bandComplex is not null) complexOut![indices[j]] = bandComplex[j];
                }
            }
            finally { amplitudePool.Return(bandAmplitudes, clearArray: false); }
        });

        return result;
    }

    /// <summary>
    /// Gives each image an amplitude equal to the product of each wall's reflectivity raised to its
    /// reflection count, divided by path length. Optional directivity, air absorption and
    /// scattering are then applied. The amplitudes are written in image order, and the energy
    /// removed by scattering is returned.
    /// </summary>
    private static double RectangularImageAmplitudes(
        List<RoomImage> images,
        double[] destination,
        double reflLeft, double reflRight,
        double reflY0, double reflYL,
        double reflFloor, double reflCeiling,
        double directivityFreqHz = 0,
        DirectivityProfile? directivity = null,
        double airFreqHz = 0,
        double scatterFreqHz = 0,
        double roughnessM = 0)
    {
        // Powers are looked up in precomputed tables indexed by per-wall reflection count, instead
        // of calling Math.Pow for each image. The image counts must stay below the table size.
        double[] powL = BuildPowTable(reflLeft, RoomImagePowTableSize);
        double[] powR = BuildPowTable(reflRight, RoomImagePowTableSize);
        double[] powY0 = BuildPowTable(reflY0, RoomImagePowTableSize);
        double[] powYL = BuildPowTable(reflYL, RoomImagePowTableSize);
        double[] powZ0 = BuildPowTable(reflFloor, RoomImagePowTableSize);
        double[] powZL = BuildPowTable(reflCeiling, RoomImagePowTableSize);

        bool applyDirectivity = directivityFreqHz > 0 && directivity is not null;
        // A frequency of zero or a null profile turns directivity off. A measured pattern at that
        // frequency takes priority over the modelled ka and omni fraction.
        double directivityKa = applyDirectivity ? directivity.EffectiveKaAt(directivityFreqHz, SpeedOfSound) : 0;
        double directivityOmniFrac = applyDirectivity ? directivity.BoxOmniFractionAt(directivityFreqHz, SpeedOfSound) : 1.0;
        MeasuredPatternAtFrequency? directivityMeasured = applyDirectivity ? directivity.MeasuredAt(directivityFreqHz) : null;
        double airAlphaDbPerM = airFreqHz > 0 ? AirAbsorptionDbPerMetre(airFreqHz) : 0;
        double[]? specularEnergy = BuildSpecularEnergyTable(scatterFreqHz, roughnessM);
        double diffuseEnergy = 0;

        for (int index = 0; index < images.Count; index++)
        {
            RoomImage image = images[index];
            double amplitude = powL[image.NX0] * powR[image.NXL]
                             * powY0[image.NY0] * powYL[image.NYL]
                             * powZ0[image.NZ0] * powZL[image.NZL]
                             / image.DistanceM;
            if (applyDirectivity)
                amplitude *= directivityMeasured is not null
                    ? directivityMeasured.Gain(image.DirectivityAngleSteps, image.DirectivityVerticalShare)
                    : RoomDirectivityLinear(directivityKa, directivityOmniFrac, image.DirectivitySinTheta, image.DirectivityBoxShape);
            if (airAlphaDbPerM > 0)
                amplitude *= Math.Pow(10.0, -airAlphaDbPerM * image.DistanceM / 20.0);
            if (specularEnergy is not null)
            {
                // The reflection order is the total number of bounces. The image keeps the
                // specular energy fraction for that order, so its amplitude is scaled by the
                // square root, and the remainder is added to diffuseEnergy as squared amplitude.
                int order = image.NX0 + image.NXL + image.NY0 + image.NYL + image.NZ0 + image.NZL;
                double sE = specularEnergy[Math.Min(order, specularEnergy.Length - 1)];
                diffuseEnergy += amplitude * amplitude * (1.0 - sE);
                amplitude *= Math.Sqrt(sE);
            }
            destination[index] = amplitude;
        }
        return diffuseEnergy;
    }

    /// <summary>
    /// Gives the specular energy fraction (1-s)^order for each reflection order, or null when
    /// scattering does not apply. Example: s=0.2 gives 1, 0.8, 0.64, 0.512 and so on.
    /// </summary>
    private static double[]? BuildSpecularEnergyTable(double frequencyHz, double roughnessM)
    {
        if (frequencyHz <= 0 || roughnessM <= 0)
            return null;
        double s = ScatteringCoefficient(frequencyHz, roughnessM);
        if (s <= 0)
            return null;
        // The table is sized for six surfaces each counted up to RoomImagePowTableSize. Callers
        // clamp larger orders to the last entry.
        int entryCount = 6 * RoomImagePowTableSize + 1;
        var table = new double[entryCount];
        table[0] = 1.0;
        double specular = 1.0 - s;
        for (int order = 1; order < entryCount; order++)
            table[order] = table[order - 1] * specular;
        return table;
    }

    /// <summary>
    /// Works like the rectangular version, but side-wall losses come precomputed in WallAmplitude
    /// and TreatedFactor, and only the floor and ceiling use power tables. The reflection order for
    /// scattering is SideOrder plus the floor and ceiling bounces.
    /// </summary>
    private static double PolygonImageAmplitudes(
        List<PolygonRoomImage> images,
        double[] destination,
        double reflFloor, double reflCeiling,
        double directivityFreqHz = 0,
        DirectivityProfile? directivity = null,
        double airFreqHz = 0,
        double scatterFreqHz = 0,
        double roughnessM = 0,
        double[][]? treatedTables = null)
    {
        double[] powZ0 = BuildPowTable(reflFloor, RoomImagePowTableSize);
        double[] powZL = BuildPowTable(reflCeiling, RoomImagePowTableSize);

        bool applyDirectivity = directivityFreqHz > 0 && directivity is not null;
        double directivityKa = applyDirectivity ? directivity.EffectiveKaAt(directivityFreqHz, SpeedOfSound) : 0;
        double directivityOmniFrac = applyDirectivity ? directivity.BoxOmniFractionAt(directivityFreqHz, SpeedOfSound) : 1.0;
        MeasuredPatternAtFrequency? directivityMeasured = applyDirectivity ? directivity.MeasuredAt(directivityFreqHz) : null;
        double airAlphaDbPerM = airFreqHz > 0 ? AirAbsorptionDbPerMetre(airFreqHz) : 0;
        double[]? specularEnergy = BuildSpecularEnergyTable(scatterFreqHz, roughnessM);
        double diffuseEnergy = 0;

        for (int index = 0; index < images.Count; index++)
        {
            PolygonRoomImage image = images[index];
            double amplitude = image.WallAmplitude * powZ0[image.NZ0] * powZL[image.NZL]
                             * TreatedFactor(treatedTables, image.TreatedHits)
                             / image.DistanceM;
            if (airAlphaDbPerM > 0)
                amplitude *= Math.Pow(10.0, -airAlphaDbPerM * image.DistanceM / 20.0);
            if (applyDirectivity)
                amplitude *= directivityMeasured is not null
                    ? directivityMeasured.Gain(image.DirectivityAngleSteps, image.DirectivityVerticalShare)
                    : RoomDirectivityLinear(directivityKa, directivityOmniFrac, image.DirectivitySinTheta, image.DirectivityBoxShape);
            if (specularEnergy is not null)
            {
                int order = image.SideOrder + image.NZ0 + image.NZL;
                double sE = specularEnergy[Math.Min(order, specularEnergy.Length - 1)];
                diffuseEnergy += amplitude * amplitude * (1.0 - sE);
                amplitude *= Math.Sqrt(sE);
            }
            destination[index] = amplitude;
        }
        return diffuseEnergy;
    }

    /// <summary>
    /// Inverts the plan-length formula in BuildImpulseResponsePlan: (ceil(d/c·fs)+2)·4 must not
    /// exceed IrMaxFftLength. Subtracting 3 rather than 2 leaves room for the ceiling. A
    /// non-positive distance puts no limit on frequency, and a budget too small for any delay
    /// returns 0.
    /// </summary>
    private static double MaxAffordableFMaxHz(double maxDistanceM)
    {
        if (maxDistanceM <= 0) return double.MaxValue;
        double maxLength = IrMaxFftLength / 4 - 3.0;
        if (maxLength <= 1) return 0;
        return maxLength * SpeedOfSound / maxDistanceM / IrOversampleFactor;
    }

    /// <summary>
    /// The phase callback is used only when a phasor is wanted and a phase callback exists.
    /// Otherwise the magnitude comes from directAt and the phasor is zero.
    /// </summary>
    private static (double Magnitude, Complex Phasor) DirectSum(Func<double, double> directAt,
                                      Func<double, (double Magnitude, Complex Phasor)>? directWithPhaseAt, bool wantPhase, double f)
    {
        if (wantPhase && directWithPhaseAt is not null)
            return directWithPhaseAt(f);
        return (directAt(f), Complex.Zero);
    }

    /// <summary>
    /// Frequencies that are positive and within the affordable FFT limit for the largest distance
    /// go through the impulse-response path. Every other frequency, or every frequency if no plan
    /// can be built, goes to the direct callback. Results and phasors are written back to their
    /// original positions.
    /// </summary>
    private static double[] SweepDbSplit(double[] distances, IReadOnlyList<double> freqs, double directRm,
                                         Func<double, double[], double> fillAmplitudes, int amplitudeCount,
                                         bool frequencyDependent,
                                         Func<double, double> directAt,
                                         Complex[]? complexOut = null,
                                         Func<double, (double Magnitude, Complex Phasor)>? directWithPhaseAt = null)
    {
        var result = new double[freqs.Count];
        if (freqs.Count == 0) return result;

        double maxDistance = 0;
        foreach (double distance in distances)
            if (distance > maxDistance) maxDistance = distance;
        double maxAffordable = MaxAffordableFMaxHz(maxDistance);

        var irFreqs = new List<double>(freqs.Count);
        var irIndices = new List<int>(freqs.Count);
        var directIndices = new List<int>();
        for (int i = 0; i < freqs.Count; i++)
        {
            double freq = freqs[i];
            if (freq > 0 && freq <= maxAffordable)
            {
                irFreqs.Add(freq);
                irIndices.Add(i);
            }
            else
            {
                directIndices.Add(i);
            }
        }

        // LastDirectFreqCount and LastIrPlanLength are static diagnostics, updated only when
        // CollectPhaseTimings is set.
        if (CollectPhaseTimings) LastDirectFreqCount = directIndices.Count;

        if (irFreqs.Count > 0)
        {
            double irMaxFreq = irFreqs[0];
            foreach (double freq in irFreqs)
                if (freq > irMaxFreq) irMaxFreq = freq;
        
            // The plan only needs to reach the highest frequency that actually uses the FFT, which
            // keeps the FFT as short as possible.
            var plan = BuildImpulseResponsePlan(distances, irMaxFreq);
            if (CollectPhaseTimings)
            {
                if (plan is not null)
                    LastIrPlanLength = plan.Value.FftLength;
                else
                    LastDirectFreqCount = freqs.Count;
            }
            if (plan is null)
            {
                // Without a plan, the frequencies chosen for the FFT fall back to the direct path
                // alongside the rest.
                directIndices.AddRange(irIndices);
                irIndices.Clear();
            }
            else
            {
                var irComplex = complexOut is null ? null : new Complex[irFreqs.Count];
                double[] spectrum = ImpulseResponseSweepDb(
                    plan.Value, fillAmplitudes, amplitudeCount, frequencyDependent,
                    irFreqs, directRm, directAt, distances.Length, irComplex, directWithPhaseAt);
                for (int k = 0; k < irIndices.Count; k++)
                {
                    result[irIndices[k]] = spectrum[k];
                    if (irComplex is not null) complexOut![irIndices[k]] = irComplex[k];
                }
            }
        }

        if (directIndices.Count > 0)
        {
            var targets = directIndices;
            // Each direct frequency writes only to its own index, so this loop runs in parallel
            // without locks. Non-positive frequencies give 0 and a zero phasor without calling the
            // callback.
            Parallel.For(0, targets.Count, i =>
            {
                int index = targets[i];
                double f = freqs[index];
                (double mag, Complex phasor) = f <= 0
                    ? (0, Complex.Zero)
                    : DirectSum(directAt, directWithPhaseAt, complexOut is not null, f);
                result[index] = mag;
                if (complexOut is not null) complexOut[index] = phasor;
            });
        }

        return result;
    }

    /// <summary>
    /// Returns all zeros when there are no images, no positive direct-path scale, or no
    /// frequencies. Otherwise it passes SweepDbSplit an amplitude filler that evaluates all six
    /// surface reflectivities at the requested frequency.
    /// </summary>
    private static double[] ImageSourceSweepDb(List<RoomImage> images, double directRm,
                                               RoomAdvancedPlacementConfig advanced, bool useFrequencyDependentAbsorption, IReadOnlyList<double> freqs, DirectivityProfile? directivity = null, Complex[]? complexOut = null)
    {
        if (images.Count == 0 || directRm <= 0 || freqs.Count == 0)
            return new double[freqs.Count];

        double[] distances = new double[images.Count];
        for (int index = 0; index < images.Count; index++)
            distances[index] = images[index].DistanceM;

        double maxFreq = 0;
        foreach (double freq in freqs)
            if (freq > maxFreq) maxFreq = freq;

        // Whether air absorption applies is decided once from the highest frequency in the sweep.
        // It is then applied to every frequency in the sweep.
        bool airApplies = AirAbsorptionApplies(maxFreq);
        double roughnessM = SurfaceRoughnessMetres(advanced.Scattering);

        // Passing 0 in place of a frequency turns off directivity, air or scattering inside
        // RectangularImageAmplitudes. The frequency-dependent flag is set if any of these, or the
        // absorption setting, varies with frequency, which triggers per-band amplitudes.
        return SweepDbSplit(distances, freqs, directRm, (f, dest) => RectangularImageAmplitudes(
            images, dest,
            WallReflectivityAtFrequency(f, advanced.LeftWallReflectivityPercent, advanced.LeftWallMaterial, advanced.LeftWallThicknessCm, useFrequencyDependentAbsorption),
            WallReflectivityAtFrequency(f, advanced.RightWallReflectivityPercent, advanced.RightWallMaterial, advanced.RightWallThicknessCm, useFrequencyDependentAbsorption),
            WallReflectivityAtFrequency(f, advanced.FrontWallReflectivityPercent, advanced.FrontWallMaterial, advanced.FrontWallThicknessCm, useFrequencyDependentAbsorption),
            WallReflectivityAtFrequency(f, advanced.BackWallReflectivityPercent, advanced.BackWallMaterial, advanced.BackWallThicknessCm, useFrequencyDependentAbsorption),
            WallReflectivityAtFrequency(f, advanced.FloorReflectivityPercent, advanced.FloorMaterial, advanced.FloorThicknessCm, useFrequencyDependentAbsorption),
            WallReflectivityAtFrequency(f, advanced.CeilingReflectivityPercent, advanced.CeilingMaterial, advanced.CeilingThicknessCm, useFrequencyDependentAbsorption),
            directivity is not null ? f : 0, directivity, airApplies ? f : 0, roughnessM > 0 ? f : 0, roughnessM),
            images.Count, useFrequencyDependentAbsorption || directivity is not null || airApplies || roughnessM > 0,
            f => RoomGainDb(f, images, directRm, advanced, useFrequencyDependentAbsorption, directivity, airApplies, null),
            complexOut,
            complexOut is null ? null : f =>
            {
                // RoomGainDb returns the phasor through this one-element array. The array is
                // allocated per call, so concurrent callbacks never share it.
                var phasor = new Complex[1];
                return (RoomGainDb(f, images, directRm, advanced, useFrequencyDependentAbsorption, directivity, airApplies, phasor), phasor[0]);
            });
    }

    /// <summary>
    /// Works like ImageSourceSweepDb, but the four side-wall reflectivities come from the edge
    /// surfaces in info rather than the per-wall settings. The floor and ceiling still use the
    /// advanced settings.
    /// </summary>
    private static double[] RectangleFromPolygonSweepDb(
        List<RoomImage> images,
        double directRm,
        RoomAdvancedPlacementConfig advanced,
        RectangleFromPolygonInfo info,
        IReadOnlyList<double> freqs,
        DirectivityProfile? directivity = null,
        Complex[]? complexOut = null)
    {
        if (images.Count == 0 || directRm <= 0 || freqs.Count == 0)
            return new double[freqs.Count];

        double[] distances = new double[images.Count];
        for (int index = 0; index < images.Count; index++)
            distances[index] = images[index].DistanceM;

        double maxFreq = 0;
        foreach (double freq in freqs)
            if (freq > maxFreq) maxFreq = freq;
        bool airApplies = AirAbsorptionApplies(maxFreq);
        double roughnessM = SurfaceRoughnessMetres(advanced.Scattering);

        bool freqDependent = advanced.UseFrequencyDependentAbsorption;
        return SweepDbSplit(distances, freqs, directRm,
            (f, dest) => RectangularImageAmplitudes(
                images, dest,
                info.Left.At(f, freqDependent), info.Right.At(f, freqDependent),
                info.Front.At(f, freqDependent), info.Back.At(f, freqDependent),
                WallReflectivityAtFrequency(f, advanced.FloorReflectivityPercent, advanced.FloorMaterial, advanced.FloorThicknessCm, advanced.UseFrequencyDependentAbsorption),
                WallReflectivityAtFrequency(f, advanced.CeilingReflectivityPercent, advanced.CeilingMaterial, advanced.CeilingThicknessCm, advanced.UseFrequencyDependentAbsorption),
                directivity is not null ? f : 0, directivity, airApplies ? f : 0, roughnessM > 0 ? f : 0, roughnessM),
            images.Count, advanced.UseFrequencyDependentAbsorption || directivity is not null || airApplies || roughnessM > 0,
            f => RectangleFromPolygonRoomGainDb(f, images, directRm, advanced, info, directivity, airApplies, null),
            complexOut,
            complexOut is null ? null : f =>
            {
                var phasor = new Complex[1];
                return (RectangleFromPolygonRoomGainDb(f, images, directRm, advanced, info, directivity, airApplies, phasor), phasor[0]);
            });
    }

    /// <summary>
    /// Treated-surface classes are resolved once from the polygon. The per-frequency tables are
    /// rebuilt inside each amplitude fill, and PolygonRoomGainDb does the direct per-frequency
    /// evaluation.
    /// </summary>
    private static double[] PolygonImageSourceSweepDb(
        List<PolygonRoomImage> images,
        double directRm,
        RoomAdvancedPlacementConfig advanced,
        IReadOnlyList<double> freqs,
        PolygonRoomFootprint polygon,
        DirectivityProfile? directivity = null,
        Complex[]? complexOut = null)
    {
        if (images.Count == 0 || directRm <= 0 || freqs.Count == 0)
            return new double[freqs.Count];

        double[] distances = new double[images.Count];
        for (int index = 0; index < images.Count; index++)
            distances[index] = images[index].DistanceM;

        double maxFreq = 0;
        foreach (double freq in freqs)
            if (freq > maxFreq) maxFreq = freq;
        bool airApplies = AirAbsorptionApplies(maxFreq);
        double roughnessM = SurfaceRoughnessMetres(advanced.Scattering);

        EdgeSurface[] treatedClasses = PolygonTreatedClasses(polygon, advanced);

        return SweepDbSplit(distances, freqs, directRm,
            (f, dest) => PolygonImageAmplitudes(
                images, dest,
                WallReflectivityAtFrequency(f, advanced.FloorReflectivityPercent, advanced.FloorMaterial, advanced.FloorThicknessCm, advanced.UseFrequencyDependentAbsorption),
                WallReflectivityAtFrequency(f, advanced.CeilingReflectivityPercent, advanced.CeilingMaterial, advanced.CeilingThicknessCm, advanced.UseFrequencyDependentAbsorption),
                directivity is not null ? f : 0, directivity, airApplies ? f : 0, roughnessM > 0 ? f : 0, roughnessM,
                TreatedSurfaceTables(treatedClasses, f)),
            images.Count, advanced.UseFrequencyDependentAbsorption || directivity is not null || airApplies || roughnessM > 0,
            f => PolygonRoomGainDb(f, images, directRm, advanced, directivity, airApplies, null, treatedClasses),
            complexOut,
            complexOut is null ? null : f =>
            {
                var phasor = new Complex[1];
                return (PolygonRoomGainDb(f, images, directRm, advanced, directivity, airApplies, phasor, treatedClasses), phasor[0]);
            });
    }

    /// <summary>
    /// Returns true when the footprint passes the rectangle test below. All the measured outputs
    /// are discarded.
    /// </summary>
    public static bool FootprintIsAxisAlignedRectangle(PolygonRoomFootprint polygon)
        => TryGetAxisAlignedRectangleWalls(polygon,
            out _, out _, out _, out _,
            out _, out _, out _, out _);

    /// <summary>
    /// Recognises a footprint that, after collinear same-surface edges are merged, is a rectangle
    /// with sides parallel to the axes. It reports the rectangle's size, its minimum corner, and
    /// the surface on each side.
    /// </summary>
    private static bool TryGetAxisAlignedRectangleWalls(PolygonRoomFootprint polygon,
        out double widthCm, out double lengthCm, out double originXCm, out double originYCm,
        out EdgeSurface left, out EdgeSurface right, out EdgeSurface front, out EdgeSurface back)
    {
        widthCm = lengthCm = originXCm = originYCm = 0;
        // Every wall starts as this default surface. On a false return, the wall outputs may hold
        // a mix of defaults and surfaces already classified by the loop.
        var generic = new EdgeSurface(88.0, AbsorbentMaterial.None, 5.0);
        left = right = front = back = generic;

        var perEdge = new EdgeSurface[polygon.Vertices.Count];
        for (int index = 0; index < perEdge.Length; index++)
        {
            (double reflectivity, AbsorbentMaterial material, double thicknessCm) = polygon.EdgeSurface(index);
            perEdge[index] = new EdgeSurface(reflectivity, material, thicknessCm);
        }

        (List<PolygonVertexCm> vertices, EdgeSurface[] edgeSurfaces) =
            MergeCollinearSameValueEdges(polygon.Vertices, perEdge);
        // The merged outline must have exactly four corners, with exactly two distinct x values
        // and two distinct y values, compared by exact equality.
        if (vertices.Count != 4)
            return false;

        var xs = vertices.Select(v => v.XCm).Distinct().ToList();
        var ys = vertices.Select(v => v.YCm).Distinct().ToList();
        if (xs.Count != 2 || ys.Count != 2)
            return false;

        double minX = xs.Min(), maxX = xs.Max(), minY = ys.Min(), maxY = ys.Max();
        // Rejects a zero-width or zero-length footprint.
        if (maxX - minX < 1e-6 || maxY - minY < 1e-6)
            return false;

        int edgeCount = vertices.Count;
        for (int index = 0; index < edgeCount; index++)
        {
            PolygonVertexCm start = vertices[index];
            PolygonVertexCm end = vertices[(index + 1) % edgeCount];
            EdgeSurface surface = edgeSurfaces[index];

            // Horizontal edges at the smallest y become the front wall, and the other horizontal
            // edge the back. Vertical edges at the smallest x become the left wall, and the other
            // the right.
            if (Math.Abs(start.YCm - end.YCm) < 1e-6)
            {
                if (Math.Abs(start.YCm - minY) < 1e-6)
                    front = surface;
                else
                    back = surface;
            }
            else if (Math.Abs(start.XCm - end.XCm) < 1e-6)
            {
                if (Math.Abs(start.XCm - minX) < 1e-6)
                    left = surface;
                else
                    right = surface;
            }
            else
            {
                // A diagonal edge means the corners are out of order. For example,
                // (0,0),(1,1),(1,0),(0,1) has the right corner set but crosses itself, so it is
                // rejected.
                return false;
            }
        }

        widthCm = maxX - minX;
        lengthCm = maxY - minY;
        originXCm = minX;
        originYCm = minY;
        return true;
    }

    /// <summary>
    /// Evaluates the four side walls from the edge surfaces in info and the floor and ceiling from
    /// the advanced settings, all at frequency f. It then hands them, with the surface roughness
    /// and optional complexOut, to ImageSourceRoomGainDb.
    /// </summary>
    private static double RectangleFromPolygonRoomGainDb(
        double f, List<RoomImage> images, double directRm, RoomAdvancedPlacementConfig advanced,
        RectangleFromPolygonInfo info, DirectivityProfile? directivity,
        bool applyAirAbsorption, Complex[]? complexOut = null)
    {
        bool useFrequencyDependent = advanced.UseFrequencyDependentAbsorption;
        double left = info.Left.At(f, useFrequencyDependent);
        double right = info.Right.At(f, useFrequencyDependent);
        double front = info.Front.At(f, useFrequencyDependent);
        double back = info.Back.At(f, useFrequencyDependent);
        double floor = WallReflectivityAtFrequency(f, advanced.FloorReflectivityPercent, advanced.FloorMaterial, advanced.FloorThicknessCm, advanced.UseFrequencyDependentAbsorption);
        double ceiling = WallReflectivityAtFrequency(f, advanced.CeilingReflectivityPercent, advanced.CeilingMaterial, advanced.CeilingThicknessCm, advanced.UseFrequencyDependentAbsorption);
        return ImageSourceRoomGainDb(f, images, directRm, left, right, front, back, floor, ceiling, directivity, applyAirAbsorption, SurfaceRoughnessMetres(advanced.Scattering), complexOut);
    }
}
