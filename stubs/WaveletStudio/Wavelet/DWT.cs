// Stand-in for WaveletStudio's DWT: a multi-level discrete wavelet transform with
// half-point symmetric extension.
using System.Collections.Generic;

namespace WaveletStudio.Wavelet
{
    public class DecompositionLevel
    {
        public int Index { get; set; }
        public double[] Approximation { get; set; }
        public double[] Details { get; set; }
    }

    public static class DWT
    {
        /// <summary>
        /// Returns levels 0..level-1. Level 0 filters the signal, each later level the previous
        /// approximation. With x extended by F-1 samples on each side (F = filter length), a
        /// level of n samples gives floor((n + F - 1) / 2) coefficients
        /// c[i] = sum_j filter[j] * x[2i + 1 - j], i.e. the odd samples of the full convolution,
        /// low-pass for Approximation and high-pass for Details.
        /// </summary>
        public static List<DecompositionLevel> ExecuteDWT(Signal signal, MotherWavelet motherWavelet, int level,
            SignalExtension.ExtensionMode extensionMode, Functions.ConvolutionModeEnum convolutionMode)
        {
            var levels = new List<DecompositionLevel>();
            var lo = motherWavelet.DecompositionLowPassFilter;
            var hi = motherWavelet.DecompositionHighPassFilter;
            int pad = lo.Length - 1;
            double[] current = signal.Samples;
            for (int i = 0; i < level; i++)
            {
                int count = current.Length == 0 ? 0 : (current.Length + pad) / 2;
                var approximation = new double[count];
                var details = new double[count];
                if (count > 0)
                {
                    var extended = SignalExtension.Extend(current, extensionMode, pad);
                    for (int k = 0; k < count; k++)
                    {
                        // x[m] sits at extended[m + pad].
                        int last = 2 * k + 1 + pad;
                        double a = 0, d = 0;
                        for (int j = 0; j < lo.Length; j++)
                        {
                            a += lo[j] * extended[last - j];
                            d += hi[j] * extended[last - j];
                        }
                        approximation[k] = a;
                        details[k] = d;
                    }
                }
                levels.Add(new DecompositionLevel { Index = i, Approximation = approximation, Details = details });
                current = approximation;
            }
            return levels;
        }
    }
}
