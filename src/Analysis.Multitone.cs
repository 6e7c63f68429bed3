/*
 * Builds test signals in the frequency domain with FFTW inverse transforms. GenerateMultitone
 * spaces tones geometrically between two frequencies and maps them to bins of a transform at least
 * sampleRate points long. GenerateMultitoneFromBins then tiles one inverse-transformed period over
 * the output, and the level is lowered until the peak is under about -2 dBFS. rudinshapiro yields
 * ±1 sign sequences, and _generateNoise shapes random spectra into power-law noise scaled to 0..1.
 */
using FFTW.NET;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Statistics;
using NLog;
using System;
using System.Linq;
using System.Numerics;
using MathNet.Numerics.LinearAlgebra.Double;

namespace Wave
{
    public partial class Analysis
    {
        public static int[] bins32 = { 5,7,9,11, 14, 17, 22, 27, 34, 43, 55, 68, 85, 108,137, 171, 215, 273, 341, 427, 546,683, 853, 1075, 1365, 1707, 2150,2731, 3413, 4267, 5461, 6827 };
        public static int[] bins32_48 = { 20,28,36,44, 56, 68, 88, 108, 136, 172, 220, 272, 340, 432, 548,684, 860, 1092, 1364, 1708, 2184,2732, 3412, 4300, 5460, 6828, 8600 , 10924, 13652, 17068, 21844, 27308 };
        public static double[] freq32 = { 14.648438, 20.507813, 26.367188, 32.226563, 41.015625, 49.804688, 64.453125, 79.101563, 99.609375, 125.97656, 161.13281, 199.21875, 249.02344, 316.40625, 401.36719, 500.97656, 629.88281, 799.80469, 999.02344, 1250.9766, 1599.6094, 2000.9766, 2499.0234, 3149.4141, 3999.0234, 5000.9766, 6298.8281, 8000.9766, 9999.0234, 12500.977, 15999.023, 20000.977 };
        public static double[] phase32 = {22.174437, -141.1877, -86.89959, -45.37261, -106.4029, -14.86085, -137.7233, 99.534238, 78.141232, 45.891369, 50.610274, 136.45172, 152.18143, -25.66634, 51.248635, 42.74982, -31.67496, 119.23428, -67.49766, 98.674799, 85.884756, 117.98813, 169.26963, 76.691186, -88.26395, -100.5794, -29.71958, 15.635171, -34.33988, 97.489211, -163.0864, 104.46416 };

        /// <summary>
        /// Overwrites the caller's bins through ref with the chosen indices and shrinks the array
        /// to the number kept, so its incoming length only sets how many tones are tried.
        /// </summary>
        internal double[] GenerateMultitone(ref int[] bins, double[] phase, int sampleRate, double amp, int pts, int dither, int freqFrom = 14, int freqTo = 24000)
        {
            int num_freqs = bins.Count();
            phase = new double[bins.Length];
            int[] phases = rudinshapiro(num_freqs);

            for (int i = 0; i < num_freqs; i++)
            {
                phase[i] = -180 * phases[i];
                if (phases[i] == 1)
                    phase[i] = 0;
            }


            double[] y = new double[pts];
            // Doubling until fft_size reaches sampleRate keeps bin spacing at or below 1 Hz; e.g.
            // 48000 Hz starting from 4096 ends at 65536, about 0.73 Hz per bin.
            int fft_size = settings.SpectrumSize;
            while (fft_size < sampleRate)
                fft_size *= 2;
            amp = adjustAmplitudeMultitone(amp, bins.Length);
            if (freqTo == 0)
                freqTo = sampleRate / 2;
            freqTo = Math.Min(sampleRate / 2, freqTo);


            // b1 is the num_freqs-th root of freqTo - freqFrom, so g would reach that span after
            // num_freqs steps; c equals b1, so both branches below grow g alike.
            double a1, b1, c;
            a1 = freqFrom;
            b1 = Math.Log(freqTo - a1) / num_freqs;
            b1 = Math.Exp(b1);
            c = b1;

            int k = 0;
            double g = 1;
            double last = 0;
            // With freqFrom 14, freqTo 24000 and 32 tones, b1 ≈ 1.37 gives 15.4, 15.9, 16.6, 17.5,
            // 18.8 Hz; only 15.4 and 18.8 pass the 3 Hz gap, so fewer tones than requested may
            // remain. The gap also keeps the truncated indices distinct.
            for (int j = 0; j < num_freqs && k < num_freqs; j++)
            {
                if ((j & 1) == 0)
                    g *= b1;
                else g *= c;
                double freq = g + a1;
                // Staying below Nyquist keeps each index under fft_size/2, so its mirrored
                // conjugate lands in a separate slot.
                if (freq >= sampleRate / 2 - b1)
                    break;
                if (freq - last < 3)
                    continue;
                last = freq;

                int idx = (int)(freq / sampleRate * fft_size);
                bins[k++] = idx;
            }
            if (bins.Length != k)
                Array.Resize(ref bins, k);
            Complex[] phases_c = generatePhase(bins, fft_size, amp);

            settings.GetFFTWindow(fft_size, "Hann", true);


            GenerateMultitoneFromBins(bins, amp, pts, y, fft_size, phases_c);

            // Each pass cuts amp by 2 dB and rebuilds y until the peak is at most 10^-0.1 ≈ 0.794;
            // pts must be positive, since Max throws on an empty array.
            double mx = y.Max(x => Math.Abs(x));
            while (mx > Math.Pow(10, -0.1))
            {
                amp /= Math.Pow(10, 0.1);
                GenerateMultitoneFromBins(bins, amp, pts, y, fft_size, phases_c);
                mx = y.Max(x => Math.Abs(x));
            }
            if (dither > 0)
                AudioTools.AddTDPFDither(ref y, dither);            
            return y;
        }

        /// <summary>
        /// Every block gets the same spectrum, so y repeats with period fft_size and the last block
        /// is cut at pts; y is summed into, hence cleared at the start of each level-search pass.
        /// </summary>
        private static unsafe void GenerateMultitoneFromBins(int[] bins, double amp, int pts, double[] y, int fft_size,
            Complex[] ph)
        {
            Array.Clear(y, 0, y.Length);
            using (AlignedArray<Complex> faSrc = new AlignedArray<Complex>(32, fft_size))
            using (AlignedArray<Complex> faDest = new AlignedArray<Complex>(32, fft_size))
            {
                Complex* src = (Complex*)faSrc.Pointer;
                Complex* dst = (Complex*)faDest.Pointer;
                for (int n = 0; n < pts; n += fft_size)
                {
                    for (int i = 0; i < faSrc.Length; i++)
                        src[i] = 0;
                    for (int i = 0; i < bins.Length; i++)
                    {
                        int idx = bins[i];
                        src[idx] = amp * ph[i];
                        // The conjugate mirror makes the spectrum Hermitian, so the transform
                        // output is real; idx must lie in 1..fft_size/2-1, since 0 would index
                        // past the end.
                        src[fft_size - idx] = Complex.Conjugate(src[idx]);
                    }
                    DFT.IFFT(faSrc, faDest, PlannerFlags.Measure, Environment.ProcessorCount);
                    for (int i = 0; i < fft_size && n + i < pts; i++)
                        y[i + n] += dst[i].Real;
                }
            }
        }

        /// <summary>
        /// Reads count as (tone-count limit, dB) pairs: the first limit above length picks the dB,
        /// else 0 dB. E.g. a pair (40, -6) with 32 tones multiplies amp by about 0.501.
        /// </summary>
        private double adjustAmplitudeMultitone(double amp, int length)
        {
            double db = 0;
            for (int i = 0; i < count.Length; i += 2)
            {
                if (length < count[i])
                {
                    db = count[i + 1];
                    break;
                }
            }
            amp *= Math.Pow(10, db / 20);
            return amp;
        }

        /// <summary>
        /// Adds bits in 2-, 4- and 8-bit fields, then sums the byte counts with one multiply into
        /// the top byte; 0b1011 gives 3.
        /// </summary>
        private static long NumberOfSetBits(long i)
        {
            i = i - ((i >> 1) & 0x5555555555555555);
            i = (i & 0x3333333333333333) + ((i >> 2) & 0x3333333333333333);
            return (((i + (i >> 4)) & 0xF0F0F0F0F0F0F0F) * 0x101010101010101) >> 56;
        }

        /// <summary>
        /// (n &lt;&lt; 1) &amp; n keeps one bit per adjacent pair of 1s; an even pair count gives
        /// +1, odd gives -1. For n = 0..7 this yields +1, +1, +1, -1, +1, +1, -1, +1.
        /// </summary>
        private int[] rudinshapiro(int N)
        {
            int[] x = new int[N];


            for (int n = 0; n < N; n++)
            {
                int p = (NumberOfSetBits((n << 1) & n) & 1) == 0 ? 1 : -1;
                x[n] = p;
            }

            return x;
        }


        private int rudinshapiro1(int N)
        {
            if ((NumberOfSetBits((N << 1) & N) & 1) == 0)
                return 1;
            else
                return -1;
        }

        /// <summary>
        /// Fills the half spectrum of a complex-to-real inverse transform with magnitudes (i +
        /// 1.5)^(-beta/3) times a Gaussian draw, plus random phases, and returns N samples.
        /// </summary>
        public unsafe double[] _generateNoise(double beta, int N)
        {
            // A fixed seed on the shared g_rand makes the phases repeat between calls.
            g_rand = new Random(12345);
            double[] y = new double[N];

            Normal normal = new Normal(0, 1);

            using (AlignedArray<Complex> faSrc = new AlignedArray<Complex>(32, N / 2 + 1))
            using (AlignedArray<double> faDest = new AlignedArray<double>(32, N))
            {
                Complex* src = (Complex*)faSrc.Pointer;
                double* dst = (double*)faDest.Pointer;
                for (int i = 1; i <= N / 2; i++)
                {
                    double noise_real = normal.Sample();
                    double amplitude = Math.Pow(i + 1.5, -beta / 3.0) * noise_real;
                    double phase = 2.0 * System.Math.PI * (1 - g_rand.NextDouble());
                    src[i] = new Complex(amplitude * Math.Cos(phase), amplitude * Math.Sin(phase));
                }

                // The Nyquist bin must be real for a real signal of even length.
                src[N / 2] = new Complex(src[N / 2].Real, 0);
                DFT.IFFT(faSrc, faDest, PlannerFlags.Measure, Environment.ProcessorCount);
                for (int i = 0; i < N; i++)
                    y[i] = dst[i];
            }
            double mx = y.Max();
            double mn = y.Min();
            // Maps the smallest sample to 0 and the largest to 1.
            y = y.Select(x => (x - mn) / (mx - mn)).ToArray();
            return y;
        }
    }
}
