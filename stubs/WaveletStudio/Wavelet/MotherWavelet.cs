// Stand-in for WaveletStudio's mother wavelet types: the Daubechies-4 (db4, 8 taps) analysis filters.
using System;

namespace WaveletStudio.Wavelet
{
    public class MotherWavelet
    {
        public MotherWavelet(string name, double[] lowPass)
        {
            Name = name;
            DecompositionLowPassFilter = lowPass;
            // Quadrature mirror: hi[k] = (-1)^(k+1) * lo[L-1-k].
            int len = lowPass.Length;
            DecompositionHighPassFilter = new double[len];
            for (int k = 0; k < len; k++)
            {
                DecompositionHighPassFilter[k] = (k % 2 == 0 ? -1 : 1) * lowPass[len - 1 - k];
            }
        }

        public string Name { get; }
        public double[] DecompositionLowPassFilter { get; }
        public double[] DecompositionHighPassFilter { get; }
    }

    public static class CommonMotherWavelets
    {
        // Daubechies' 8-tap scaling filter (4 vanishing moments, minimum phase), sum sqrt(2), in
        // analysis order; computed by spectral factorization.
        private static readonly double[] Db4LowPass =
        {
            -0.010597401785069073,
             0.03288301166688522,
             0.030841381835560636,
            -0.1870348117190942,
            -0.027983769416860985,
             0.6308807679298596,
             0.7148465705529169,
             0.230377813308897,
        };

        public static MotherWavelet GetWaveletFromName(string name)
        {
            if (string.Equals(name, "db4", StringComparison.OrdinalIgnoreCase))
            {
                return new MotherWavelet("db4", (double[])Db4LowPass.Clone());
            }
            throw new ArgumentException("Wavelet not available in this stand-in: " + name, nameof(name));
        }
    }
}
