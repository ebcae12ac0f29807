namespace SpeakerBoxDesigner.Services;

/// <summary>
/// Radix-2 complex FFT, in place.
/// </summary>
public static class Fft
{
    /// <summary>
    /// Smallest power of two not below n; 1 for n of 1 or less.
    /// </summary>
    public static int NextPowerOfTwo(int n)
    {
        int p = 1;
        while (p < n) p <<= 1;
        return p;
    }

    /// <summary>
    /// Forward transform X[k] = Σ x[t]·e^(−2πi·k·t/n) of the first n entries of re and im, in
    /// place and unscaled. n must be a power of two.
    /// </summary>
    public static void Forward(double[] re, double[] im, int n)
    {
        // Bit-reversal permutation.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        // Butterflies, doubling the block length each pass.
        for (int len = 2; len <= n; len <<= 1)
        {
            int half = len / 2;
            double step = -2.0 * Math.PI / len;
            for (int k = 0; k < half; k++)
            {
                double wr = Math.Cos(step * k), wi = Math.Sin(step * k);
                for (int a = k; a < n; a += len)
                {
                    int b = a + half;
                    double tr = re[b] * wr - im[b] * wi;
                    double ti = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                }
            }
        }
    }
}
