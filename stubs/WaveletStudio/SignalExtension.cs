// Stand-in for WaveletStudio's SignalExtension: the half-point symmetric border extension used
// by the DWT.
namespace WaveletStudio
{
    public static class SignalExtension
    {
        public enum ExtensionMode
        {
            /// <summary>Mirror about the outer edge of the end samples: ... x1 x0 | x0 x1 ... xn-1 | xn-1 xn-2 ...</summary>
            SymmetricHalfPoint
        }

        /// <summary>
        /// The signal with size samples added on each side.
        /// </summary>
        public static double[] Extend(double[] input, ExtensionMode mode, int size)
        {
            int n = input.Length;
            var output = new double[n + 2 * size];
            if (n == 0)
            {
                return output;
            }
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = input[MirrorIndex(i - size, n)];
            }
            return output;
        }

        /// <summary>
        /// Folds any index into 0..n-1 by half-point mirroring (period 2n), so extensions longer
        /// than the signal keep mirroring.
        /// </summary>
        private static int MirrorIndex(int i, int n)
        {
            int period = 2 * n;
            i %= period;
            if (i < 0) i += period;
            return i < n ? i : period - 1 - i;
        }
    }
}
