using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using FFTW.NET;

namespace Wave
{
    /// <summary>
    /// How TwoWaveProvider blends its two signals; Right1 is the only one the players use.
    /// </summary>
    public enum BlendType { Right1 }

    /// <summary>
    /// A label whose background lets the control under it show through, such as the progress bar
    /// the report cruncher writes its status on.
    /// </summary>
    public class TransparentLabel : Label
    {
        public TransparentLabel()
        {
            BackColor = Color.Transparent;
        }
    }

    /// <summary>
    /// Uniform values in [0, 1). Every instance gets its own seed, so two generators made at the
    /// same moment give different sequences, as TPDF dither needs.
    /// </summary>
    public class RandomGenerator2
    {
        private static int seed = Environment.TickCount;
        private readonly Random rand = new Random(Interlocked.Increment(ref seed));

        public double GetNextDouble()
        {
            return rand.NextDouble();
        }
    }

    public static class EnumerableExtensionsEx
    {
        /// <summary>
        /// Sets count elements from start to zero.
        /// </summary>
        public static void Clear<T>(this IPinnedArray<T> array, int start, int count) where T : struct
        {
            for (int i = start; i < start + count; i++)
                array[i] = default(T);
        }
    }
}
