/*
 * Filters, dithers and upsamples audio held as double arrays, mostly in place, using FFTW
 * transforms through FFTW.NET. The public filters (LPFilter, HPFilter, BothFilter, PeakFilter)
 * design a coefficient set in GetFilterNew by masking frequency bins and windowing the result,
 * then pass it to FilterWithFIR, which applies it by FFT overlap-add and writes the result back
 * over the input. The other routines are alternative convolution schemes (direct, overlap-save,
 * windowed, EQ), spectral band removal, spectral and zero-stuffing upsampling, and three dither
 * variants. All state is static and shared: settings must be assigned before most calls, the
 * dither routines share two random generators and previous_dither, and GetChebyshev keeps a
 * one-entry cache. Cancellation works by polling a ManualResetEvent and throwing, so callers must
 * be ready to catch an "Aborted" exception.
 */
using MathNet.Numerics.IntegralTransforms;
using NAudio.Dsp;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Complex = System.Numerics.Complex;

namespace Wave
{
    /// <summary>
    /// All members are static, so every caller shares the same settings, generators, caches and
    /// cancel event.
    /// </summary>
    class AudioTools
    {
		/// <summary>
		/// Supplies window shapes, COLA and window-gain factors, LowPassSize and filterType; it
		/// starts null, so any method that reads it throws NullReferenceException until it is
		/// assigned.
		/// </summary>
		public static WaveSettings settings = null;

        /// <summary>
        /// Read directly by PeakFilter, Upsample and UpsampleSampleAndHold; the other methods take
        /// a parameter with the same name, which hides this field inside them.
        /// </summary>
        public static ManualResetEvent evCancel = null;

        /// <summary>
        /// Direct-form convolution, y[i] = sum of FirCoeff[k] * x[i-k], with samples before the
        /// start treated as zero; the cost is N*M multiplies, and the output lags the input by the
        /// filter's delay because no offset is removed.
        /// </summary>
        public static void FilterWithFIR0(double[] FirCoeff, double[] Signal)
        {
            int i, j, k;
            // idx is the ring slot that receives the newest sample; it advances once per output
            // and wraps at M.
            int idx = 0;								/* Start-read-pos of L1, which is also the start-write-pos to cmem[] */
            int M = FirCoeff.Length;					/* number of filter-coefficients */
            int N = Signal.Length;						/* total number of samples in array L1 */
            double accu;
            double[] cmem = new double[M];
            for (i = 0; i < M; i++)
            {
                cmem[i] = 0.0;							/* clear the circular buffer */
            }

            for (i = 0; i < N; i++)							/* filter all N points of data array */
            {
                // The sample is stored in the ring before Signal[i] is overwritten, which is why
                // filtering in place does not corrupt later outputs.
                cmem[idx] = Signal[i];					/* put a new sample in cmem */
                accu = 0;								/* clear register for multiply-accumulate */

                k = 0;									/* pointer to current FIR filter-coefficient */
                // The two loops together visit every ring slot exactly once, newest to oldest, so
                // k ends at M; for example with M=4 and idx=1 the slots 1,0,3,2 are paired with
                // FirCoeff[0..3].
                for (j = idx; j >= 0; j--)						/* start filter at reading position in cmem */
                    accu += FirCoeff[k++] * cmem[j];	/* i.e. (1) * cmem[idx] 
                                                            (2) * cmem[idx] + * cmem[idx - 1]
                                                            (3) * cmem[idx] + * cmem[idx - 1] + * cmem[idx - 2]
                                                            ...
                                                        */

                for (j = M - 1; j > idx; j--)					/* wrap around index from 0 to end of array */
                    accu += FirCoeff[k++] * cmem[j];	/* e.g. cmem[N-100] * cmem[N-M] + cmem[0]*cmem[N-M+1]
                                                            cmem[N-100] * cmem[N-M] + cmem[0]*cmem[N-M+1] + cmem[0]*cmem[N-M+2]
                                                        */

                Signal[i] = accu;						/* output lowpass sample*/

                idx++;									/* shift B[] index to next sample */
                if (idx >= M)							/* handle wrap-around of filter memory index */
                    idx = 0;
            }
        }

        /// <summary>
        /// WaitOne(0) only polls the event and returns at once; a set event aborts by exception,
        /// which unwinds through the callers' using blocks so their FFTW buffers and plans are
        /// disposed. A null event never aborts.
        /// </summary>
        static void CheckAbort(ManualResetEvent evCancel)
        {
            if (evCancel != null)
            if (evCancel.WaitOne(0))
                throw new Exception("Aborted");
        }

        
        // processes the Signal by passing FirCoeff and returns the FIR filtered result into Signal
        public static void FilterWithFIR(double[] FirCoeff, double[] Signal, ManualResetEvent evCancel = null)
        {
            int i;
            // Overlap-add: the signal is cut into blocks of nTaps samples, each block is
            // zero-padded to fftSize, multiplied by the filter spectrum, inverted, and the full
            // result is summed at the block's position.
            int nTaps = FirCoeff.Length;
            int last_ptr = 0, cput = 0;
            int outputBlockSize = nTaps;
            // A block of nTaps convolved with nTaps taps is 2*nTaps-1 samples long, so that is the
            // length the FFT must cover; for 8193 taps the argument is 16385.
            int fftSize = StatsHelper.powerof2(nTaps + outputBlockSize - 1);

            // Output accumulator sized for the signal plus two FFT lengths and the taps, so the
            // overlap-add writes at cput = frame and up to fftSize past it never run off the end,
            // even for the block that starts past the last sample.
            double[] fftBuffer = new double[Signal.Length + fftSize * 2 + nTaps];

            // plan turns the padded taps into the filter spectrum once; plan2 and ifft share
            // timeDomainBuffer2 and frequencyDomainBuffer2, so each block's spectrum is multiplied
            // in place and inverted straight back into the same time buffer. Measure planning
            // times candidate algorithms, so creating the plans costs time on every call.
            using (var timeDomainBuffer = new FFTW.NET.FftwArrayDouble(new[] { fftSize }))
            using (var frequencyDomainBuffer = new FFTW.NET.FftwArrayComplex(new[] { fftSize / 2 + 1 }))
            using (var timeDomainBuffer2 = new FFTW.NET.FftwArrayDouble(new[] { fftSize }))
            using (var frequencyDomainBuffer2 = new FFTW.NET.FftwArrayComplex(new[] { fftSize / 2 + 1 }))
            using (var plan = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer, frequencyDomainBuffer, FFTW.NET.DftDirection.Forwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            using (var plan2 = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer2, frequencyDomainBuffer2, FFTW.NET.DftDirection.Forwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            using (var ifft = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer2, frequencyDomainBuffer2, FFTW.NET.DftDirection.Backwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            { 
                for (i = 0; i < FirCoeff.Length; i++)
                {
                    timeDomainBuffer[i] = FirCoeff[i];
                }

                // The taps must be followed by zeros up to fftSize, otherwise leftover buffer
                // contents would become part of the filter.
                EnumerableExtensionsEx.Clear(timeDomainBuffer, FirCoeff.Length, timeDomainBuffer.Length - FirCoeff.Length);
                plan.Execute();

                // The loop runs one block beyond the end of the signal so the tail of the last
                // convolution is added in. last_ptr is zero here, so frame starts at 0 and the
                // negative-index branch below is never taken.
                for (int frame = -last_ptr; frame < Signal.Length + outputBlockSize; frame += outputBlockSize)
                {
                    CheckAbort(evCancel);

                    // take shrinks on the final partial block and is clamped to zero for blocks
                    // that start past the end, which then transform an all-zero buffer.
                    var take = Math.Min(outputBlockSize, Signal.Length - frame);
                    if (take < 0)
                        take = 0;

                    if (frame < 0)
                    {
                        int ff = 0, k = frame;
                        for (i = 0; i < take; i++)
                        {
                            if (k < 0)
                                timeDomainBuffer2[ff] = 0;
                            else
                                timeDomainBuffer2[ff] = Signal[k];

                            k++;
                            ff++;
                        }
                    }
                    else
                    {
                        for (i = 0; i < take; i++)
                        {
                            timeDomainBuffer2[i] = Signal[i + frame];
                        }
                    }

                    // Clearing the tail is required because the buffer still holds the previous
                    // block's inverse-transform output.
                    EnumerableExtensionsEx.Clear(timeDomainBuffer2, take, timeDomainBuffer2.Length - take);

                    plan2.Execute();

                    CheckAbort(evCancel);

                    // Multiplying the half-spectra bin by bin is a circular convolution of length
                    // fftSize; because block plus taps minus one fits inside fftSize, nothing
                    // wraps around.
                    for (i = 0; i < frequencyDomainBuffer2.Length; i++)
                    {
                        frequencyDomainBuffer2[i] = frequencyDomainBuffer2[i] * frequencyDomainBuffer[i];
                    }

                    ifft.Execute();

                    cput = frame + last_ptr;
                    // All fftSize outputs are added, so each block's tail overlaps the heads of
                    // the next blocks and their sum forms the continuous result.
                    for (i = 0; i < fftSize; i++)
                    {
                        fftBuffer[i + cput] += timeDomainBuffer2[i];    // Add overlaps
                    }
                }

                for (i = 0; i < Signal.Length; i++)
                {
                    // FFTW's backward transform is unnormalized, so each value is divided by
                    // fftSize; skipping nTaps/2 samples removes the filter's leading delay, for
                    // example 4096 samples for 8193 taps.
                    Signal[i] = fftBuffer[i + last_ptr + nTaps / 2] / fftSize;
                }

                return;
            }
        }
        
        // processes the Signal by passing FirCoeff and returns the FIR filtered result into Signal
        public static void FilterWithFIR_OLS(double[] FirCoeff, double[] Signal, ManualResetEvent evCancel = null)
        {
            int i;
            int nTaps = FirCoeff.Length;
            // Output comes in fixed blocks of 65536 samples, and fftSize is not rounded up: 8193
            // taps give a transform length of 73728.
            int outputBlockSize = 65536;
            int fftSize = nTaps + outputBlockSize - 1;

            double[] fftBuffer = new double[Signal.Length + fftSize * 2 + nTaps];

            using (var timeDomainBuffer = new FFTW.NET.FftwArrayDouble(new[] { fftSize }))
            using (var frequencyDomainBuffer = new FFTW.NET.FftwArrayComplex(new[] { fftSize / 2 + 1 }))
            using (var timeDomainBuffer2 = new FFTW.NET.FftwArrayDouble(new[] { fftSize }))
            using (var frequencyDomainBuffer2 = new FFTW.NET.FftwArrayComplex(new[] { fftSize / 2 + 1 }))
            using (var plan = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer, frequencyDomainBuffer, FFTW.NET.DftDirection.Forwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            using (var plan2 = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer2, frequencyDomainBuffer2, FFTW.NET.DftDirection.Forwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            using (var ifft = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer2, frequencyDomainBuffer2, FFTW.NET.DftDirection.Backwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            {
                for (i = 0; i < FirCoeff.Length; i++)
                {
                    timeDomainBuffer[i] = FirCoeff[i];
                }

                EnumerableExtensionsEx.Clear(timeDomainBuffer, FirCoeff.Length, timeDomainBuffer.Length - FirCoeff.Length);
                plan.Execute();

                // Overlap-save: each input block of fftSize samples starts nTaps-1 samples before
                // the outputs it yields, because its first nTaps-1 circular-convolution outputs
                // are wrapped and must be discarded.
                var overlapBlockSize = nTaps - 1;

                // Starting at -(nTaps-1) makes the first block begin with nTaps-1 zeros, which act
                // as silent history before sample 0.
                for (int frame = -overlapBlockSize; frame < Signal.Length; frame += outputBlockSize)
                {
                    CheckAbort(evCancel);

                    // A whole fftSize block is read, not just outputBlockSize, because consecutive
                    // blocks share nTaps-1 samples of input.
                    var take = Math.Min(fftSize, Signal.Length - frame);
                    if (take < 0)
                        take = 0;
                    
                    if (frame < 0)
                    {
                        int ff = 0, k = frame;
                        for (i = 0; i < take; i++)
                        {
                            if (k < 0)
                                timeDomainBuffer2[ff] = 0;
                            else
                                timeDomainBuffer2[ff] = Signal[k];

                            k++;
                            ff++;
                        }
                    }
                    else
                    {
                        for (i = 0; i < take; i++)
                        {
                            timeDomainBuffer2[i] = Signal[i + frame];
                        }
                    }

                    EnumerableExtensionsEx.Clear(timeDomainBuffer2, take, timeDomainBuffer2.Length - take);

                    plan2.Execute();

                    CheckAbort(evCancel);

                    for (i = 0; i < frequencyDomainBuffer2.Length; i++)
                    {
                        frequencyDomainBuffer2[i] = frequencyDomainBuffer2[i] * frequencyDomainBuffer[i];
                    }

                    ifft.Execute();

                    // Only outputs from index nTaps-1 on are valid, and they are assigned rather
                    // than added; with 1025 taps the first frame is -1024 and fills
                    // fftBuffer[0..65535], and the next frame, 64512, starts writing at 65536, so
                    // the ranges join without gaps.
                    for (i = nTaps - 1; i < fftSize; i++)
                    {
                        fftBuffer[i + frame] = timeDomainBuffer2[i];
                    }
                }

                for (i = 0; i < Signal.Length; i++)
                {
                    // Shifts by half the tap count to remove the filter delay and divides by
                    // fftSize for the unnormalized inverse transform.
                    Signal[i] = fftBuffer[i + FirCoeff.Length / 2] / fftSize;
                }

                return;
            }
        }

        // processes the Signal by passing FirCoeff and returns the FIR filtered result into Signal
        public static void FilterWithFIR_Windowed(double[] FirCoeff, double[] Signal, ManualResetEvent evCancel = null)
        {
            int i;
            int nTaps = FirCoeff.Length;
            // Blocks of nTaps input samples are multiplied by the window and advanced by stepSize,
            // so they overlap; for a COLA value of 2 the step is half a block.
            int inputBlockSize = nTaps;
            int fftSize = StatsHelper.powerof2(nTaps + inputBlockSize - 1);
            double[] fftBuffer = new double[Signal.Length + nTaps * 2 + fftSize * 3];
            // Both windows are taken from settings, so this method also throws while settings is
            // null.
            double[] win = settings.GetFFTWindow(inputBlockSize, settings.LowPassWindow);

            double cola = settings.FFTFilterCOLA(settings.LowPassWindow, inputBlockSize);
            var stepSize = (int)(inputBlockSize / cola);
            var finalNormalizationFactor = settings.FFTWindowFactor(settings.LowPassWindow, inputBlockSize);
            // With overlapBlockSize at zero the frame loop starts at 0, the negative-frame branch
            // is never entered, and the write offset adds nothing.
            var overlapBlockSize = 0;
            var last_frame = fftSize;
            var fftWindow = settings.GetFFTWindow(fftSize, settings.LowPassWindow);
            
            using (var timeDomainBuffer = new FFTW.NET.FftwArrayDouble(new[] { fftSize }))
            using (var frequencyDomainBuffer = new FFTW.NET.FftwArrayComplex(new[] { fftSize / 2 + 1 }))
            using (var timeDomainBuffer2 = new FFTW.NET.FftwArrayDouble(new[] { fftSize }))
            using (var frequencyDomainBuffer2 = new FFTW.NET.FftwArrayComplex(new[] { fftSize / 2 + 1 }))
            using (var plan = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer, frequencyDomainBuffer, FFTW.NET.DftDirection.Forwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            using (var plan2 = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer2, frequencyDomainBuffer2, FFTW.NET.DftDirection.Forwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            using (var ifft = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer2, frequencyDomainBuffer2, FFTW.NET.DftDirection.Backwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            {
                
                for (i = 0; i < FirCoeff.Length; i++)
                {
                    timeDomainBuffer[i] = FirCoeff[i];
                }

                EnumerableExtensionsEx.Clear(timeDomainBuffer, FirCoeff.Length, timeDomainBuffer.Length - FirCoeff.Length);
                plan.Execute();

                // Each iteration filters one windowed block; the overlapping windows are meant to
                // sum to a constant, and the final scaling divides that constant back out.
                for (int frame = -overlapBlockSize; frame < Signal.Length + overlapBlockSize; frame += stepSize)
                {
                    CheckAbort(evCancel);

                    var take = Math.Min(inputBlockSize, Signal.Length - frame);
                    if (take < 0)
                        take = 0;

                    if (frame < 0)
                    {
                        int ff = 0, k = frame;
                        for (i = 0; i < take; i++)
                        {
                            if (k < 0)
                                timeDomainBuffer2[ff] = 0;
                            else
                                timeDomainBuffer2[ff] = Signal[k] * win[i];

                            k++;
                            ff++;
                        }
                    }
                    else
                    {
                        for (i = 0; i < take; i++)
                        {
                            timeDomainBuffer2[i] = Signal[i + frame] * win[i];
                        }
                    }

                    EnumerableExtensionsEx.Clear(timeDomainBuffer2, take, timeDomainBuffer2.Length - take);

                    plan2.Execute();

                    CheckAbort(evCancel);

                    for (i = 0; i < frequencyDomainBuffer2.Length; i++)
                    {
                        frequencyDomainBuffer2[i] = frequencyDomainBuffer2[i] * frequencyDomainBuffer[i];
                    }

                    ifft.Execute();

                    // The full fftSize convolution output is added at the frame position;
                    // fftBuffer reserves three FFT lengths plus twice the taps past the signal for
                    // these tails.
                    for (i = 0; i < last_frame; i++)
                    {
                        fftBuffer[i + frame + overlapBlockSize] += timeDomainBuffer2[i];    // Add overlaps
                    }
                }

                for (i = 0; i < Signal.Length; i++)
                {
                    // Scales by the window factor and divides by the COLA value and by fftSize,
                    // after skipping half the taps of delay.
                    Signal[i] = fftBuffer[i + overlapBlockSize + FirCoeff.Length / 2] * finalNormalizationFactor / cola / fftSize;
                }

                return;
            }
        }


        // processes the Signal by passing FirCoeff and returns the FIR filtered result into Signal
        public static unsafe void FilterEQ(double[] FirCoeff, double[] Signal, int eqFreq, int freq)
        {
            int i;
            int nTaps = FirCoeff.Length;
            // Blocks are at least 4096 samples, or as long as the filter when that is larger.
            int outputBlockSize = Math.Max(4096, nTaps);
            int fftSize = StatsHelper.powerof2(nTaps + outputBlockSize - 1);
            
            // This buffer is only nTaps-1 longer than the signal, so the write loop below clips
            // each block's output to it.
            double[] fftBuffer = new double[Signal.Length + nTaps - 1];
            double[] fWin;
            // 32-byte aligned arrays are accessed through raw pointers, and the plans are
            // single-threaded because their last argument is 1.
            using (var timeDomainBuffer = new FFTW.NET.AlignedArray<double>(32, new[] { fftSize }))
            using (var frequencyDomainBuffer = new FFTW.NET.AlignedArray<Complex>(32, new[] { fftSize / 2 + 1 }))
            using (var timeDomainBuffer2 = new FFTW.NET.AlignedArray<double>(32, new[] { fftSize }))
            using (var frequencyDomainBuffer2 = new FFTW.NET.AlignedArray<Complex>(32, new[] { fftSize / 2 + 1 }))
            using (var plan = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer, frequencyDomainBuffer, FFTW.NET.DftDirection.Forwards, FFTW.NET.PlannerFlags.Measure, 1))
            using (var plan2 = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer2, frequencyDomainBuffer2, FFTW.NET.DftDirection.Forwards, FFTW.NET.PlannerFlags.Measure, 1))
            using (var ifft = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer2, frequencyDomainBuffer2, FFTW.NET.DftDirection.Backwards, FFTW.NET.PlannerFlags.Measure, 1))
            {
                fWin = settings.GetFFTWindow(outputBlockSize, settings.LowPassWindow);
                
                var pTimeDomainBuffer = (double*)timeDomainBuffer.Pointer;
                var pFrequencyDomainBuffer = (Complex*)frequencyDomainBuffer.Pointer;
                var pTimeDomainBuffer2 = (double*)timeDomainBuffer2.Pointer;
                var pFrequencyDomainBuffer2 = (Complex*)frequencyDomainBuffer2.Pointer;

                for (i = 0; i < FirCoeff.Length; i++)
                {
                    pTimeDomainBuffer[i] = FirCoeff[i];
                }

                EnumerableExtensionsEx.Clear(timeDomainBuffer, FirCoeff.Length, timeDomainBuffer.Length - FirCoeff.Length);

                plan.Execute();

                // The filter spectrum is divided by the mean bin magnitude so its average gain is
                // 1; if the mean is 0.5 every bin is doubled, and a mean of zero makes every bin
                // infinite or NaN.
                var factor = 0d;

                for (i = 0; i < frequencyDomainBuffer.Length; i++)
                {
                    factor += pFrequencyDomainBuffer[i].Magnitude;
                }

                factor /= frequencyDomainBuffer.Length;

                for (i = 0; i < frequencyDomainBuffer.Length; i++)
                {
                    pFrequencyDomainBuffer[i] /= factor;
                }

                // Blocks advance by half their length and are multiplied by fWin, so each sample
                // is covered by two windowed blocks; the final step applies no COLA or
                // window-factor correction.
                for (int frame = 0; frame < Signal.Length; frame += outputBlockSize / 2)
                {
                    var take = Math.Min(outputBlockSize, Signal.Length - frame);

                    for (i = 0; i < take; i++)
                    {
                        pTimeDomainBuffer2[i] = Signal[i + frame] * fWin[i];
                    }

                    // The tail past take is cleared because it still holds the previous inverse
                    // transform.
                    for (i = take; i < timeDomainBuffer2.Length; i++)
                    {
                        pTimeDomainBuffer2[i] = 0;
                    }
                    
                    plan2.Execute();

                    for (i = 0; i < frequencyDomainBuffer2.Length; i++)
                    {
                        pFrequencyDomainBuffer2[i] = pFrequencyDomainBuffer2[i] * pFrequencyDomainBuffer[i];
                    }

                    ifft.Execute();
                    
                    // end stops the overlap-add at the end of fftBuffer; output from the last
                    // blocks that would land past Signal.Length + nTaps - 1 is dropped.
                    int end = Math.Min(fftBuffer.Length - frame, fftSize);

                    for (i = 0; i < end; i++)
                    {
                        fftBuffer[i + frame] += pTimeDomainBuffer2[i];    // Add overlaps
                    }
                }

                for (i = 0; i < Signal.Length; i++)
                {
                    // Only the inverse-FFT scaling is removed here, with no delay offset, so the
                    // output keeps the filter's latency.
                    Signal[i] = (fftBuffer[i]) / fftSize;
                }

                return;
            }

        }

        /// <summary>
        /// One-entry cache for GetChebyshev: the last array together with the size and attenuation
        /// that produced it.
        /// </summary>
        static double[] cheby = null;
        static int cheby_size = 0;
        static double cheby_att = 0;

        /// <summary>
        /// Returns the cached array when both arguments match the last call and otherwise rebuilds
        /// it and replaces the cache, so callers share the same array instance.
        /// </summary>
        static double[] GetChebyshev(int size, double att)
        {
            if (cheby != null)
            if (cheby_size == size && cheby_att == att)
            {
                return cheby;
            }

            cheby = Filter.createChebyshevFFT(size, att);
            cheby_size = size;
            cheby_att = att;

            return cheby;
        }
        
        /// <summary>
        /// The array is filtered in place and the ref is never reassigned; the result is always
        /// true. FIR or IIR mode follows settings.filterType == 1.
        /// </summary>
        public static bool LPFilter(ref double[] L, int freq, int cutoff, 
            int band = 500, double ripple = 0.0001, ManualResetEvent evCancel = null)
        {
            return LPFilterTest(L, freq, cutoff , 
                band , ripple , Filter.filterType.LOW_PASS,
                settings.filterType == 1, evCancel);
        }

        /// <summary>
        /// Designs a filter of the requested type and runs it through the overlap-add convolver,
        /// overwriting L.
        /// </summary>
        static bool LPFilterTest(double[] L, int freq, double cutoff,
            double band, double ripple, 
            Filter.filterType filt, bool bFIR = true, ManualResetEvent evCancel = null)
        {
            LogHash("1 LPF: L", L);
            // Any size under 1024 is replaced by 8192.
            int ft = StatsHelper.powerof2(settings.LowPassSize);
            if (ft < 1024)
            {
                ft = 8192;
            }

            // The design length is ft + 1, an odd count such as 8193 for ft = 8192.
            FilterWithFIR(GetFilterNew(freq, cutoff, band, filt, bFIR, ft + 1, evCancel), L, evCancel);
        
            LogHash("6 LPF: L", L);
            return true;
            
        }

        /// <summary>
        /// Builds a 0/1 gain mask over SideLength bins, turns it into coefficients with
        /// Filter.FirFromWin and tapers them with a Kaiser window whose beta comes from the
        /// transition width.
        /// </summary>
        public static double[] GetFilterNew(int freq, double cutoff, double band, 
            Filter.filterType filt, bool bFIR, int fft_size, ManualResetEvent evCancel = null, double notchGain = 0)
        {
            int SideLength = fft_size;
            // tb is the transition band as a fraction of the sample rate, and fc2 is the cutoff
            // relative to Nyquist (2 * cutoff / freq).
            double tb = band / freq;
            int m_num = 0;
            
            double fc2 = 2.0 * cutoff / freq;
            
            double beta = 0;
            
            // calculateKaiserParams returns m_num and beta through ref; only beta is passed on to
            // the Kaiser window at the end.
            Filter.calculateKaiserParams(1e-100, tb, freq, ref m_num, ref beta);
            
            var window = new double[SideLength];

            // tmp and tmp2 are the notch edges as bin positions, where bin = frequency *
            // SideLength / freq; for 48000 Hz, a 1000 Hz centre, a 400 Hz band and 8193 bins they
            // come to about 162.2 and 179.2, so bins 163 to 179 get notchGain.
            var tmp = (fc2 - tb / 4) * SideLength / 2;
            var tmp2 = (fc2 + tb / 4) * SideLength / 2;
            // Keeps the band at least one bin wide when the transition is very narrow.
            if (tmp2 - tmp < 1)
                tmp2 = tmp + 1;

            // Band-pass edges are cutoff and cutoff + band, converted to bins on the same scale.
            if (filt == Filter.filterType.BAND_PASS)
            {
                tmp = cutoff * SideLength / (double)freq;
                tmp2 = (cutoff + band) * SideLength / (double)freq;
            }
                

            // half is the cutoff bin; for 44100 Hz, a 20000 Hz cutoff and 8193 bins it is about
            // 3716, so a low-pass keeps bins 0 to 3715.
            var half = fc2 * SideLength / 2;
            for (int i = 0; i < SideLength; i++)
            {
                window[i] = 1.0;
                
                switch (filt)
                {
                    case Filter.filterType.LOW_PASS:
                        if (i >= half)
                            window[i] = 0;
                        break;

                    case Filter.filterType.HIGH_PASS:
                        if (i < half)
                            window[i] = 0;
                        break;

                    case Filter.filterType.BAND_PASS:
                        if (i < tmp || i > tmp2)
                            window[i] = 0;
                        break;

                    case Filter.filterType.NOTCH:
                        break;
                }
                
                // The notch sets its bins after the switch: notchGain (zero for a full cut)
                // strictly between tmp and tmp2, and one everywhere else.
                if (filt == Filter.filterType.NOTCH)
                    window[i] = (i > tmp && i < tmp2) ? notchGain : 1;
            }
                        
            CheckAbort(evCancel);

            var FirCoeff = Filter.FirFromWin(window, filt, fc2, tb, SideLength);

            CheckAbort(evCancel);

            // Applies the Kaiser taper with the beta computed above to the coefficients returned
            // by FirFromWin.
            Filter.WindowData(FirCoeff, SideLength, Filter.windowType.KAISER, 0, beta, false);
            
            return FirCoeff;
            
        }

        /// <summary>
        /// Builds the half-spectrum with FillInFir or FillInIIR, inverse-transforms it to fft_size
        /// real coefficients, tapers them with a "Cosine23" window, and negates them and divides by
        /// the length.
        /// </summary>
        public static double[] GetLowPassFilter(int freq, double cutoff, double band, 
            Filter.filterType filt, bool bFIR, int fft_size, ManualResetEvent evCancel)
        {
            var FirCoeff = new double[fft_size];

            using (var FftIn = new FFTW.NET.FftwArrayDouble(new[] { fft_size }))
            using (var FftOut = new FFTW.NET.FftwArrayComplex(new[] { fft_size / 2 + 1 }))
            using (var plan = FFTW.NET.FftwPlanRC.Create(FftIn, FftOut, FFTW.NET.DftDirection.Backwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            {
                if (bFIR)
                {
                    FillInFir(FftOut, freq, cutoff, band, filt, fft_size);
                }
                else
                {
                    FillInIIR(FftOut, freq, cutoff, band, filt, fft_size);
                }

                CheckAbort(evCancel);

                // The LogHash overloads have empty bodies, so these calls leave the data
                // unchanged.
                LogHash("2 LPF: FirOut", FftOut);

                FFTW.NET.FftwInterop.fftw_alignment_of(FftOut.Pointer);
                FFTW.NET.FftwInterop.fftw_alignment_of(FftIn.Pointer);
                
                plan.Execute();
                
                LogHash("3 LPF: SigInR", FftIn);
                
                double[] win = settings.GetFFTWindow(FirCoeff.Length, "Cosine23");

                for (int i = 0; i < FirCoeff.Length; i++)
                {
                    // Dividing by the length removes the scaling of the unnormalized inverse
                    // transform, and the minus sign flips the polarity of every coefficient.
                    FirCoeff[i] = -FftIn[i] * win[i] / FirCoeff.Length;
                }
                
                LogHash("5 LPF: SigInR", FftIn);
                
                CheckAbort(evCancel);
                return FirCoeff;
            }
        }

        /// <summary>
        /// Fills bins 1 to fft_size/2 with a Butterworth-shaped magnitude and a linear phase; bin 0
        /// is left untouched.
        /// </summary>
        static void FillInIIR(FFTW.NET.FftwArrayComplex firOut, int freq, double cutoff, double band, Filter.filterType filt, int fft_size)
        {
            int N_2 = fft_size / 2;

            double binWidth = freq / (double)fft_size;

            double gain = 1;
            // With order 20000 the response is almost a step: a frequency ratio just above 1
            // raised to the power 40000 overflows to infinity and gives a gain of 0, and a ratio
            // below 1 underflows and gives a gain of 1.
            int order = 20000;

            //Apply phase shift in IIR, real filters always get linear phase FIR
            double RadPerSample = -MathNet.Numerics.Constants.Pi * (N_2 - 1) / N_2;

            // cut is the first bin above the cutoff, using integer division: 1000 Hz at 48000 Hz
            // with 8192 bins gives 8192000 / 48000 = 170, plus 1, so 171.
            var cut = 1 + (long)cutoff * fft_size / freq;

            // Each iteration writes only its own bin, so the parallel loop needs no locking.
            Parallel.For(1, fft_size / 2 + 1, i =>
            {
                {
                    double freqBin = binWidth * i;
                    double tmpGain = 0;
                    double tmpRadPerSample = 0;
                    switch (filt)
                    {
                        case Filter.filterType.LOW_PASS:
                            tmpGain = gain / Math.Sqrt(1 + Math.Pow(freqBin / cutoff, 2 * order));
                            tmpRadPerSample = RadPerSample * i;
                            break;

                        case Filter.filterType.HIGH_PASS:
                            tmpGain = gain / Math.Sqrt(1 + Math.Pow(cutoff / freqBin, 2 * order));
                            // The high-pass phase is measured from the middle bin, (i -
                            // fft_size/2), rather than from bin 0.
                            tmpRadPerSample = RadPerSample * (i - fft_size / 2);
                            break;

                        case Filter.filterType.BAND_PASS:
                            
                            // Band-pass bins below cut follow the high-pass edge at cutoff, and
                            // bins from cut up follow the low-pass edge at cutoff + band.
                            if (i < cut)
                            {
                                tmpGain = gain / Math.Sqrt(1 + Math.Pow(cutoff / freqBin, 2 * order));
                                tmpRadPerSample = RadPerSample * (i - fft_size / 2);
                            }
                            else
                            {
                                tmpGain = gain / Math.Sqrt(1 + Math.Pow(freqBin / (cutoff + band), 2 * order));
                                tmpRadPerSample = RadPerSample * i;
                            }
                            break;
                    }

                    firOut[i] = tmpGain * new Complex(Math.Cos(tmpRadPerSample), Math.Sin(tmpRadPerSample));
                }
            }
            );
        }

        /// <summary>
        /// Starts with unit gain in every bin except DC, clears the bins the filter type rejects,
        /// then gives the remaining bins a linear phase ramp.
        /// </summary>
        static void FillInFir(FFTW.NET.FftwArrayComplex FirOut, int freq, double cutoff, double band, 
            Filter.filterType filt, int fft_size)
        {
            var cut = 1 + (long)cutoff * fft_size / freq;

            // bandEnd is the band width in bins and may be fractional; negative widths become
            // zero.
            var bandEnd = band * fft_size / freq;
            if (bandEnd < 0)
                bandEnd = 0;

            for (int i = 0; i < FirOut.Length; i++)
            {
                FirOut[i] = 1;
            }
            
            FirOut[0] = 0;

            // Phase step per bin, -pi*(N-1)/N; for N = 8192 it is -pi*8191/8192.
            double RadPerSample = -MathNet.Numerics.Constants.Pi * (fft_size - 1) / fft_size;

            if (filt == Filter.filterType.LOW_PASS || filt == Filter.filterType.BAND_PASS)
            {
                if (filt == Filter.filterType.BAND_PASS)
                {
                    // Band-pass keeps only bins cut up to cut + bandEnd; everything below and
                    // above is cleared.
                    FirOut.Clear(0, (int)(cut));
                    FirOut.Clear((int)(cut + bandEnd), FirOut.Length - (int)(cut + bandEnd));
                }
                else
                    FirOut.Clear((int)cut, FirOut.Length - (int)cut);

                // The ramp starts at bin 1 with zero phase because the phase index is i - 1.
                for (int i = 1; i < FirOut.Length; i++)
                {
                    double RS = RadPerSample * (i - 1);
                    FirOut[i] = FirOut[i].Magnitude * new Complex(Math.Cos(RS), Math.Sin(RS));
                }
            }
            else if (filt == Filter.filterType.HIGH_PASS)
            {
                // High-pass clears bins 0 to cut-1 and measures its phase from the middle bin.
                FirOut.Clear(0, (int)cut);
                for (int i = 0; i < FirOut.Length; i++)
                {
                    double RS = RadPerSample * (i - fft_size / 2);
                    FirOut[i] = FirOut[i].Magnitude * new Complex(Math.Cos(RS), Math.Sin(RS));
                }
            }
            else if (filt == Filter.filterType.NOTCH)
            {
                // The notch is centred on cut: with cut 171 and bandEnd 17.07 this gives notch_s
                // 162, notch_e 180 and end 171, and 17 bins starting at bin 162 are cleared.
                var notch_s = (int)Math.Round(cut - bandEnd / 2.0);
                var notch_e = (int)Math.Round(cut + bandEnd / 2.0);

                var end = (int)(((notch_s - notch_e) / 2.0) + notch_e);
                FirOut.Clear(notch_s, Math.Max(1, (int)Math.Round(bandEnd)));


                // The phase ramp runs from bin 0 to end measured from bin 0, and from fft_size/2
                // down to end measured from the middle bin, so bin end gets both and ends with the
                // second value.
                for (int i = 0; i <= end; i++)
                {
                    double RS = RadPerSample * i;
                    FirOut[i] = FirOut[i].Magnitude * new Complex(Math.Cos(RS), Math.Sin(RS));
                }

                for (int i = fft_size / 2; i >= end; i--)
                {
                    double RS = RadPerSample * (i - fft_size / 2);
                    FirOut[i] = FirOut[i].Magnitude * new Complex(Math.Cos(RS), Math.Sin(RS));
                }
            }


        }

        /// <summary>
        /// Band-pass from cutHi to cutLow: band = cutLow - cutHi, so 300 and 3000 give a 2700 Hz
        /// band starting at 300 Hz. No cancel event is passed, so this call cannot be aborted.
        /// </summary>
        public static bool BothFilter(ref double[] L, int freq, int cutLow, int cutHi)
        {
            return LPFilterTest(L, freq, cutHi,
                cutLow - cutHi, 0, Filter.filterType.BAND_PASS,
                settings.filterType == 1);
        }

        /// <summary>
        /// High-pass with a transition band of zero passed to GetFilterNew.
        /// </summary>
        public static bool HPFilter(ref double[] L, int freq, int cutoff, ManualResetEvent evCancel = null)
        {
            return LPFilterTest(L, freq, cutoff, 0, 0, Filter.filterType.HIGH_PASS,
                settings.filterType == 1, evCancel);
        }

        /// <summary>
        /// An NAudio biquad notch; every sample passes through float and back to double, and the
        /// filter keeps its state from one sample to the next across the loop.
        /// </summary>
        public static bool NotchFilter(ref double[] L, int freq, double center, double q)
        {
            var filter = BiQuadFilter.NotchFilter(freq, (float)center, (float)q);

            for (var n = 0; n < L.Length; n++)
            {
                L[n] = filter.Transform((float)L[n]);
            }

            return true;
        }

        public static bool PeakFilter(ref double[] L, int freq, double center, double q, double db)
        {
            // Converts q into an octave bandwidth and then into Hz around the centre, doubled. The
            // notch FIR below uses this width, with the band at db instead of a full cut.
            double Q = ((2 * q * q) + 1) / 2 / q / q;
            // ln(Q + sqrt(Q*Q - 1)) is acosh(Q); for q = 1.41, Q is about 1.2515 and BW about
            // 1.003 octaves, so a 1000 Hz centre becomes about 2006 Hz after the next step.
            double BW = Math.Log(Q + Math.Sqrt(Q * Q - 1)) / Math.Log(2);

            BW = center * BW * 2;

            // The design length is capped at a quarter of the signal: 8192 with 20000 samples
            // becomes 5000.
            var fft_size = settings.LowPassSize;
            if (fft_size > L.Length / 4)
                fft_size = L.Length / 4;

            // The notch depth is the linear gain for db: -6 dB gives about 0.501, and 0 dB gives
            // 1, which leaves the band unchanged.
            FilterWithFIR(GetFilterNew(freq, center, BW, Filter.filterType.NOTCH,
                true, fft_size, evCancel, Math.Pow(10, db / 20)), L, evCancel);
            
            return true;
        }

        /// <summary>
        /// Both generators are static and shared by every dither method, so each call continues
        /// their sequences.
        /// </summary>
        static RandomGenerator2 rand = new RandomGenerator2();
        static RandomGenerator2 rand1 = new RandomGenerator2();

        /// <summary>
        /// Adds the difference of two random draws to each scaled sample and rounds it; for 16 bits
        /// the sample is multiplied by 32766, rounded, and divided by 32768.
        /// </summary>
        public static bool AddTDPFDither(ref double[] L, int bits)
        {
            if (L == null)
                return false;
            double fScale = Math.Pow(2, bits - 1) - 2;
            for (int i = 0; i < L.Length; i++)
            {
                double fDither = (rand.GetNextDouble() - rand1.GetNextDouble());
                L[i] = Math.Round(L[i] * fScale + fDither) / (fScale + 2);
            }
            return true;
        }

        /// <summary>
        /// Holds the previous raw dither value; it is reset at the start of each call, so nothing
        /// carries over from one buffer to the next.
        /// </summary>
        static double previous_dither = 0;

        public static bool AddShapedDither(ref double[] L, int bits)
        {
            if (L == null)
                return false;
            double fScale = Math.Pow(2, bits - 1) - 2;
            previous_dither = 0;
            for (int i = 0; i < L.Length; i++)
            {
                double fRaw = (rand.GetNextDouble() - rand1.GetNextDouble());
                // Each dither value has the previous raw value subtracted, a first-order high-pass
                // on the noise before it is added to the sample.
                double fDither = fRaw - previous_dither;
                previous_dither = fRaw;

                L[i] = Math.Round(L[i] * fScale + fDither) / (fScale + 2);
                
            }
            return true;
        }
        /// <summary>
        /// Ring buffer holding the last HP192FILTER_TAP_NUM inputs; last_index is the slot the next
        /// input will overwrite.
        /// </summary>
        public class HP192Filter
        {
            public uint last_index;
            public double[] history = new double[HP192FILTER_TAP_NUM];
        }

        /// <summary>
        /// The coefficients are symmetric about the middle tap, which gives the filter a linear
        /// phase.
        /// </summary>
        static double[] filter_taps = new double[]{9.468985480555596e-07,
-2.5596721233427985e-06,
3.3834610975987237e-06,
-2.921865070499246e-06,
6.410738047282003e-08,
8.918856829300624e-06,
-3.488678913784157e-05,
0.0001034653544595007,
-0.0002635812093330142,
0.000588347642712767,
-0.0011514100413929883,
0.0019582559687209254,
-0.0028248394951353147,
0.0032348600155464417,
-0.002266423598674178,
-0.0012741430781141579,
0.008393497248826876,
-0.01914122034967519,
0.03177092805749367,
-0.04229580580480042,
0.04494647676788585,
-0.033774223642968317,
0.005092132808301693,
0.04015247581184304,
-0.09526507872154746,
0.14883207170838342,
-0.18789415523421824,
0.20221084958832097,
-0.18789415523421824,
0.14883207170838342,
-0.09526507872154746,
0.04015247581184304,
0.005092132808301693,
-0.033774223642968317,
0.04494647676788585,
-0.04229580580480042,
0.03177092805749367,
-0.01914122034967519,
0.008393497248826876,
-0.0012741430781141579,
-0.002266423598674178,
0.0032348600155464417,
-0.0028248394951353147,
0.0019582559687209254,
-0.0011514100413929883,
0.000588347642712767,
-0.0002635812093330142,
0.0001034653544595007,
-3.488678913784157e-05,
8.918856829300624e-06,
6.410738047282003e-08,
-2.921865070499246e-06,
3.3834610975987237e-06,
-2.5596721233427985e-06,
9.468985480555596e-07} ;

        /// <summary>
        /// Static initializers run in textual order, so this must stay below filter_taps; moved
        /// above it, it would read a null array while the type is being initialized.
        /// </summary>
        static uint HP192FILTER_TAP_NUM = (uint)filter_taps.Length;

        /// <summary>
        /// Zeroes the history and restarts writing at slot 0, so a reused filter has no memory of
        /// earlier input.
        /// </summary>
        static void HP192Filter_init(ref HP192Filter f)
        {
            uint i;
            for (i = 0; i < HP192FILTER_TAP_NUM; ++i)
                f.history[i] = 0;
            f.last_index = 0;
        }

        /// <summary>
        /// Stores the input at last_index and advances it, wrapping to 0 at the tap count, so
        /// last_index always points at the oldest sample.
        /// </summary>
        static void HP192Filter_put(ref HP192Filter f, double input) {
          
          f.history[f.last_index++] = input;
          if (f.last_index == HP192FILTER_TAP_NUM)
            f.last_index = 0;
        }

        /// <summary>
        /// Walks backwards from the newest sample, so filter_taps[0] multiplies the newest input;
        /// when last_index is 0 the first sample read is in the last slot.
        /// </summary>
        static double HP192Filter_get(ref HP192Filter f) {
          double acc = 0.0;

          uint index = f.last_index;

          uint i;

          for (i = 0; i < HP192FILTER_TAP_NUM; ++i)
          {
              if (index == 0)
                  index = HP192FILTER_TAP_NUM - 1;
              else
                  index--;

            acc += f.history[index] * filter_taps[i];
          }

          return acc;
        }

        /// <summary>
        /// Passes each random value through the same tap set three times in cascade before adding
        /// it, like the other dithers, with the same scale and rounding.
        /// </summary>
        public static bool AddShapedDitherHP(ref double[] L, int bits)
        {
            if (L == null)
                return false;

            double fScale = Math.Pow(2, bits - 1) - 2;
            
            var f0 = new HP192Filter();
            var f1 = new HP192Filter();
            var f2 = new HP192Filter();

            HP192Filter_init(ref f0);
            HP192Filter_init(ref f1);
            HP192Filter_init(ref f2);

            previous_dither = 0;
            for (int i = 0; i < L.Length; i++)
            {
                double fDither = (rand.GetNextDouble() - rand1.GetNextDouble());

                HP192Filter_put(ref f0, fDither);
                fDither = HP192Filter_get(ref f0);

                HP192Filter_put(ref f1, fDither);
                fDither = HP192Filter_get(ref f1);

                HP192Filter_put(ref f2, fDither);
                fDither = HP192Filter_get(ref f2);
                L[i] = Math.Round(L[i] * fScale + fDither) / (fScale + 2);
            }

            return true;
        }

        /// <summary>
        /// Returns 2 * center / q; a 1000 Hz centre with q = 2 gives 1000.
        /// </summary>
        public static double QtoHz(double center, double q)
        {
            return 2 * center / q;
        }

        /// <summary>
        /// STFT band removal: windowed blocks are transformed, bins from up to to-1 are multiplied
        /// by 1e-12, and the blocks are inverted and overlap-added back; from and to are bin
        /// indices, where bin = Hz * fft_size / freq, and to must not pass fft_size/2 + 1.
        /// </summary>
        public static void RemoverFrequencyRange(double[] Signal, int freq, int from, int to, int fft_size, ManualResetEvent evCancel = null)
        {

            int i;
            int outputBlockSize = fft_size;
            int inputBlockSize = fft_size;
            // Room for the signal plus the leading offset and the tails of the last frames.
            double[] fftBuffer = new double[Signal.Length + outputBlockSize + fft_size * 3];
            double[] win = settings.GetFFTWindow(fft_size, settings.LowPassWindow);

            double cola = settings.FFTFilterCOLA(settings.LowPassWindow, inputBlockSize);
            var stepSize = (int)(inputBlockSize / cola);
            var finalNormalizationFactor = settings.FFTWindowFactor(settings.LowPassWindow, inputBlockSize);

            var last_frame = fft_size;

            using (var timeDomainBuffer = new FFTW.NET.FftwArrayDouble(new[] { fft_size }))
            using (var frequencyDomainBuffer = new FFTW.NET.FftwArrayComplex(new[] { fft_size / 2 + 1 }))
            using (var plan = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer, frequencyDomainBuffer, FFTW.NET.DftDirection.Forwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            using (var ifft = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer, frequencyDomainBuffer, FFTW.NET.DftDirection.Backwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            {
                // Frames start one full window before the signal, so the first frame holds only
                // zeros and every sample is covered by the same number of overlapping windows.
                for (int frame = -last_frame; frame < Signal.Length + last_frame; frame += stepSize)
                {
                    CheckAbort(evCancel);

                    var take = Math.Min(inputBlockSize, Signal.Length - frame);
                    if (take < 0)
                        take = 0;

                    if (frame < 0)
                    {
                        int ff = 0, k = frame;
                        for (i = 0; i < take; i++)
                        {
                            if (k < 0)
                                timeDomainBuffer[ff] = 0;
                            else
                                timeDomainBuffer[ff] = Signal[k] * win[i];

                            k++;
                            ff++;
                        }
                    }
                    else
                    {
                        for (i = 0; i < take; i++)
                        {
                            timeDomainBuffer[i] = Signal[i + frame] * win[i];
                        }
                    }
                    
                    EnumerableExtensionsEx.Clear(timeDomainBuffer, take, timeDomainBuffer.Length - take);

                    plan.Execute();

                    CheckAbort(evCancel);

                    for (i = from; i < to; i++)
                    {
                        frequencyDomainBuffer[i] = frequencyDomainBuffer[i] * 0.000000000001;
                    }

                    ifft.Execute();

                    // The whole windowed and filtered block is added back, so neighbouring frames
                    // sum into the result.
                    for (i = 0; i < timeDomainBuffer.Length; i++)
                    {
                        // The write position is offset by last_frame so the negative frame of the
                        // leading frames maps to index 0 or later.
                        fftBuffer[i + frame + last_frame] += timeDomainBuffer[i];    // Add overlaps
                    }
                }
                for (i = 0; i < Signal.Length; i++)
                {
                    // Skips the leading offset and undoes the window factor, the COLA overlap and
                    // the unnormalized inverse transform.
                    Signal[i] = fftBuffer[i + last_frame] * finalNormalizationFactor / cola / fft_size;
                }

                return;
            }
        }

        /// <summary>
        /// Upsamples by zero-padding spectra: each windowed input block of nTaps samples is
        /// transformed, its spectrum is copied into a larger array with zeros above, and inverting
        /// at outputBlockSize yields upsampleFactor times as many samples.
        /// </summary>
        public static unsafe double[] Upsample(ref double[] L1, int freq, int upsampleFactor, out int upoffset, bool filter = false)
        {
            // A factor of 1 returns the same array with no offset.
            if (upsampleFactor == 1)
            {                
                upoffset = 0;
                return L1;
            }

            int i;
            int srcRate = freq;
            int dstRate = freq * upsampleFactor;

            // Because dstRate is a multiple of srcRate the gcd is srcRate, so the sizes start at 1
            // and upsampleFactor.
            var gcd = MathNet.Numerics.Euclid.GreatestCommonDivisor(srcRate, dstRate);
            double cola = settings.FFTFilterCOLA(settings.ResamplingWindow, 65536);

            int inputFFTSize = srcRate / (int)gcd;
            int outputFFTSize = dstRate / (int)gcd;
            
            // Both sizes are doubled together until the input reaches 65536, which keeps the ratio
            // exact; a factor of 4 gives 65536 in and 262144 out.
            while (inputFFTSize < 65536)
            {
                inputFFTSize *= 2;
                outputFFTSize *= 2;
            }
            int nTaps = inputFFTSize;
            int outputBlockSize = outputFFTSize;
            
            double[] fftBuffer = new double[(int)Math.Ceiling((double)L1.Length * dstRate / srcRate) + outputBlockSize * 4];
            double[] fWin = settings.GetFFTWindow(nTaps, settings.ResamplingWindow);

            var finalNormalizationFactor = settings.FFTWindowFactor(settings.ResamplingWindow, nTaps);

            var inputBlockSize = nTaps;
            // The input advances by nTaps/cola samples per frame, and the output by
            // outputBlockSize/cola.
            var FIRStepSize = (int)(nTaps / cola);
            
            var last_frame = nTaps;
            var last_ptr = 0;
            // The first frame starts nTaps samples before the signal, so the output is preceded by
            // outputBlockSize samples of lead-in; callers use upoffset to skip them.
            upoffset = outputBlockSize;
            using (var timeDomainBuffer = new FFTW.NET.AlignedArray<double>(32, new[] { nTaps }))
            using (var frequencyDomainBuffer = new FFTW.NET.AlignedArray<Complex>(32, new[] { nTaps / 2 + 1 }))
            using (var frequencyDomainBuffer2 = new FFTW.NET.AlignedArray<Complex>(32, new[] { outputBlockSize / 2 + 1 }))
            using (var timeDomainBuffer2 = new FFTW.NET.AlignedArray<double>(32, new[] { outputBlockSize }))
            using (var plan = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer, frequencyDomainBuffer, FFTW.NET.DftDirection.Forwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            using (var ifft = FFTW.NET.FftwPlanRC.Create(timeDomainBuffer2, frequencyDomainBuffer2, FFTW.NET.DftDirection.Backwards, FFTW.NET.PlannerFlags.Measure, Environment.ProcessorCount))
            {
                var tap = (double*)timeDomainBuffer.Pointer;
                var fap = (Complex*)frequencyDomainBuffer.Pointer;

                var tap2 = (double*)timeDomainBuffer2.Pointer;
                var fap2 = (Complex*)frequencyDomainBuffer2.Pointer;

                int frameNo = 1;
                for (int frame = -last_frame; frame < L1.Length; frame += FIRStepSize)
                {
                    var take = Math.Min(inputBlockSize, L1.Length - frame);

                    if (frame < 0)
                    {
                        int ff = 0, k = frame;
                        for (i = 0; i < take; i++)
                        {
                            if (k < 0)
                                tap[ff] = 0;
                            else
                                tap[ff] = L1[k] * fWin[i];
                                
                            k++;
                            ff++;
                        }
                    }
                    else
                    {
                        for (i = 0; i < take; i++)
                        {
                            tap[i] = L1[i + frame] * fWin[i];
                        }
                    }
                    
                    for (i = take; i < timeDomainBuffer.Length; i++)
                    {
                        tap[i] = 0;
                    }

                    plan.Execute();

                    // Copies all nTaps/2 + 1 input bins into the start of the larger spectrum; the
                    // destination size limits the copy.
                    Buffer.MemoryCopy(fap, fap2, (long)frequencyDomainBuffer2.Length * sizeof(Complex), (long)frequencyDomainBuffer.Length * sizeof(Complex));

                    // Zeroing the bins above the input's range is what interpolates the new
                    // samples rather than adding new frequency content.
                    for (i = frequencyDomainBuffer.Length; i < frequencyDomainBuffer2.Length; i++)
                    {
                        fap2[i] = 0;
                    }

                    ifft.Execute();

                    // Only take * upsampleFactor output samples are added, so the inverse output
                    // beyond the block's real input is dropped.
                    for (i = 0; i < take * upsampleFactor; i++)
                    {
                        fftBuffer[last_ptr + i] += tap2[i];    // Add overlaps
                    }

                    // The output position is computed from frameNo rather than summed step by
                    // step, so rounding of outputBlockSize/cola does not build up.
                    last_ptr = (int)((double)outputBlockSize * frameNo / cola);
                    frameNo++;
                }
            }

            for (i = 0; i < fftBuffer.Length; i++)
            {
                // Dividing by nTaps removes the forward transform's gain; the window factor and
                // COLA undo the overlapping windows.
                fftBuffer[i] = fftBuffer[i] * finalNormalizationFactor / cola / nTaps;
            }

            // The optional low-pass runs at the new rate with its edge 250 Hz under the old
            // Nyquist, for example 21800 Hz for 44100 Hz input.
            if (filter)
                LPFilter(ref fftBuffer, dstRate, srcRate / 2 - 250, 500, 1e-260, evCancel);

            return fftBuffer;
        }

        /// <summary>
        /// Places each input sample every upsampleFactor positions with zeros between them,
        /// multiplied by the factor, then low-passes at the old Nyquist; a factor of 4 with 3
        /// samples fills positions 0, 4 and 8 of a 12-sample buffer.
        /// </summary>
        public static double[] UpsampleSampleAndHold(ref double[] L1, int freq, int upsampleFactor, out int upoffset, bool filter = false)
        {
            // A factor of 0 returns the same array with no offset.
            if (upsampleFactor == 0)
            {                              
                upoffset = 0;
                return L1;
            }

            int srcRate = freq;
            int dstRate = freq * upsampleFactor;
            
            double[] fftBuffer = new double[(int)Math.Ceiling((double)L1.Length * dstRate / srcRate)];

            int count = 0;
            for (int frame = 0; frame < L1.Length; frame++)
            {
                // The multiplication by upsampleFactor makes up for the level lost when zeros are
                // inserted between samples.
                fftBuffer[count] = L1[frame] * upsampleFactor;

                count += upsampleFactor;
            }

            upoffset = 0;
            
            LPFilter(ref fftBuffer, dstRate, srcRate / 2, 500, 1e-260, evCancel);
            
            return fftBuffer;
        }

        /// <summary>
        /// All four LogHash overloads have empty bodies, so the calls to them have no effect.
        /// </summary>
        private static void LogHash(string s, FFTW.NET.FftwArrayDouble arr)
        {
        }

        private static void LogHash(string s, FFTW.NET.FftwArrayComplex arr)
        {
        }

        private static void LogHash(string s, double[] arr)
        {
        }

        private static void LogHash(string s, Complex[] arr)
        {
        }
    }
}
