/*
 * Builds time-frequency images from sample arrays and fits level and EQ corrections between two
 * signals, using FFTW real-to-complex plans and Math.NET fitting. Spectrogram compares two
 * channels frame by frame as a dB or phase difference; Scaleogram sums Daubechies wavelet details
 * per chunk; Cepstrogram log-transforms each frame's spectrum and inverts it, keeping an average
 * and peak in LastResult between calls. findGain and findNonLinearGain each fit a slope once from
 * spectra and once from raw samples and return one of the two fits, and findGain can first trim
 * disagreeing ends and report how much it cut. findGainDrift fits a windowed RMS ratio against
 * position, ApplyWeightVector filters by overlap-add with per-bin gains, and ApplyFreqCalibration
 * turns dB differences into linear per-bin gains for ConvolveEQ.
 */
using FFTW.NET;
using MathNet.Numerics;
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace Wave
{
    public partial class Analysis
    {
        /// <summary>
        /// Create 2D Spectrogram
        /// </summary>
        /// <param name="steps">Number of Y pixels, and gap between FFTs</param>
        /// <param name="fft_size">Size of FFT. Number of X pixels</param>
        public unsafe double[,] Spectrogram(double[] L1, double[] L2, int pts, int fft_size, int steps, bool bLog = true, bool bPhase = false, double minZ = -200.0, double maxZ = 0.0)
        {
            // Every frame is n samples, and each row holds n/2 bins, so the Nyquist bin of the
            // n/2+1 outputs is dropped.
            int n = StatsHelper.powerof2(fft_size);
            int npts = Math.Min(pts, L1.Length);
            npts = Math.Min(npts, L2.Length);
            var window = settings.GetFFTWindow(n, settings.SpectrogramWindow, true);
            var windowfactor = settings.FFTWindowFactor(settings.SpectrogramWindow, n);
            int j = 0;
            double[,] I = new double[steps, n / 2];
            int mysteps = steps;
            // The hop comes from pts, not npts. For example, pts 48000 and steps 480 give a hop of
            // 100 samples, so frames of n greater than 100 overlap. When pts is less than steps,
            // the hop is 0 and every row uses the frame at 0.
            int gap = pts / mysteps;
            double COLA = settings.FFTWindowCOLA(settings.SpectrogramWindow, 0, 1000000.0, 0);

            // Both plans are created before any input is written, and the loop then fills the same
            // aligned buffers through raw pointers, so each Execute transforms whatever those
            // buffers hold at that moment.
            using (var real1 = new AlignedArray<double>(32, n))
            using (var spectrum1 = new AlignedArray<Complex>(32, n / 2 + 1))
            using (var real2 = new AlignedArray<double>(32, n))
            using (var spectrum2 = new AlignedArray<Complex>(32, n / 2 + 1))
            using (var plan1 = FftwPlanRC.Create(real1, spectrum1, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
            using (var plan2 = FftwPlanRC.Create(real2, spectrum2, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
            {
                double* realptr1 = (double*)real1.Pointer.ToPointer();
                Complex* simd1 = (Complex*)spectrum1.Pointer.ToPointer();
                double* realptr2 = (double*)real2.Pointer.ToPointer();
                Complex* simd2 = (Complex*)spectrum2.Pointer.ToPointer();

                // The loop stops at whichever comes first, the end of the data or the row count.
                // Rows it never reaches keep 0 until the scaling pass.
                for (int i = 0; i < npts && j < mysteps; j++)
                {
                    // Near the end, fewer than n samples remain, so the windowed part is shorter
                    // and the rest of the buffer is zeroed. Otherwise the previous frame's tail
                    // would be transformed again.
                    int howbig = Math.Min(n, npts - i);
                    for (int k = 0; k < howbig; k++)
                    {
                        realptr1[k] = L1[k + i] * window[k];
                    }

                    for (int k = howbig; k < real1.Length; k++)
                    {
                        realptr1[k] = 0;
                    }

                    plan1.Execute();

                    howbig = Math.Min(n, npts - i);
                    for (int k = 0; k < howbig; k++)
                    {
                        realptr2[k] = L2[k + i] * window[k];
                    }

                    for (int k = howbig; k < real1.Length; k++)
                    {
                        realptr2[k] = 0;
                    }

                    plan2.Execute();

                    for (int k = 0; k < n / 2; k++)
                    {
                        // Phase in (−π, π] is divided by 2π, scaled by 180 and offset by 180,
                        // giving (90, 270]. For example, a phase of π/2 becomes 225.
                        if (bPhase)
                            I[j, k] = (simd2[k] - simd1[k]).Phase / Math.PI / 2 * 180 + 180;
                        else
                        {
                            // The division by n cancels in the difference, leaving the dB ratio of
                            // L2 over L1. A magnitude twice as large gives about +6.02. Each cell
                            // is written once per row, so += acts as an assignment on the zeroed
                            // array.
                            I[j, k] += 20.0 * (Math.Log10(simd2[k].Magnitude / n) - Math.Log10(simd1[k].Magnitude / n));
                        }
                    }

                    i += gap;
                }
            }

            for (int k = 0; k <= I.GetUpperBound(0); k++)
                for (int l = 0; l <= I.GetUpperBound(1); l++)
                {
                    // The window factor and COLA correction are applied after the transforms, as
                    // one multiplier for every cell.
                    var scale = windowfactor * COLA;
                    var v = I[k, l] * scale;
                    // The value is mapped linearly from [minZ, maxZ] onto [0, 4096] and floored at
                    // 0, with no upper clamp. With the defaults, −100 becomes 2048, and an
                    // unfilled row's 0 becomes 4096.
                    v = (v - minZ) / (maxZ - minZ);
                    I[k, l] = (Math.Max(0, v * 4096));
                }

            return I;
        }

        /// <summary>
        /// Create a 2D wavelet
        /// </summary>
        /// <param name="steps">Number of Y pixels</param>
        /// <param name="fft_size">Number of X pixels</param>
        /// <returns>A 2d double wavelet</returns>
        private double[,] Scaleogram(double[] L, int pts, int fft_size, int steps, bool bLog)
        {
            // The steps argument is replaced, so the matrix always has 16384 rows, while the chunk
            // count uses its square root, 128.
            steps = 4096 * 4;
            var sqrt = (int)Math.Sqrt(steps);
            // The signal is cut into 128 equal chunks. For example, 12800 samples give chunks of
            // 100, and any remainder shorter than a chunk is skipped by the loop bound.
            var chunk = L.Length / sqrt;
            double[,] matrix = new double[steps, fft_size / 2];

            int i = 0;
            int j = 0;
            while (i <= L.Length - chunk)
            {
                // Each chunk is decomposed with a db4 wavelet over fft_size/2 levels, using
                // symmetric half-point extension at the edges.
                var waveletDecomposition = WaveletStudio.Wavelet.DWT.ExecuteDWT(
                    new WaveletStudio.Signal(L.Skip(i).Take(chunk).ToArray()),
                    WaveletStudio.Wavelet.CommonMotherWavelets.GetWaveletFromName("db4"),
                    fft_size / 2,
                    WaveletStudio.SignalExtension.ExtensionMode.SymmetricHalfPoint,
                    WaveletStudio.Functions.ConvolutionModeEnum.ManagedFFT);

                // All levels add into the same row j, so a row is the sum of the stretched details
                // of every level, not one level per row.
                for (int level = fft_size / 2 - 1; level >= 0; level--)
                {
                    var lev = waveletDecomposition[level];
                    // The stretch is the ratio of the detail length to the chunk length. Stepping
                    // counter by it and rounding picks roughly evenly spaced detail samples, up to
                    // fft_size/2 columns.
                    var stretch = (double)lev.Details.Length / chunk;
                    var counter = 0.0;
                    int k = 0;
                    while (k < lev.Details.Length && k < fft_size / 2)
                    {
                        int m = (int)Math.Round(counter);
                        matrix[j, k] += lev.Details[m];
                        counter += stretch;
                        k++;
                    }
                }

                i += chunk;
                j++;
            }

            for (int i2 = 0; i2 <= matrix.GetUpperBound(0); i2++)
                for (int j2 = 0; j2 <= matrix.GetUpperBound(1); j2++)
                {
                    // Values are mapped by (v/5·3096 + 1000)/4096 and clamped to [0, 1]. So 0
                    // becomes about 0.244, 5 or more becomes 1, and below about −1.615 becomes 0.
                    // Rows never filled end at about 0.244.
                    matrix[i2, j2] = Math.Max(0.0, Math.Min((((matrix[i2, j2] / 5.0) * 3096.0) + 1000.0) / 4096.0, 1));
                }

            return matrix;
        }

        /// <summary>
        /// Create 2D Cepstrogram
        /// </summary>
        /// <param name="fft_size">Size of FFT. Number of X pixels</param>
        public double[,] Cepstrogram(double[] L, int pts, int fft_size, bool bLog = true, bool bPhase = false)
        {
            // The matrix has n rows and n/2 quefrency columns, and the hop is pts/n samples.
            int n = StatsHelper.powerof2(fft_size);
            int npts = Math.Min(pts, L.Length);
            var window = settings.GetFFTWindow(n, settings.SpectrumWindow, true);
            int mysteps = n;
            int gap = pts / n;
            double[,] I = new double[n, n / 2];
            int j = 0;

            double[] real = new double[n];
            Complex[] simdv1 = new Complex[n / 2 + 1];
            Complex[] cep = new Complex[simdv1.Length];

            // The pinned managed arrays are the FFT buffers themselves. Writing into real and cep
            // and reading simdv1 and real are exactly what the plans transform.
            using (var rpin = new FFTW.NET.PinnedArray<double>(real))
            {
                using (var cpin1 = new FFTW.NET.PinnedArray<Complex>(simdv1))
                {
                    using (var cpin2 = new FFTW.NET.PinnedArray<Complex>(cep))
                    {
                        using (var forward = FFTW.NET.FftwPlanRC.Create(rpin, cpin1, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
                        {
                            // The inverse plan reads cep and writes back into real, overwriting
                            // the windowed input, which is rebuilt on the next frame.
                            using (var inverse = FFTW.NET.FftwPlanRC.Create(rpin, cpin2, DftDirection.Backwards, PlannerFlags.Default, Environment.ProcessorCount))
                            {
                                // The row count is limited by both the hop and n. For example,
                                // with pts 8192 and n 1024 the hop is 8, so only 8 rows are
                                // filled.
                                for (int k = 0; (k < npts) && (j < gap) && (j < mysteps); k += gap, j++)
                                {
                                    int howbig = Math.Min(n, npts - k);
                                    for (int q = 0; q < howbig; q++)
                                    {
                                        real[q] = L[q + k] * window[q];
                                    }

                                    // A short last frame has its tail cleared, so stale samples
                                    // from the previous frame are not transformed.
                                    if (howbig < n)
                                        Array.Clear(real, howbig, real.Length - howbig);

                                    forward.Execute();

                                    for (int q = 0; q < n / 2; q++)
                                    {
                                        // The complex log gives ln|X| plus i·arg X for each of the
                                        // first n/2 bins. The last element of cep is never written
                                        // and stays 0.
                                        cep[q] = Complex.Log(simdv1[q]);
                                    }

                                    inverse.Execute();

                                    for (int q = 0; q < real.Length / 2; q++)
                                    {
                                        // FFTW's inverse is unnormalised, so dividing by n
                                        // restores the scale. Only the first half of the
                                        // quefrencies is kept.
                                        I[j, q] = real[q] / n;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            var max = 0.0;
            var av = 0.0;
            // A nonzero average cached from an earlier call takes precedence over this call's
            // data. Otherwise the average is the plain mean of the signed cepstrum values.
            if (LastResult.cepstrogram_av != 0)
            {
                av = LastResult.cepstrogram_av;
            }
            else
            {
                foreach (var v in I)
                    av += v;

                av /= I.Length;
            }

            // Cells become absolute values while the peak magnitude is tracked.
            for (int k = 0; k <= I.GetUpperBound(0); k++)
                for (int l = 0; l <= I.GetUpperBound(1); l++)
                {
                    var v = I[k, l];

                    I[k, l] = Math.Abs(v);

                    if (Math.Abs(I[k, l]) > max) max = Math.Abs(I[k, l]);
                }


            // A cached nonzero peak likewise replaces the one just measured.
            if (LastResult.cepstrogram_mxv != 0)
            {
                max = LastResult.cepstrogram_mxv;
            }
            av = Math.Abs(av);
            // Each magnitude is multiplied by 4096 and capped at 256, so anything of 1/16 or more
            // saturates. For example, 0.01 becomes 40.96.
            for (int k = 0; k <= I.GetUpperBound(0); k++)
                for (int l = 0; l <= I.GetUpperBound(1); l++)
                {
                    I[k, l] = (Math.Min((I[k, l] * 4096), 256.0));
                }

            // The average and peak are stored in LastResult, so a later call reuses them rather
            // than measuring its own.
            LastResult.cepstrogram_av = av;
            LastResult.cepstrogram_mxv = max;

            return I;
        }



        /// <summary>
        /// Find the linear gain to apply to L, in order to make it most similar to L1
        /// </summary>
        /// <returns>Coefficients of linear fit - [0]=intercept, [1]=slope</returns>
        public double[] findGain(ref double[] L, ref double[] L1, ref double[] R, ref double[] R1,
             int mxi, int pos, int incr, int data_length, int freq, out double dcOffset, bool includeDC, ref int trimStart, ref int trimEnd, bool bTrim = true)
        {
            // Both trim outputs read 0 unless the trimming pass below sets them.
            trimStart = trimEnd = 0;

            int size = Math.Min(L.Length, L1.Length);

            CheckAbort();

            // Both spectra use a 65536-point FFT over the common length, so X and Y line up bin
            // for bin.
            var X = Spectrum(L, size, 65536, false, false, false, 0, false, null);

            CheckAbort();

            var Y = Spectrum(L1, size, 65536, false, false, false, 0, false, null);

            var weights = new double[X.Length];

            // Without measurement mode, only bins where the two spectra differ by less than three
            // times the smaller standard deviation are fitted.
            if (!settings.enableMeasurement)
            {
                var std1 = Y.StandardDeviation();
                var std2 = X.StandardDeviation();
                std1 = Math.Min(std1, std2);
                for (int i = 0; i < X.Length; i++)
                {
                    weights[i] = Math.Abs(Y[i] - X[i]) < std1 * 3 ? 1 : 0;
                }
            }
            else
            {
                // In measurement mode, only bins where both spectra reach the lower of the two
                // 99th percentiles, the strongest one percent or so, get weight 1.
                var max1 = Y.Quantile(0.99);
                var max2 = X.Quantile(0.99);
                max1 = Math.Min(max1, max2);
                for (int i = 0; i < X.Length; i++)
                {
                    weights[i] = Y[i] >= max1 && X[i] >= max1 ? 1 : 0;
                }
            }

            double[] p = new double[2];
            dcOffset = 0;

            try
            {
                // Without DC, a one-feature weighted regression through the origin gives just a
                // slope. With DC, a weighted first-order polynomial gives [intercept, slope].
                if (!includeDC)
                {
                    var features = X.Select(k => new double[] { k }).ToArray();
                    var values = Y;

                    var coeffs1 = MathNet.Numerics.LinearRegression.WeightedRegression.Weighted(features, values, weights);
                    p[0] = 0;
                    p[1] = coeffs1[0];
                }
                else
                {
                    p = MathNet.Numerics.Fit.PolynomialWeighted(X, Y, weights, 1);
                }
            }
            catch
            {
                // Any fit failure, such as every weight being 0, yields unity gain with no offset.
                return new double[] { 0, 1, 0 };
            }

            CheckAbort();

            dcOffset = 0;
            var gain = p[1];

            int left = 0;
            int left_index, right_index;
            left_index = 0;
            right_index = size;

            if (bTrim)
            {
                // The start of the signal is checked over its first quarter. A sample agrees when
                // the gain-scaled |L1| and |L| differ by under 40% of the larger one. Agreeing
                // samples raise a counter and disagreeing ones lower it, never below 0.
                for (int i = 0; i < size / 4; i++)
                {
                    var br = Math.Abs(L1[i]) * gain;
                    var bm = Math.Abs(L[i]);

                    // The two values are swapped so br is the larger, which keeps the relative
                    // difference within [0, 1].
                    if (bm > br)
                    {
                        var temp = br;
                        br = bm;
                        bm = temp;
                    }
                    // Pairs where both values are 0 neither raise nor lower the counter.
                    if (br == 0)
                        continue;

                    if ((Math.Abs(br - bm) / br) < 0.4)
                        left++;
                    else if (left > 0)
                        left--;
                    // Once the net agreement passes freq samples, the start is moved back by the
                    // counter. For example, with freq 48 and agreement from sample 0, the counter
                    // reaches 49 at i=48, giving left_index max(0, −1) = 0.
                    if (left > freq)
                    {
                        left_index = Math.Max(0, i - left);
                        break;
                    }
                }

                // The end is scanned backwards over the last quarter with the same rule and a
                // fresh counter.
                left = 0;
                for (int i = size - 1; i > size - (size / 4); i--)
                {
                    var br = Math.Abs(L1[i]) * gain;
                    var bm = Math.Abs(L[i]);

                    if (bm > br)
                    {
                        var temp = br;
                        br = bm;
                        bm = temp;
                    }
                    if (br == 0)
                        continue;

                    if ((Math.Abs(br - bm) / br) < 0.4)
                        left++;
                    else if (left > 0)
                        left--;
                    if (left > freq)
                    {
                        right_index = Math.Min(size, i + left);
                        break;
                    }
                }

                // A trim longer than 5·freq samples at either end is cancelled, so only short
                // disagreeing edges are removed.
                if (left_index > 5 * freq)
                    left_index = 0;

                if (L1.Length - right_index > 5 * freq)
                    right_index = L1.Length;

                // trimEnd is measured from L1's full length, and the log reports both trims
                // divided by freq, as milliseconds.
                trimStart = left_index;
                trimEnd = L1.Length - right_index;

                log.Info($"findGain removing {(double)left_index / freq}ms from the front, and {(double)(L1.Length - right_index) / freq}ms from the end as being too different");

                // All present channels are cut to the same [left_index, right_index) range, so
                // they stay aligned. The ref parameters hand the shortened arrays back to the
                // caller.
                L = L.Skip(left_index).Take(right_index - left_index).ToArray();
                L1 = L1.Skip(left_index).Take(right_index - left_index).ToArray();

                if (R != null)
                    R = R.Skip(left_index).Take(right_index - left_index).ToArray();

                if (R1 != null)
                    R1 = R1.Skip(left_index).Take(right_index - left_index).ToArray();

            }

            int n = Math.Min(L.Length, L1.Length);

            var pl = new double[3];
            pl[0] = p[0];
            pl[1] = p[1];

            double[] pr = new double[3];
            double[] coeffs = null;

            // The time-domain fit works on the trimmed samples. With DC it is an unweighted
            // least-squares line solved by QR.
            if (includeDC)
            {
                weights = L.Take(n).Zip(L1, (x, y) => (x - y) == 0 ? 1 : (1 / Math.Abs(x - y))).ToArray();

                var padc = MathNet.Numerics.Fit.Polynomial(L.Take(n).ToArray(), L1.Take(n).ToArray(), 1, MathNet.Numerics.LinearRegression.DirectRegressionMethod.QR);
                pr[0] = padc[0];
                pr[1] = padc[1];
                pr[2] = 0;
            }
            else
            {
                // Without DC, all weights are 1, so this is the plain least-squares slope through
                // the origin, Σxy/Σx².
                var features = L.Take(n).Select(k => new double[] { k }).ToArray();
                var values = L1.Take(n).ToArray();

                weights = L.Take(n).Zip(L1, (x, y) => 1.0).ToArray();

                coeffs = MathNet.Numerics.LinearRegression.WeightedRegression.Weighted(features, values, weights);

                pr[0] = 0;
                pr[1] = coeffs[0];
                pr[2] = 0;
            }

            // The spectral fit (pl) and the sample fit (pr) are compared by slope, and the larger
            // slope wins. Either way the third entry is 0.
            if (pl[1] > pr[1])
                return pl;
            else
                return pr;
        }

        /// <summary>
        /// Find the linear gain to apply to L, in order to make it most similar to L1
        /// </summary>
        /// <returns>Coefficients of linear fit - [0]=intercept, [1]=slope</returns>
        public double[] findNonLinearGain(ref double[] L, ref double[] L1,
             int mxi, int pos, int incr, int data_length, int freq, out double dcOffset, bool includeDC)
        {
            int size = Math.Min(L.Length, L1.Length);

            CheckAbort();

            var X = Spectrum(L, size, 65536, false, false, false, 0, false, null);

            CheckAbort();

            var Y = Spectrum(L1, size, 65536, false, false, false, 0, false, null);

            var weights = new double[X.Length];
            // Weights are inversely proportional to each bin's difference. Equal bins get 1, and a
            // difference of 4 gets 0.25. Both spectra are then divided by 65536.
            for (int i = 0; i < X.Length; i++)
            {
                weights[i] = Y[i] - X[i] == 0 ? 1 : (1 / Math.Abs(Y[i] - X[i]));
                Y[i] = Y[i] / 65536;
                X[i] = X[i] / 65536;
            }

            double[] p = new double[2];
            dcOffset = 0;

            try
            {
                var pb = MathNet.Numerics.Fit.PolynomialWeighted(X, Y, weights, 1);
                p = pb;

                // Without DC, the polynomial result is replaced by a slope through the origin
                // using the same weights.
                if (!includeDC)
                {
                    var features = X.Select(k => new double[] { k }).ToArray();
                    var values = Y;

                    var coeffs1 = MathNet.Numerics.LinearRegression.WeightedRegression.Weighted(features, values, weights);
                    p[0] = 0;
                    p[1] = coeffs1[0];
                }
            }
            catch
            {
                // If the fit fails, this returns unity gain with no offset, as findGain does.
                return new double[] { 0, 1, 0 };
            }

            CheckAbort();

            dcOffset = 0;

            int n = Math.Min(L.Length, L1.Length);
            double[] pl;
            double[] coeffs = null;

            // pln keeps the spectral fit, so it can be returned if the sample fit is rejected.
            var pln = new double[3];
            pln[0] = p[0];
            pln[1] = p[1];

            pl = new double[3];

            // The sample fit uses the same inverse-difference weighting on raw samples, with or
            // without an intercept.
            if (includeDC)
            {
                weights = L.Take(n).Zip(L1, (x, y) => (x - y) == 0 ? 1 : (1 / Math.Abs(x - y))).ToArray();

                var padc2 = MathNet.Numerics.Fit.PolynomialWeighted(L.Take(n).ToArray(), L1.Take(n).ToArray(), weights, 1);

                pl[0] = padc2[0];
                pl[1] = padc2[1];
                pl[2] = 0;
            }
            else
            {
                var features = L.Take(n).Select(k => new double[] { k }).ToArray();
                var values = L1.Take(n).ToArray();

                weights = L.Take(n).Zip(L1, (x, y) => (x - y) == 0 ? 1 : (1 / Math.Abs(x - y))).ToArray();


                coeffs = MathNet.Numerics.LinearRegression.WeightedRegression.Weighted(features, values, weights);

                pl[0] = 0;
                pl[1] = coeffs[0];
                pl[2] = 0;
            }

            // The sample fit is rejected if its slope is negative or differs from the spectral
            // slope by over 50% of itself. For example, 1.0 against 1.6 selects the spectral fit.
            // A sample slope of 0 gives an infinite ratio unless both slopes are 0.
            if (Math.Abs(pl[1] - p[1]) / Math.Abs(pl[1]) > 0.5 || pl[1] < 0)
                return pln;
            else
                return pl;
        }

        public double[] findGainDrift(ref double[] L, ref double[] L1, int freq, int order, int steps)
        {
            int size = Math.Min(L.Length, L1.Length);
            var len = size;
            // The length is split into steps segments of len/steps samples, each measured around
            // its centre.
            var step = len / steps;

            List<Tuple<double, double>> t = new List<Tuple<double, double>>();

            for (int i = step / 2; i < len; i += step)
            {

                // The window is open at both ends, so a step of 100 centred at 50 covers indices 1
                // to 99. Each Where scans the whole array, so the cost grows with steps times
                // length.
                var a = L.Where((x, p) => p > i - step / 2 && p < i + step / 2).RootMeanSquare();
                var b = L1.Where((x, p) => p > i - step / 2 && p < i + step / 2).RootMeanSquare();

                // Each point pairs a centre position with the ratio of L's RMS to L1's RMS there.
                t.Add(new Tuple<double, double>(i, Math.Abs(a / b)));
            }

            // The RMS ratio is fitted against sample position with a polynomial of the given
            // order, and the coefficients come back lowest order first.
            return Fit.Polynomial(t.Select(x => x.Item1).ToArray(), t.Select(x => x.Item2).ToArray(), order, MathNet.Numerics.LinearRegression.DirectRegressionMethod.QR);
        }

        public unsafe void ApplyWeightVector(ref double[] L, double[] coeff, int freq, int size)
        {
            var n = StatsHelper.powerof2(size);
            int d = n / 2;
            // The output has n spare samples, so the last frame's full n-sample write stays in
            // bounds. The result is cut back to L.Length at the end.
            double[] LL = new double[L.Length + n];

            // With a Hann window at a hop of n/2, the overlapped windows sum to roughly a
            // constant, so the reconstruction keeps the original level.
            var window = MathNet.Numerics.Window.Hann(n);

            using (var input = new AlignedArray<double>(32, n))
            using (var output = new AlignedArray<Complex>(32, n / 2 + 1))
            using (var forward = FftwPlanRC.Create(input, output, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
            using (var inverse = FftwPlanRC.Create(input, output, DftDirection.Backwards, PlannerFlags.Default, Environment.ProcessorCount))
            {
                double* realm = (double*)input.Pointer.ToPointer();
                Complex* simd = (Complex*)output.Pointer.ToPointer();

                // Frames start every n/2 samples. For example, with n 1024 they start at 0, 512,
                // 1024, and so on.
                for (int i = 0; i < L.Length; i += d)
                {
                    int howbig = Math.Min(L.Length - i, n);
                    for (int j = 0; j < howbig; j++)
                    {
                        realm[j] = L[j + i] * window[j];
                    }

                    for (int j = howbig; j < input.Length; j++)
                    {
                        realm[j] = 0;
                    }

                    forward.Execute();

                    // Every one of the n/2+1 bins is scaled by a real factor, so coeff must have
                    // at least that many entries. Phase is unchanged.
                    for (int q = 0; q < output.Length; q++)
                    {
                        simd[q] = simd[q] * coeff[q];
                    }

                    // The inverse writes back into input, replacing the windowed frame. FFTW
                    // leaves it scaled by n.
                    inverse.Execute();

                    // Dividing by n undoes FFTW's scaling, and each frame is overlap-added into LL
                    // at its offset.
                    for (int j = 0; j < n; j++)
                    {
                        LL[j + i] += realm[j] / n;
                    }
                }
            }

            Array.Resize(ref LL, L.Length);

            L = LL;
        }

        public void ApplyFreqCalibration(ref double[] LL, ref double[] L1, ref double[] RR, ref double[] R1, int freq, double[] coeff, int size, int cutoff, bool bPhase = false)
        {
            // The FFT size is halved until LL holds at least four frames. For example, 100000
            // samples starting from 65536 give 16384.
            int fft_size = StatsHelper.powerof2(size);
            while (LL.Length / fft_size < 4)
                fft_size /= 2;
            int org_fft_size = fft_size;

            int d = fft_size / 2;

            // generate coefficients if not provided
            if (coeff == null)
            {
                double[] sp1 = null, sp2 = null;
                // Lambdas cannot capture ref parameters, so the arrays are copied to locals before
                // the two spectra run in parallel.
                var par1 = LL;
                var par2 = L1;
                Parallel.Invoke(() =>
                {
                    sp1 = Spectrum(par1, par1.Length, fft_size, true, false, false, 0, false, settings.eqWindow);
                }, () =>
                {
                    sp2 = Spectrum(par2, par2.Length, fft_size, true, false, false, 1, false, settings.eqWindow);
                });

                // The coefficients are the dB difference of LL's spectrum over L1's, per bin.
                coeff = sp1.Zip(sp2, (x, y) => x - y).ToArray();
            }

            var threshold = settings.EQThreshold;

            // The output buffer has two FFT lengths of margin beyond L1, and ConvolveEQ receives
            // it for both channels.
            double[] L = new double[L1.Length + fft_size * 2];

            // A cutoff in the units of freq maps to bin cutoff·fft_size/freq. For example, 10000
            // with fft_size 16384 and freq 48000 gives bin 3413. A cutoff of 0 gives fft_size.
            int start = cutoff == 0 ? fft_size : (int)((double)cutoff * fft_size / freq);

            var fromBin = (int)((double)settings.EQFreqfrom * fft_size / freq);
            // LL's own spectrum supplies the level checked against the threshold for every bin.
            double[] sp = Spectrum(LL, LL.Length, fft_size, true, false, false, 0, false, settings.eqWindow);

            double[] wd = new double[coeff.Length];
            for (int j = 0; j < wd.Length; j++)
            {
                // Bins where either spectrum is below the threshold level (sp[j] - coeff[j] is
                // L1's when the coefficients are made here), or below the EQ start frequency, are
                // left at unity. Other bins use the dB correction converted to linear gain, where
                // +6 dB becomes about 2.0.
                if ((sp[j] < threshold || sp[j] - coeff[j] < threshold || j < fromBin))
                    wd[j] = 1;
                else
                    wd[j] = Math.Pow(10, coeff[j] / 20.0);
            }

            // The half-Hann taper covers bins from start up to the end of the table, and is null
            // when start is at or past that end.
            var wind = wd.Length - start > 0 ? MathNet.Numerics.Window.Hann((wd.Length - start) * 2) : null;

            string eqConvolveWindow = settings.eqConvolveWindow;

            var win2 = settings.GetFFTWindow(fft_size, eqConvolveWindow, true);
            var COLA = settings.FFTFilterCOLA(eqConvolveWindow, fft_size, 1000000.0, 0);

            var scale = settings.FFTWindowFactor(eqConvolveWindow, fft_size);
            // The hop is the FFT size divided by the filter's COLA value, so a COLA of 2 gives a
            // hop of fft_size/2, replacing the earlier value of d.
            d = (int)(fft_size / COLA);

            // L1 is convolved first, then R1 when present, each with the same gain table, windows,
            // hop and output buffer. LL and RR only serve as the measured source here.
            ConvolveEQ(L1, fft_size, org_fft_size, d, L, start, wd, wind, win2, COLA, scale);

            if (R1 != null)
                ConvolveEQ(R1, fft_size, org_fft_size, d, L, start, wd, wind, win2, COLA, scale);
        }
    }
}
