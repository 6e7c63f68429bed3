using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using System;
using System.Linq;
using Complex = System.Numerics.Complex;

namespace Wave
{
    /// <summary>
    /// FIR design by frequency sampling and Kaiser windowing, and the Dolph-Chebyshev window.
    /// </summary>
    public static class Filter
    {
        public enum filterType { LOW_PASS, HIGH_PASS, BAND_PASS, NOTCH, BAND_STOP }

        public enum windowType { KAISER }

        // Beyond about 300 dB the stop band is below what doubles resolve, so a smaller ripple
        // asks for nothing more. The callers pass 1e-100, which would be 2000 dB.
        const double MaxAttenuation = 300;

        // The callers ignore taps; a transition band of zero (HPFilter passes one) would make it
        // infinite.
        const int MaxTaps = 1 << 24;

        /// <summary>
        /// Kaiser's formulas: the attenuation A = -20 log10(ripple) gives beta, and with the
        /// transition band and the sample rate (both Hz), the taps (A - 8) / (2.285 dw) + 1.
        /// </summary>
        public static void calculateKaiserParams(double ripple, double transitionBand, double freq, ref int taps, ref double beta)
        {
            double a = Math.Min(-20 * Math.Log10(ripple), MaxAttenuation);
            double dw = 2 * Math.PI * transitionBand / freq;

            if (a > 50)
                beta = 0.1102 * (a - 8.7);
            else if (a > 21)
                beta = 0.5842 * Math.Pow(a - 21, 0.4) + 0.07886 * (a - 21);
            else
                beta = 0;

            double m = Math.Ceiling(Math.Max(a - 8, 0) / (2.285 * dw));
            taps = dw > 0 && m < MaxTaps ? (int)m + 1 : MaxTaps + 1;
        }

        /// <summary>
        /// A linear-phase FIR of size taps, centred on tap (size - 1) / 2, whose frequency
        /// response at bin k of a size-point transform is response[k] for k up to size / 2, and
        /// the mirror of it above. The response already says the filter's type, so filt, fc2 and
        /// tb do not change the result.
        /// </summary>
        public static double[] FirFromWin(double[] response, filterType filt, double fc2, double tb, int size)
        {
            var spectrum = new Complex[size];
            double centre = (size - 1) / 2.0;

            for (int k = 0; k <= size / 2; k++)
            {
                // A delay of centre samples makes the impulse response symmetric about it.
                spectrum[k] = response[k] * Complex.FromPolarCoordinates(1, -2 * Math.PI * k * centre / size);
                if (k > 0)
                    spectrum[size - k] = Complex.Conjugate(spectrum[k]);
            }

            // An even size has a Nyquist bin of its own, which a symmetric filter cannot keep.
            if (size % 2 == 0)
                spectrum[size / 2] = 0;

            Fourier.Inverse(spectrum, FourierOptions.Matlab);

            return spectrum.Select(x => x.Real).ToArray();
        }

        /// <summary>
        /// Multiplies the first size values of data by the window, in place. Only Kaiser (with
        /// beta) is known; alpha does not apply to it. periodic works as in
        /// WaveSettings.GetFFTWindow.
        /// </summary>
        public static void WindowData(double[] data, int size, windowType type, double alpha, double beta, bool periodic)
        {
            double[] w = KaiserWindow(periodic ? size + 1 : size, beta);

            for (int i = 0; i < size; i++)
            {
                data[i] *= w[i];
            }
        }

        /// <summary>
        /// The symmetric Kaiser window, I0(beta sqrt(1 - x^2)) / I0(beta) for x from -1 to 1.
        /// </summary>
        internal static double[] KaiserWindow(int size, double beta)
        {
            var w = new double[size];

            for (int i = 0; i < size; i++)
            {
                double x = size > 1 ? 2.0 * i / (size - 1) - 1 : 0;
                double b = beta * Math.Sqrt(1 - x * x);
                // The scaled Bessel function keeps a large beta from overflowing.
                w[i] = SpecialFunctions.BesselIScaled(0, b) / SpecialFunctions.BesselIScaled(0, beta) * Math.Exp(b - beta);
            }

            return w;
        }

        /// <summary>
        /// The Dolph-Chebyshev window of size points whose side lobes are attenuation dB below
        /// the main lobe, computed directly as the cosine sum of the Chebyshev polynomial samples.
        /// The peak is 1.
        /// </summary>
        public static double[] createChebyshevWindow(int size, double attenuation)
        {
            double x0 = ChebyshevX0(size, attenuation);
            double centre = (size - 1) / 2.0;
            var w = new double[size];

            for (int n = 0; n < size; n++)
            {
                // Bin k and bin size - k add to twice the cosine; an even size's middle bin is
                // zero.
                double sum = Chebyshev(size - 1, x0);
                for (int k = 1; k < (size + 1) / 2; k++)
                {
                    sum += 2 * Chebyshev(size - 1, x0 * Math.Cos(Math.PI * k / size)) * Math.Cos(2 * Math.PI * k * (n - centre) / size);
                }
                w[n] = sum;
            }

            return Normalise(w);
        }

        /// <summary>
        /// The same window as createChebyshevWindow, through an inverse FFT of the Chebyshev
        /// polynomial samples.
        /// </summary>
        public static double[] createChebyshevFFT(int size, double attenuation)
        {
            double x0 = ChebyshevX0(size, attenuation);
            double centre = (size - 1) / 2.0;
            var spectrum = new Complex[size];

            for (int k = 0; k < size; k++)
            {
                spectrum[k] = Chebyshev(size - 1, x0 * Math.Cos(Math.PI * k / size)) * Complex.FromPolarCoordinates(1, -2 * Math.PI * k * centre / size);
            }

            Fourier.Inverse(spectrum, FourierOptions.Matlab);

            return Normalise(spectrum.Select(x => x.Real).ToArray());
        }

        // The point the Chebyshev polynomial of degree size - 1 maps to the main-lobe height
        // 10^(attenuation / 20).
        static double ChebyshevX0(int size, double attenuation)
        {
            return Math.Cosh(Trig.Acosh(Math.Pow(10, Math.Abs(attenuation) / 20)) / (size - 1));
        }

        // The Chebyshev polynomial T_n(x) for any real x.
        static double Chebyshev(int n, double x)
        {
            if (Math.Abs(x) <= 1)
                return Math.Cos(n * Math.Acos(x));

            double t = Math.Cosh(n * Trig.Acosh(Math.Abs(x)));
            return x < 0 && n % 2 == 1 ? -t : t;
        }

        static double[] Normalise(double[] w)
        {
            double max = w.Max();
            return w.Select(x => x / max).ToArray();
        }
    }
}
