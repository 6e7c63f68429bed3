using MathNet.Numerics;
using System;
using System.Linq;

namespace Wave
{
    /// <summary>
    /// The program's settings, with their defaults set here (there is no settings file), and the
    /// FFT windows the settings name.
    /// </summary>
    public class WaveSettings
    {
        /// <summary>
        /// When not zero, the overlap factor every window reports, so TestComputeColas can try one
        /// factor at a time.
        /// </summary>
        public static double TEST_COLA = 0;

        /// <summary>
        /// The window names GetFFTWindow, FFTWindowFactor and the COLA methods know.
        /// </summary>
        public static readonly string[] Windows = { "Hann", "Kaiser", "Dirichlet", "Cosine23" };

        public string SpectrogramWindow = "Hann";
        public string SpectrumWindow = "Hann";
        public string LowPassWindow = "Hann";
        public string ResamplingWindow = "Hann";
        public string eqWindow = "Hann";
        public string eqConvolveWindow = "Hann";

        public int SpectrumSize = 65536;
        // Rounded up to a power of two by the filters, which then add one tap for a centre sample.
        public int LowPassSize = 65536;
        // 1 designs the AudioTools filters as FIR, anything else as the IIR-like magnitude.
        public int filterType = 1;

        public bool enableMeasurement = false;

        // Bins where the reference or the comparison spectrum is below this level (dB) are left
        // alone by the EQ match.
        public double EQThreshold = -96;
        // The EQ match leaves the bins below this frequency (Hz) alone.
        public int EQFreqfrom = 20;
        // A DC offset or a gain that differs from 1 by less than this is not applied.
        public double OffsetTolerance = 1e-4;

        public bool WASAPIShared = true;
        // False asks before playing at a rate the device offers instead of the file's.
        public bool autoResampleAudio = false;
        public bool invertLeftChannel = false;

        // The Kaiser window's beta. At 3 pi its side lobes are about 70 dB down.
        const double KaiserBeta = 3 * Math.PI;

        /// <summary>
        /// The coefficients of the named window. periodic leaves off the last point of the
        /// symmetric window one longer (the form for FFT frames that overlap-add); otherwise the
        /// window is symmetric over size points (the form for tapering FIR coefficients).
        /// </summary>
        public double[] GetFFTWindow(int size, string name, bool periodic = false)
        {
            int n = periodic ? size + 1 : size;
            double[] w;

            switch (name)
            {
                case "Hann":
                    w = Window.Hann(n);
                    break;
                case "Kaiser":
                    w = Filter.KaiserWindow(n, KaiserBeta);
                    break;
                case "Dirichlet":
                    w = Window.Dirichlet(n);
                    break;
                case "Cosine23":
                    // Read as the cosine window (sin(pi n / (N - 1))) raised to the power 23.
                    w = Window.Cosine(n).Select(x => Math.Pow(x, 23)).ToArray();
                    break;
                default:
                    throw new ArgumentException($"Unknown FFT window \"{name}\"", nameof(name));
            }

            if (periodic)
                Array.Resize(ref w, size);

            return w;
        }

        /// <summary>
        /// The factor that restores the amplitude the window takes away: size divided by the sum
        /// of the periodic window, 2 for Hann.
        /// </summary>
        public double FFTWindowFactor(string name, int size)
        {
            return size / GetFFTWindow(size, name, true).Sum();
        }

        /// <summary>
        /// The overlap factor of the window: frames stepping by size / COLA overlap-add to a
        /// constant. It is one number per window, so size and the two trailing arguments some
        /// callers pass do not change it. TEST_COLA, when set, is returned instead.
        /// </summary>
        public double FFTWindowCOLA(string name, int size = 0, double limit = 0, int flags = 0)
        {
            if (TEST_COLA != 0)
                return TEST_COLA;

            switch (name)
            {
                case "Hann":
                    return 2;
                case "Kaiser":
                    // Overlap-adds flat to within 4e-4.
                    return 4;
                case "Dirichlet":
                    return 1;
                case "Cosine23":
                    // Overlap-adds flat to within 1e-11.
                    return 16;
                default:
                    throw new ArgumentException($"Unknown FFT window \"{name}\"", nameof(name));
            }
        }

        /// <summary>
        /// The overlap factor of a window used to frame a signal for FFT filtering; the same
        /// number as FFTWindowCOLA.
        /// </summary>
        public double FFTFilterCOLA(string name, int size, double limit = 0, int flags = 0)
        {
            return FFTWindowCOLA(name, size, limit, flags);
        }
    }
}
