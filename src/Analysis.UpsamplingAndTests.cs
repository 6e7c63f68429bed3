/*
 * Resamples waveforms and runs a set of test and calibration routines over the resampling, delay,
 * filter and overlap-add code. Upsampling cuts the input into windowed overlapping frames and
 * takes each one's real FFT. It copies the lower bins into a larger zeroed spectrum,
 * inverse-transforms that at the output size and overlap-adds the frames. Resample chooses
 * upsampling or downsampling and can add TPDF dither afterwards. The test routines build or copy
 * signals, shift, filter or resample them, then measure them with findOffset, ComputeDrift or RMS
 * differences. Window choice, COLA factor and window gain come from the shared settings object;
 * COLA calibration also writes the static WaveSettings.TEST_COLA.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Solvers;
using MathNet.Numerics.Statistics;
using NLog;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using static Wave.StatsHelper;

namespace Wave {
    public partial class Analysis {
        #region ResamplingForPrecision
        /// <summary>
        /// Upsamples L1 in place from freqFrom to freqTo by spectral zero-padding with weighted
        /// overlap-add; freqTo should be above freqFrom, as Resample ensures. Input and output
        /// frame sizes keep the exact reduced rate ratio, so each input frame maps to a whole
        /// number of output samples. L1 is replaced with an array of floor(L1.Length * freqTo /
        /// freqFrom) samples.
        /// </summary>
        public void UpSampleFFT(ref double[] L1, int freqFrom, int freqTo) {
            log.Debug($"UpSampleFFT freqFrom={freqFrom}, freqTo={freqTo}");
            // The GCD reduces the rate pair to its smallest integer ratio, e.g. 44100 and 48000
            // share 300, giving 147 and 160.
            long gcf = Euclid.GreatestCommonDivisor(freqFrom, freqTo);
            int fftSizeMinimal = 65536;
            // The hop factor only adds spare room to the destination buffer.
            int fftSizeHopFactor = 4;
            // The COLA factor sets how many frames overlap: the input hop is input_fft_size /
            // cola.
            double cola = settings.FFTFilterCOLA(settings.ResamplingWindow, fftSizeMinimal, 1000000);
            int input_fft_size = (int)(freqFrom * (long)cola / gcf);
            int output_fft_size = (int)(freqTo * (long)cola / gcf);

            int inputFFTSize = freqFrom / (int)gcf;
            int outputFFTSize = freqTo / (int)gcf;

            // Doubling both sizes together keeps their ratio exact while reaching at least 65536
            // input points. For 44100 to 48000, 147 and 160 double nine times to 75264 and 81920.
            while (inputFFTSize < fftSizeMinimal) {
                inputFFTSize *= 2;
                outputFFTSize *= 2;
            }

            input_fft_size = inputFFTSize;
            output_fft_size = outputFFTSize;

            // The extra output_fft_size * 4 samples hold the leading frame and the frames that run
            // past the end of the signal.
            double[] dest = new double[(int)Math.Ceiling((double)L1.Length * freqTo / freqFrom) + output_fft_size * fftSizeHopFactor];
            double[] window1 = settings.GetFFTWindow(input_fft_size, settings.ResamplingWindow, true);

            // Input hop in samples; the output hop is the same fraction of output_fft_size,
            // computed at each frame below.
            int overlap = (int)(input_fft_size / cola);
            double winFactor = settings.FFTWindowFactor(settings.ResamplingWindow, input_fft_size);

            // Output length is truncated, e.g. 1000 samples at 44100 to 48000 gives 1088 (1088.43
            // truncated).
            int len = (int)((double)L1.Length * freqTo / freqFrom);
            // F1 is zero, so the for-loop header never advances offset; the hop is added at the
            // end of the body instead.
            int F1 = 0;
            int F2 = input_fft_size;
            // The first frame starts one input frame before the signal, so its output lands one
            // output frame early; F3 skips that lead-in when the result is read back.
            int F3 = output_fft_size;
            int F2_FFT_OFFSET = 0;

            // input0 feeds the forward real-to-complex plan into output0, and the backward plan
            // turns output2 back into real samples in input2. Planning with Measure happens once
            // here, before any data is written, and both plans are reused for every frame.
            using (var input0 = new FFTW.NET.AlignedArray<double>(32, input_fft_size))
            using (var output0 = new FFTW.NET.AlignedArray<Complex>(32, input_fft_size / 2 + 1))
            using (var output2 = new FFTW.NET.AlignedArray<Complex>(32, output_fft_size / 2 + 1))
            using (var input2 = new FFTW.NET.AlignedArray<double>(32, output_fft_size))
            using (var planForward = FFTW.NET.FftwPlanRC.Create(input0, output0, FFTW.NET.DftDirection.Forwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            using (var planBackward = FFTW.NET.FftwPlanRC.Create(input2, output2, FFTW.NET.DftDirection.Backwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount)) {
                unsafe {
                    double* forward0, forward2;
                    Complex* _forward0, _forward2;
                    forward0 = (double*)input0.Pointer;
                    _forward0 = (Complex*)output0.Pointer;
                    forward2 = (double*)input2.Pointer;
                    _forward2 = (Complex*)output2.Pointer;
                    int forwardMods = 1;
                    // The loop starts at -F2 so the opening samples get full overlap from earlier,
                    // all-zero frames, and it stops once a frame would start past the end of L1.
                    for (int offset = -F2; offset < L1.Length; offset += F1) {
                        CheckAbort();
                        // Both buffers are cleared each frame: the output spectrum bins above the
                        // copied range must stay zero, and the input tail must be zero when the
                        // last frame is shorter than the FFT.
                        for (int i = 0; i < output2.Length; i++) _forward2[i] = 0.0;
                        for (int i = 0; i < input0.Length; i++) forward0[i] = 0.0;

                        // For a negative offset this is always the full frame size; near the end
                        // it shrinks to the samples that remain.
                        int frameSize = Math.Min(input_fft_size, L1.Length - offset);
                        if (offset < 0) {
                            int j = 0;
                            // Positions before the start of the signal are written as zero, so
                            // leading frames are partly or fully silent.
                            for (int i = offset; j < frameSize; j++) {
                                if (i < 0) forward0[j] = 0.0;
                                else forward0[j] = L1[i] * window1[j];
                                i++;
                            }

                        } else {
                            for (int i = 0; i < frameSize; i++) forward0[i] = L1[offset + i] * window1[i];
                        }

                        planForward.Execute();
                        // Only the lower input bins are copied into the larger output spectrum.
                        // The bins that are dropped scale with 800 * input_fft_size / freqFrom,
                        // which removes content near the old band edge before the inverse
                        // transform.
                        Buffer.MemoryCopy(_forward0, _forward2, output2.Length * sizeof(Complex), (output0.Length - (800 * input_fft_size / freqFrom)) * sizeof(Complex));

                        // The unnormalised inverse transform multiplies by the frame length. The
                        // final scale divides by input_fft_size and cola, and multiplies by the
                        // window factor.
                        planBackward.Execute();
                        // Each inverse frame is added into dest at its output position, building
                        // the overlap-add sum.
                        for (int j = 0; j < input2.Length; j++) dest[F2_FFT_OFFSET + j] += forward2[j];


                        // The output position is worked out from the frame count rather than added
                        // up hop by hop. This stops rounding from piling up when output_fft_size
                        // / cola is not a whole number.
                        F2_FFT_OFFSET = (int)(output_fft_size * (double)forwardMods / cola);

                        offset += overlap;
                        forwardMods++;
                    }
                }
            }

            // L1 is resized before it is overwritten, so L1.Length below is the output length len.
            Array.Resize(ref L1, len);

            // Reading from index F3 drops the lead-in from the first frame. The divide by cola
            // undoes the overlap gain and the divide by input_fft_size undoes the unnormalised FFT
            // pair.
            for (int i = 0; i < L1.Length; i++) {
                L1[i] = dest[i + F3] * winFactor / cola / input_fft_size;
            }

        }
        /// <summary>
        /// Upsamples when freqTo is higher and otherwise calls ResampleDown, including when the
        /// rates are equal. A non-zero bits then adds TPDF dither at a depth chosen by
        /// GetDitherBits.
        /// </summary>
        public void Resample(ref double[] L1, int freqFrom, int freqTo, int bits) {
            log.Debug($"Resample freqFrom={freqFrom}, freqTo={freqTo}");
            if (freqFrom < freqTo)
                UpSampleFFT(ref L1, freqFrom, freqTo);
            else
                ResampleDown(ref L1, freqFrom, freqTo);

            // bits == 0 leaves the resampled waveform undithered.
            if (bits != 0) {
                int ditherBits = GetDitherBits(bits);
                log.Debug($"Dithering resampled waveform to {ditherBits} bits");
                AudioTools.AddTDPFDither(ref L1, ditherBits);
            }
        }
        /// <summary>
        /// Maps a requested bit depth to the depth passed to the ditherer: 32 gives 27, 64 gives
        /// 61, and any other value, such as 16 or 24, passes through unchanged.
        /// </summary>
        int GetDitherBits(int bits) {
            switch (bits) {
                case 32:
                    return 27;
                case 64:
                    return 61;
                default:
                    return bits;
            }
        }
        #endregion
        #region Resampling

        // fractional offset from the spline
        public void VariableResample(ref double[] L, IInterpolation spline, int freq, int size) {
            // For each output index, the spline value is subtracted to get a fractional source
            // position, and L is sampled there by linear interpolation. Positions with integer
            // part 0 or L.Length - 1 copy that sample. Positions past the end, or with a truncated
            // integer part below 0, leave 0. L is replaced by a new array of the same length.
            double[] ret = new double[L.Length];
            int idx1 = 0;
            double offset = 0;
            for (int realIdx = 0; realIdx < L.Length && idx1 < L.Length; realIdx++) {
                // (int) truncates toward zero, so a position of -0.5 gives l = 0 and copies L[0].
                offset = realIdx - spline.Interpolate(realIdx);
                int l = (int)offset;

                // Linear interpolation, e.g. position 10.25 gives 0.75 * L[10] + 0.25 * L[11].
                if (l >= 1 && l < ret.Length - 1)
                    ret[realIdx] = (L[l + 1] * (offset - l)) + (L[l] * (1 - (offset - l)));
                else if (l >= 0 && l < ret.Length)
                    ret[realIdx] = L[l];
            }
            L = ret;
        }
        /// <summary>
        /// Same interpolation as the spline overload, but the source position grows at a constant
        /// rate (1 - incr) per output sample, giving a linear time stretch.
        /// </summary>
        public void VariableResample(ref double[] L, double incr, int freq, int size) {
            double[] ret = new double[L.Length];
            int idx1 = 0;
            double offset = 0;
            for (int realIdx = 0; realIdx < L.Length && idx1 < L.Length; realIdx++) {
                // E.g. incr = 0.001 maps output index 1000 to source position 999.0, so L[999] is
                // taken exactly.
                offset = realIdx * (1 - incr);
                int l = (int)offset;
                if (l >= 1 && l < ret.Length - 1)
                    ret[realIdx] = (L[l + 1] * (offset - l)) + (L[l] * (1 - (offset - l)));
                else if (l >= 0 && l < ret.Length)
                    ret[realIdx] = L[l];
            }
            L = ret;

        }

        #endregion

        #region Tests
        /// <summary>
        /// Copies Size samples starting at the middle index into R and applies a fixed fractional
        /// delay. The offset runs from -0.9 in steps of 0.1 while below 1, and findOffset is run
        /// against L at each step. L must hold at least mid + Size samples or Array.Copy throws;
        /// the results are not returned and the method returns true.
        /// </summary>
        internal bool Test_FractionalOffset(double[] L, int freq) {
            int pow2 = powerof2(500000);
            int size = 1;
            int Size = pow2 * size;
            double[] R = new double[Size];
            int mid = Size / 2;
            for (double offset = -0.9; offset < 1; offset += 0.1) {
                Array.Copy(L, mid, R, 0, Size);
                FixedDelay(R, offset, freq);
                findOffset(L, R, mid, 0, Size, Size, freq, 0);
            }
            return true;
        }
        /// <summary>
        /// Places L in a zero-padded reference and, for shifts stepping by pow2 / 16, in a shifted
        /// copy, then cross-correlates windows of pow2 * 4 samples from each. The copies start at
        /// index pow2 * 2, so L.Length must be at least pow2 * 4 for ConstrainedCopy to stay in
        /// range.
        /// </summary>
        internal bool Test_XCorrelate(double[] L, int freq) {
            int pow2 = powerof2(500000);
            int Size = L.Length;
            double[] orig = new double[Size + pow2 * 2];
            double[] mod = new double[Size + pow2 * 2];
            Array.Copy(L, 0, orig, pow2, L.Length);
            for (int offset = -pow2 + 1; offset < pow2; offset += pow2 / 16) {
                Array.Clear(mod, 0, mod.Length);
                Array.Copy(L, 0, mod, offset + pow2, Size);
                double[] a = new double[pow2 * 4];
                double[] b = new double[pow2 * 4];
                int min = 0;

                PadArrays(ref a, ref b, ref min);
                Array.ConstrainedCopy(orig, pow2 * 2, a, 0, pow2 * 4);
                Array.ConstrainedCopy(mod, pow2 * 2, b, 0, pow2 * 4);
                CrossCorrelate(a, b, pow2, 0, freq, true);

            }

            return true;
        }
        /// <summary>
        /// Builds a Chebyshev window and its FFT-form counterpart for each attenuation in att and
        /// each size from min_size doubling up to mx_size inclusive. L and L1 end up holding the
        /// last pair built. min_size must be positive, since doubling zero never reaches mx_size.
        /// </summary>
        internal bool CreateChebyshevFiles(string path, double[] att, int min_size, int mx_size, ref double[] L, ref double[] L1) {
            foreach (double c in att) {
                for (int i = min_size; i <= mx_size; i *= 2) {
                    double p = Math.Log(i) / Math.Log(2);
                    // E.g. attenuation 120 with size 65536 gives the name C120-16.d, the second
                    // field being log2 of the size.
                    string filename = Path.Combine(path, string.Format("C{0:0}-{1:0}.d", c, p));
                    double[] window = Filter.createChebyshevWindow(i, c);
                    double[] window1;
                    window1 = Filter.createChebyshevFFT(i, c);
                    L = window;
                    L1 = window1;
                }
            }
            return true;
        }


        /// <summary>
        /// For drift values 0 to 1e-5 in steps of 1e-6, resamples a fresh copy of L by that amount,
        /// then measures the offset and drift against the original.
        /// </summary>
        internal bool Test_Drift(double[] L, int freq) {
            int pow2 = powerof2(500000);
            int Size = L.Length;
            double[] R = new double[Size];
            int mid = 0;
            for (double offset = 0; offset < 1e-5; offset += 1e-6) {
                Array.Copy(L, mid, R, 0, Size);
                Resample(ref R, freq, Size, offset);
                findOffset(L, R, mid, 0, pow2, pow2, freq, 0);

                ComputeDrift(L, R, freq, Size, out _, out _, out _);

            }
            return true;
        }
        /// <summary>
        /// Sweeps each window name, FFT size (16384 doubling to 1048576) and COLA factor from 2.5
        /// down to 1.05 in 0.05 steps. For each combination it sets the static test COLA and takes
        /// the median of the spectrum; the smallest median per size is tracked but not reported.
        /// </summary>
        public void TestComputeColas0(double[] L, int freq) {
            foreach (string windowName in windows) {

                double baseCola = 2.5;
                for (int size = 16384; size < 2000000; size <<= 1) {
                    double smallestValue = double.MaxValue;
                    for (double cola = baseCola; cola >= 1.05; cola -= 0.05) {
                        WaveSettings.TEST_COLA = cola;
                        settings.SpectrumWindow = windowName;
                        double m = Statistics.Median(Spectrum(L, L.Length, size, true, false, false, 0, false, null));
                        if (m <= smallestValue) {
                            smallestValue = m;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// For each window and FFT size, runs a plain analysis-resynthesis pass at every whole COLA
        /// factor from 64 down to 2 and keeps the factor with the lowest RMS reconstruction error.
        /// The results are printed as C# dictionary initialisers keyed by log2 of the size.
        /// </summary>
        public void TestComputeColas(double[] L, int freq) {
            foreach (string windowName in windows) {
                double baseCola = 64;
                Console.Out.WriteLine($"[XmlIgnore]\r\npublic Dictionary<int, double> {windowName}_Cola = new Dictionary<int, double>() {{");
                for (int size = 16384; size < 2000000; size <<= 1) {
                    double overallSmallest = double.MaxValue;
                    double overallBestCola = 1;
                    for (double cola = baseCola; cola >= 2; cola -= 1) {
                        WaveSettings.TEST_COLA = cola;
                        settings.SpectrumWindow = windowName;
                        double[] R = ApplyOLAP(L, freq, size, cola);
                        double error = Statistics.RootMeanSquare(L.Zip(R, (a, b) => Math.Abs((a - b))));
                        // Since cola falls on each pass and <= also accepts ties, an equal error
                        // moves the choice to the smaller factor.
                        if (error <= overallSmallest) {
                            overallBestCola = cola;
                            overallSmallest = error;
                        }
                    }
                    // Prints one entry such as {14, 4} for size 16384, with the error as a
                    // trailing comment; the doubled braces in the format string produce literal
                    // braces.
                    Console.Out.WriteLine($"{{{(int)(Math.Log(size) / Math.Log(2))}, {overallBestCola}}},  // rms err={overallSmallest}");
                }
                Console.Out.WriteLine("};\r\n");
            }


        }

        /// <summary>
        /// Runs L through windowed frames, a forward and an inverse real FFT with nothing changed
        /// in between, and overlap-add. The result has the same length as L, so its difference from
        /// L measures how well the window and COLA factor reconstruct the signal.
        /// </summary>
        public double[] ApplyOLAP(double[] L, int freq, int size, double cola) {

            int fft_size = size;
            int step = fft_size;
            int hop = fft_size / 2;
            double spectrumFloor = settings.EQThreshold;
            // The accumulator holds one frame of lead-in before the signal and one frame of
            // spill-over after it.
            double[] acc = new double[L.Length + fft_size * 2];

            double[] forward0 = new double[fft_size];
            Complex[] _forward0 = new Complex[fft_size / 2 + 1];
            double[] dest = new double[L.Length];

            Fourier.FrequencyScale(fft_size, freq);

            double[] window = settings.GetFFTWindow(fft_size, settings.SpectrumWindow, true);

            // The hop set just above is replaced here; frames advance by fft_size / cola,
            // truncated, e.g. 65536 / 4 = 16384.
            hop = (int)(fft_size / cola);

            double winFactor = settings.FFTWindowFactor(settings.SpectrumWindow, fft_size);

            // Both plans work on the same pinned buffers: forward goes from forward0 into
            // _forward0, and backward writes the result back over forward0.
            using (FFTW.NET.PinnedArray<double> ffp = new FFTW.NET.PinnedArray<double>(forward0))
            using (FFTW.NET.PinnedArray<Complex> ffp2 = new FFTW.NET.PinnedArray<Complex>(_forward0))
            using (var planForward = FFTW.NET.FftwPlanRC.Create(ffp, ffp2, FFTW.NET.DftDirection.Forwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            using (var planBackward = FFTW.NET.FftwPlanRC.Create(ffp, ffp2, FFTW.NET.DftDirection.Backwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount)) {

                for (int offset = -fft_size; offset < L.Length; offset += hop) {
                    CheckAbort();
                    // Leading frames always get a full frame here; only the last frames can be
                    // shorter.
                    int currentLen = Math.Min(L.Length - offset, step);
                    if (offset < 0) {
                        int j = 0;
                        for (int i = offset; j < currentLen; j++) {
                            if (i < 0) forward0[j] = 0.0;
                            else forward0[j] = L[i] * window[j];
                            i++;
                        }

                    }
                    else {
                        for (int i = 0; i < currentLen; i++) forward0[i] = L[i + offset] * window[i];
                    }
                    // Zeroes the unused tail of a short final frame so stale samples from the
                    // previous frame do not enter the FFT.
                    Array.Clear(forward0, currentLen, forward0.Length - currentLen);

                    planForward.Execute();

                    planBackward.Execute();

                    // Adding fft_size to the index turns the first frame's offset of -fft_size
                    // into accumulator index 0.
                    for (int k = 0; k < fft_size; k++) acc[k + offset + fft_size] += forward0[k];
                }

            }

            // Skips the lead-in and divides out the overlap gain and the unnormalised FFT pair,
            // the same scaling UpSampleFFT uses.
            for (int i = 0; i < dest.Length; i++)
                dest[i] = acc[i + fft_size] * winFactor / cola / fft_size;


            return dest;

        }

        /// <summary>
        /// Builds a chirp cos(x + 2x^2) over x from 0 to just below 2π in 65536 steps and a copy
        /// offset by +1, then calls Jitter on them. Each result is compared, as 1/dx[i], with the
        /// exact derivative -sin(x + 2x^2)(1 + 4x); indices where dx is zero are left out of the
        /// sum.
        /// </summary>
        internal bool Test_Jitter() {
            double[] L = new double[65536];
            double[] L2 = new double[65536];

            double inc = Math.PI * 2 / L.Length;
            double idx = 0;
            for (int i = 0; i < L.Length; i++) {
                L[i] = Math.Cos(idx + 2 * Math.Cos(3 * idx));
                L[i] = Math.Cos(idx + (2 * idx * idx));
                L2[i] = L[i] + 1;
                idx += inc;
            }
            // dx is indexed for every i below L.Length, so Jitter must return at least that many
            // values.
            var dx = Jitter(ref L, ref L2, L.Length);
            idx = 0;
            double rms = 0;
            int n = 0;
            for (int i = 0; i < L.Length; ) {
                double d = -Math.Sin(idx + (2 * idx * idx)) * (1 + (4 * idx));

                double err = 1 / dx[i] - d;
                if (dx[i] != 0) {
                    rms += err * err;
                    n++;
                }
                i++;
                // x is recomputed from i rather than accumulated, so rounding does not build up
                // across the 65536 steps.
                idx = inc * i;
            }

            return true;
        }
        /// <summary>
        /// For each delay from 0 to 1e-5 in steps of 1e-6, delays a copy of L and measures its
        /// offset and drift. It then applies the measured offset and drift back to the copy with
        /// VariableDelay and measures again.
        /// </summary>
        internal bool Test_VariableDelay(double[] L, int freq) {
            int pow2 = powerof2(500000);
            int Size = L.Length;
            double[] R = new double[Size];
            int mid = 0;
            for (double offset = 0; offset < 1e-5; offset += 1e-6) {
                Array.Copy(L, mid, R, 0, Size);
                VariableDelay(ref R, -offset, 0, freq, R.Length);
                double o = findOffset(L, R, mid, 0, pow2, pow2, freq, 0);
                double ret = ComputeDrift(L, R, freq, Size, out _, out _, out _);
                VariableDelay(ref R, o, ret, freq, R.Length);
                ComputeDrift(L, R, freq, Size, out _, out _, out _);
                findOffset(L, R, mid, 0, pow2, Size, freq, 0);
            }
            return true;
        }
        /// <summary>
        /// Applies a third-argument value of 1e-6 to L and then -1e-6, measuring offset and drift
        /// after each, and takes log10 of the RMS residual against the untouched copy R.
        /// </summary>
        internal bool Test_VariableDelay3(ref double[] L, int freq) {
            int pow2 = powerof2(500000);
            int Size = L.Length;
            double[] R = new double[Size];
            int mid = 0;
            Array.Copy(L, mid, R, 0, Size);
            // R is an exact copy of L here, so copying it back leaves L unchanged.
            Array.Copy(R, 0, L, 0, Size);
            VariableDelay(ref L, 0, 1e-6, freq, R.Length);
            findOffset(L, R, mid, 0, pow2, pow2, freq, 0);
            ComputeDrift(L, R, freq, Size, out _, out _, out _);

            VariableDelay(ref L, 0, -1e-6, freq, R.Length);
            findOffset(L, R, mid, 0, pow2, pow2, freq, 0);
            ComputeDrift(L, R, freq, Size, out _, out _, out _);

            double[] P = new double[L.Length];
            // 256 samples at each end are skipped to avoid edge effects, but those zero entries
            // still count in the RMS length.
            for (int i = 256; i < L.Length && i < R.Length - 256; i++) P[i] = L[i] - R[i];
            double rms = Statistics.RootMeanSquare(P);
            double snr = Math.Log10(rms);
            return true;
        }
        /// <summary>
        /// Shifts R by 0.3 through VariableDelay's second argument and gives L a third-argument
        /// value of 1e-5, measuring after each step. It then applies 0.3 and -1e-5 to L and
        /// measures again with 65536-sample windows before taking the residual.
        /// </summary>
        internal bool Test_VariableDelay4(ref double[] L, int freq) {
            int pow2 = powerof2(500000);
            int Size = L.Length;
            double[] R = new double[Size];
            int mid = 0;
            double nudge = -0.3;
            Array.Copy(L, mid, R, 0, Size);
            Array.Copy(R, 0, L, 0, Size);
            VariableDelay(ref R, -nudge, 0, freq, R.Length);
            findOffset(L, R, mid, 0, pow2, pow2, freq, 0);
            ComputeDrift(L, R, freq, Size, out _, out _, out _);

            VariableDelay(ref L, 0, 1e-5, freq, R.Length);
            findOffset(L, R, mid, 0, 65536, 65536, freq, 0);
            ComputeDrift(L, R, freq, Size, out _, out _, out _);

            findOffset(L, R, mid, 0, 65536, 65536, freq, 0);

            VariableDelay(ref L, -nudge, -1e-5, freq, R.Length);
            findOffset(L, R, mid, 0, 65536, 65536, freq, 0);
            ComputeDrift(L, R, freq, Size, out _, out _, out _);

            double[] P = new double[L.Length];
            for (int i = 256; i < L.Length && i < R.Length - 256; i++) P[i] = L[i] - R[i];
            double rms = Statistics.RootMeanSquare(P);
            double snr = Math.Log10(rms);
            return true;
        }
        /// <summary>
        /// Shifts L by 0.3 and then back by -0.3 through VariableDelay's second argument, and
        /// measures how far the round trip leaves it from the original copy R.
        /// </summary>
        internal bool Test_VariableDelay2(ref double[] L, int freq) {
            int pow2 = powerof2(500000);
            int Size = L.Length;
            double[] R = new double[Size];
            int mid = 0;
            double nudge = -0.3;
            Array.Copy(L, mid, R, 0, Size);
            Array.Copy(R, 0, L, 0, Size);
            VariableDelay(ref L, -nudge, 0, freq, R.Length);
            findOffset(L, R, mid, 0, pow2, pow2, freq, 0);

            VariableDelay(ref L, nudge, 0, freq, R.Length);

            findOffset(L, R, mid, 0, pow2, pow2, freq, 0);
            ComputeDrift(L, R, freq, Size, out _, out _, out _);

            double[] P = new double[L.Length];
            for (int i = 256; i < L.Length && i < R.Length - 256; i++) P[i] = L[i] - R[i];
            double rms = Statistics.RootMeanSquare(P);
            double snr = Math.Log10(rms);
            return true;
        }

        /// <summary>
        /// R8 keeps the original signal. The first call with both arguments zero gives the identity
        /// error. Each later case restores L from R8, applies a delay, runs findOffset and applies
        /// a reversing call before taking the RMS difference.
        /// </summary>
        internal bool Test_VariableDelay0(ref double[] L, int freq) {
            int Size = L.Length;
            double[] R8 = new double[Size];
            double tsc = 0;
            double offset = 0;
            Array.Copy(L, 0, R8, 0, Size);
            VariableDelay(ref L, tsc, offset, freq, L.Length);
            double rms = Statistics.RootMeanSquare(L.Zip(R8, (x, y) => x - y));

            findOffset(R8, L, 0, 0, 524288, 1048576, freq, 0);

            tsc = 0.5;
            Array.Copy(R8, L, L.Length);

            VariableDelay(ref L, tsc, offset, freq, L.Length);
            findOffset(R8, L, 0, 0, 524288, 1048576, freq, 0);
            VariableDelay(ref L, -tsc, offset, freq, L.Length);
            rms = Statistics.RootMeanSquare(L.Zip(R8, (x, y) => x - y));

            tsc = 0; offset = 1.5;
            Array.Copy(R8, L, L.Length);
            VariableDelay(ref L, tsc, offset, freq, L.Length);
            findOffset(R8, L, 0, 0, 524288, 1048576, freq, 0);
            VariableDelay(ref L, tsc, -offset, freq, L.Length);
            rms = Statistics.RootMeanSquare(L.Zip(R8, (x, y) => x - y));

            tsc = 0; offset = -1.5;
            Array.Copy(R8, L, L.Length);
            VariableDelay(ref L, tsc, offset, freq, L.Length);
            findOffset(R8, L, 0, 0, 524288, 1048576, freq, 0);
            VariableDelay(ref L, tsc, -offset, freq, L.Length);
            rms = Statistics.RootMeanSquare(L.Zip(R8, (x, y) => x - y));

            // The combined case reverses only the third argument; the 0.5 second argument is
            // passed again unchanged.
            tsc = 0.5; offset = 1.5;
            Array.Copy(R8, L, L.Length);
            VariableDelay(ref L, tsc, offset, freq, L.Length);
            findOffset(R8, L, 0, 0, 524288, 1048576, freq, 0);
            VariableDelay(ref L, tsc, -offset, freq, L.Length);
            rms = Statistics.RootMeanSquare(L.Zip(R8, (x, y) => x - y));

            return true;
        }

        /// <summary>
        /// Applies 39 random fractional delays to fresh copies of the original. Each delay is in
        /// (-1, 1], since NextDouble is in [0, 1). It records findOffset's negated estimate minus
        /// the applied delay; the loop variable only counts iterations.
        /// </summary>
        internal bool Test_FindOffset0(ref double[] L, int freq) {

            int Size = L.Length;
            double[] R8 = new double[Size];
            double tsc = 0;
            double offset = 0;
            double offsetFound = 0;
            Array.Copy(L, 0, R8, 0, Size);
            List<double> ret = new List<double>();

            // Seeding from the tick count makes each run use different delays.
            Random r = new Random(Environment.TickCount);
            for (double nudgeOffset = -1 * .95; nudgeOffset < 1; nudgeOffset += 0.05) {
                double nudgedOffset = 1 - (r.NextDouble() * 2);
                Array.Copy(R8, L, L.Length);
                tsc = nudgedOffset;
                VariableDelay(ref L, tsc, offset, freq, L.Length);
                double rms = Statistics.RootMeanSquare(L.Zip(R8, (x, y) => x - y));

                offsetFound = -findOffset(R8, L, 0, 0, 524288, 1048576, freq, 0);

                ret.Add(offsetFound - tsc);
                CheckAbort();
            }
            return true;
        }

        /// <summary>
        /// Low-pass filters fresh copies of L at cutoffs of freq / 2, freq / 4, freq / 7 and 0,
        /// taking the RMS difference from the original after each.
        /// </summary>
        internal bool Test_LowPassFilter(ref double[] L, int freq) {
            int Size = L.Length;
            double[] R8 = new double[Size];
            Array.Copy(L, 0, R8, 0, Size);
            int f = freq / 2;

            AudioTools.LPFilter(ref L, freq, f, 0, 0);
            double rms = Statistics.RootMeanSquare(L.Zip(R8, (x, y) => x - y));
            f = freq / 4;

            Array.Copy(R8, L, L.Length);
            AudioTools.LPFilter(ref L, freq, f, 0, 0);
            rms = Statistics.RootMeanSquare(L.Zip(R8, (x, y) => x - y));
            f = freq / 7;
            Array.Copy(R8, L, L.Length);
            AudioTools.LPFilter(ref L, freq, f, 0, 0);
            rms = Statistics.RootMeanSquare(L.Zip(R8, (x, y) => x - y));

            f = 0;
            Array.Copy(R8, L, L.Length);
            AudioTools.LPFilter(ref L, freq, f, 0, 0);
            rms = Statistics.RootMeanSquare(L.Zip(R8, (x, y) => x - y));
            return true;
        }

        /// <summary>
        /// Returns pts samples of amp * sin(2π f i / sampleRate + delay), with delay a phase in
        /// radians. E.g. f = 500 at 48000 Hz repeats every 96 samples. A positive dither adds TPDF
        /// dither at that bit depth.
        /// </summary>
        internal double[] GenerateSineWave(int f, int sampleRate, double amp, int pts, int dither, double delay = 0) {
            double[] L = new double[pts];

            for (int i = 0; i < pts; i++) {
                L[i] = amp * Math.Sin(Math.PI * 2 * i * f / sampleRate + delay);
            }

            if (dither > 0) {
                AudioTools.AddTDPFDither(ref L, dither);
            }
            return L;
        }

        /// <summary>
        /// Like GenerateSineWave, but the phase is modulated by jitterAmplitude * cos(2π jitterFreq
        /// i / sampleRate), giving a peak phase swing of jitterAmplitude radians; with both
        /// defaults at zero it is a plain sine.
        /// </summary>
        internal double[] GenerateSineWaveJitter(int f, int sampleRate, double amp, int pts, int dither, double jitterFreq = 0, double jitterAmplitude = 0) {
            double[] L = new double[pts];

            for (int i = 0; i < pts; i++) {
                L[i] = amp * Math.Sin(Math.PI * 2 * i * f / sampleRate + jitterAmplitude * Math.Cos(Math.PI * 2 * i * jitterFreq / sampleRate));
            }

            if (dither > 0) {
                AudioTools.AddTDPFDither(ref L, dither);
            }
            return L;
        }

        /// <summary>
        /// Builds a 10 s, 500 Hz, half-scale sine at 48000 Hz and, for each level down to -180 dB,
        /// measures the float error of dividing and multiplying a 16-bit sample by that gain. E.g.
        /// -6 dB gives a gain of about 0.501 and -180 dB gives 1e-9. ret is overwritten on each
        /// level.
        /// </summary>
        internal void test_precision() {
            var waveform = GenerateSineWave(500, 48000, 0.5, 480000, 24);
            var d = new[] { 0, -1, -6, -10, -30, -60, -90, -120, -150, -180 };
            float[] ret = new float[waveform.Length];
            foreach (var db in d) {
                double aa = Math.Pow(10, (db / 20.0));
                for (int i = 0; i < waveform.Length; i++) {
                    // The cast to short truncates toward zero, so half scale quantises to at most
                    // about ±16383.
                    float v = (short)(waveform[i] * 32767);
                    ret[i] = v - v / (float)aa * (float)aa;

                }
            }
        }

        /// <summary>
        /// Sums one sine per entry of freq, each at full amp, so the peak can reach amp *
        /// freq.Length. phase must have at least as many entries as freq.
        /// </summary>
        internal double[] GenerateMultitone(double[] freq, double[] phase, int sampleRate, double amp, int pts, int dither) {
            double[] L = new double[pts];

            for (int i = 0; i < pts; i++)
                for (int j = 0; j < freq.Length; j++) {
                    

                    // phase[j] is in degrees.
                    L[i] += amp * Math.Sin(Math.PI * 2  * i * freq[j] / sampleRate + Math.PI * phase[j] / 180);
                }

            if (dither > 0) {
                AudioTools.AddTDPFDither(ref L, dither);
            }
            return L;
        }

        /// <summary>
        /// Returns one unit-magnitude complex value per bin. Each value's angle is a rounded
        /// standard normal sample times π, so it is +1 for even rounded samples and -1 for odd
        /// ones. The Random draw is replaced by the normal draw, and the Rudin-Shapiro call's
        /// result is not used.
        /// </summary>
        internal Complex[] generatePhase(int[] bins, int fft_size, double amp) {
            int len = bins.Length;
            Complex[] ret = new Complex[len];
            System.Random r = new Random(2);
            rudinshapiro(len);
            var normDist = new Normal(0, 1);
            for (int i = 0; i < len; i++) {
                double phi = Math.Round(r.NextDouble()) * Math.PI;
                phi = Math.Round(normDist.Sample()) * Math.PI;
                ret[i] = new Complex(Math.Cos(phi), Math.Sin(phi));
            }
            return ret;
        }
        #endregion
    }
}
