/*
 * Filters a signal with a fixed FIR kernel by FFT convolution with overlap-add, using FFTW plans
 * over 32-byte aligned buffers. Init transforms the kernel once into pinOutFir, after disposing
 * any earlier buffers. It then builds forward and backward plans that share pinSigInR and
 * pinOutSig. Each FilterData call transforms one block, multiplies it by the kernel spectrum,
 * transforms back and adds the tail kept in real_out from the previous block; a call starting past
 * the input's end flushes that tail.
 */
using System;
using System.Linq;
using System.IO;
using NAudio.Wave;

using MathNet.Numerics;
using System.Numerics;

using FFTW.NET;

namespace Wave
{
    public class FIR : IDisposable
    {
        Complex[] FirOut;
        Complex[] SigOutCS;
        
        double[] SigInR;
        double[] firInR;
        double[] window;
        /// <summary>
        /// Unscaled overlap tail carried between FilterData calls; values are divided by fft_size
        /// only when written out.
        /// </summary>
        double[] real_out;
        int fft_size;
        int step;
        int signal_offset;

        AlignedArray<double> pinSigInR;
        AlignedArray<Complex> pinOutSig;
        AlignedArray<Complex> pinOutFir;
        FftwPlanRC fftSig, fftInv;
        bool disposed;

        public FIR(double[] fir, int size, int sampleRate)
        {
            Init(fir, size, sampleRate);
        }

        public void Init(double[] fir, int size, int sampleRate)
        {
            Uninitialize();

            fft_size = StatsHelper.powerof2(size + fir.Length);

            // A real FFT of fft_size points has fft_size/2+1 bins, e.g. 1025 for 2048.
            FirOut = new Complex[fft_size / 2 + 1];
            SigOutCS = new Complex[fft_size / 2 + 1];
            SigInR = new double[fft_size];
            firInR = new double[fft_size];
            window = MathNet.Numerics.Window.Hann(fft_size / 2);
            real_out = new double[fft_size];

            step = size;

            pinSigInR = new AlignedArray<double>(32, fft_size);
            pinOutSig = new AlignedArray<Complex>(32, fft_size / 2 + 1);

            fftSig = FftwPlanRC.Create(pinSigInR, pinOutSig, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount);
            // The backward plan writes its real result back into pinSigInR, overwriting the block
            // input.
            fftInv = FftwPlanRC.Create(pinSigInR, pinOutSig, DftDirection.Backwards, PlannerFlags.Default, Environment.ProcessorCount);

            pinOutFir = new AlignedArray<Complex>(32, fft_size / 2 + 1);
            using (var pinIn = new PinnedArray<double>(firInR))
            {
                using (var fft = FftwPlanRC.Create(pinIn, pinOutFir, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
                {
                    // Copied after the plan is created, so any writes made while planning do not
                    // clobber the kernel; the rest of firInR stays zero as padding.
                    Array.Copy(fir, firInR, fir.Length);
                    fft.Execute();
                }
            }

            signal_offset = step;
        }

        public unsafe void FilterData(ref double[] arr, int start, int sz, ref double[] out_arr, int out_idx)
        {
            if (start >= arr.Length)
            {
                // Flush: emits sz/2 samples of the stored tail without reading new input.
                for (int k = 0; k < sz / 2; k++)
                {
                    out_arr[out_idx + k] = real_out[k] / fft_size;
                }
                return;
            }

            double* p_r = (double*)pinSigInR.Pointer;
            Complex* p_r2 = (Complex*)pinOutSig.Pointer;
            Complex* p_f = (Complex*)pinOutFir.Pointer;

            int per = Math.Min(sz, (arr.Length - start));

            for (int i = 0; i < per; i++)
            {
                p_r[i] = arr[i + start];
            }

            for (int i = per; i < SigInR.Length; i++)
            {
                p_r[i] = 0;
            }

            fftSig.Execute();

            for (int i = 0; i < SigOutCS.Length; i++)
            {
                p_r2[i] = p_r2[i] * p_f[i];
            }

            fftInv.Execute();


            for (int i = 0; i < per; i++)
            {
                // A negative out_idx drops the first outputs, e.g. out_idx -3 skips samples 0 to
                // 2.
                if (out_idx + i >= 0)
                {
                    // FFTW transforms are unnormalized, so a forward plus backward pass scales by
                    // fft_size.
                    out_arr[out_idx + i] = (real_out[i] + p_r[i]) / fft_size;
                }
            }

            // Shift the unused tail left by step samples and add this block's tail, ready for the
            // next block.
            for (int i = step, j = 0; i < (real_out.Length); i++, j++)
            {
                real_out[j] = real_out[i] + p_r[i];
                real_out[i] = 0;
            }

            signal_offset = 0;

        }

        public void Uninitialize()
        {
            if (pinSigInR != null) pinSigInR.Dispose();
            if (pinOutSig != null) pinOutSig.Dispose();
            if (pinOutFir != null) pinOutFir.Dispose();
            if (fftSig != null) fftSig.Dispose();
            if (fftInv != null) fftInv.Dispose();
        }

        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Uninitialize();
                }

                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
