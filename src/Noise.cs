using System;
using System.Linq;
using System.Numerics;

using MathNet.Numerics.Distributions;

using FFTW.NET;

namespace Wave
{

    public class Noise
    {
        private Random g_rand;
        private double beta;  // colored noise.  Higher beta is more low frequency emphasis.  0= white noise
        private double[] buff;
        private const int buff_size = 65536;
        private int buff_ptr;
        private int buff_last;

        /// <summary>
        /// This must run before NextSample, which reads buff.
        /// </summary>
        public void SetNoiseGenerator(double b)
        {
            beta = b;
            buff = new double[buff_size];
            buff_ptr = 0;
            buff_last = 0;
            // A fixed seed makes the phase sequence repeat after every call.
            g_rand = new Random(12345);
        }

        public double NextSample()
        {
            if (buff_ptr >= buff_last)
            {
                buff_last = _generateNoise(beta, buff_size, ref buff);
                buff_ptr = 0;
            }
            return buff[buff_ptr++];
        }

        public unsafe int _generateNoise(double beta, int N, ref double[] o)
        {
            var g = new Normal(0, 1);

            //   init fftw inputs and outputs.

            using (AlignedArray<Complex> X = new AlignedArray<Complex>(32, N / 2 + 1))
            using (AlignedArray<double> Y = new AlignedArray<double>(32, N))
            {
                var Xptr = (Complex*)X.Pointer;
                var Yptr = (double*)Y.Pointer;

                // create noise spectrum with 1/(f^(beta/3)) amplitude.
                //   random phase each frequency.
                for (int i = 1; i <= (N / 2); i++)
                {
                    double r = g.Sample();
                    // Amplitude falls as (i+1.5)^(-beta/3). With beta 3, bin 1 gets 0.4 and bin 8
                    // about 0.105, before the Gaussian factor.
                    double A = Math.Pow(i + 1.5, -beta / 3.0) * r;
                    double P = (2.0 * Math.PI) * (1.0 - g_rand.NextDouble());
                    Complex C = new Complex(A * Math.Cos(P), A * Math.Sin(P));
                    Xptr[i] = C;
                }
                // Inverse is Complex, so we must have imaginary parts that are zero to
                // get a real time series.
                Xptr[N / 2] = new Complex(Xptr[N / 2].Real, 0);

                //   inverse FFT.
                DFT.IFFT(X, Y, PlannerFlags.Default, Environment.ProcessorCount);

                // Copy the samples out before the using block ends, since the aligned buffers are
                // released there.
                for (int i = 0; i < N; i++)
                {
                    o[i] = Yptr[i];
                }
            }

            // normalise and shift output.
            var mx = o.Max();
            var mn = o.Min();

            // This maps min to 0 and max to 1; with a range of -2 to 2, a sample of 1 becomes
            // 0.75. It rebinds o through ref, so buff receives the new array.
            o = o.Select(x => (x - mn) / (mx - mn)).ToArray();

            return N;
        }

        public Noise()
        {
        }
    }
}
