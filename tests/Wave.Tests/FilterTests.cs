using System;
using System.Linq;
using Wave;
using Xunit;

namespace Wave.Tests
{
    public class FilterTests
    {
        const int Rate = 48000;
        const int Cutoff = Rate / 4;

        static double[] Tone(double f, int length)
        {
            return Enumerable.Range(0, length).Select(i => Math.Sin(2 * Math.PI * f * i / Rate)).ToArray();
        }

        // The tone's amplitude over one second from the middle of x, a whole number of cycles for
        // the tones used here.
        static double Amplitude(double[] x, double f)
        {
            int from = (x.Length - Rate) / 2;
            double re = 0, im = 0;
            for (int i = from; i < from + Rate; i++)
            {
                re += x[i] * Math.Cos(2 * Math.PI * f * i / Rate);
                im += x[i] * Math.Sin(2 * Math.PI * f * i / Rate);
            }
            return 2 * Math.Sqrt(re * re + im * im) / Rate;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FilterKeepsOneSideOfTheCutoffAndRemovesTheOther(bool highPass)
        {
            AudioTools.settings = new WaveSettings();
            double below = 11000, above = 13000;
            var low = Tone(below, 1 << 17);
            var high = Tone(above, 1 << 17);

            if (highPass)
            {
                AudioTools.HPFilter(ref low, Rate, Cutoff);
                AudioTools.HPFilter(ref high, Rate, Cutoff);
            }
            else
            {
                AudioTools.LPFilter(ref low, Rate, Cutoff);
                AudioTools.LPFilter(ref high, Rate, Cutoff);
            }

            double kept = highPass ? Amplitude(high, above) : Amplitude(low, below);
            double removed = highPass ? Amplitude(low, below) : Amplitude(high, above);
            // The design asks for a 1e-100 ripple, so the removed tone must go far below 60 dB:
            // 120 dB also fails a filter left without its Kaiser window (-79 and -89 dB here).
            Assert.InRange(kept, 0.999, 1.001);
            Assert.True(removed < 1e-6, $"removed tone at {20 * Math.Log10(removed):F1} dB");
        }

        [Fact]
        public void NotchCutsAndPeakBoostsTheirCentre()
        {
            AudioTools.settings = new WaveSettings();
            // A 200 Hz wide notch at 3000 Hz: the response of the taps at 3000 Hz.
            var fir = AudioTools.GetLowPassFilter(Rate, 3000, 200, Filter.filterType.NOTCH, true, 8192, null);
            double re = 0, im = 0;
            for (int i = 0; i < fir.Length; i++)
            {
                re += fir[i] * Math.Cos(2 * Math.PI * 3000 * i / Rate);
                im += fir[i] * Math.Sin(2 * Math.PI * 3000 * i / Rate);
            }
            Assert.True(Math.Sqrt(re * re + im * im) < 0.01);

            // +6 dB at 1000 Hz doubles a tone there and leaves one at 5000 Hz alone.
            var centre = Tone(1000, 1 << 17);
            var far = Tone(5000, 1 << 17);
            AudioTools.PeakFilter(ref centre, Rate, 1000, 1, 20 * Math.Log10(2));
            AudioTools.PeakFilter(ref far, Rate, 1000, 1, 20 * Math.Log10(2));
            Assert.InRange(Amplitude(centre, 1000), 1.99, 2.01);
            Assert.InRange(Amplitude(far, 5000), 0.99, 1.01);
        }

        [Fact]
        public void ShapedDitherStaysWithinTwoSteps()
        {
            var L = new double[100000];
            AudioTools.AddShapedDither(ref L, 16);
            // The difference of two dither values of under one step each.
            Assert.True(L.Max(x => Math.Abs(x)) * 32768 <= 2);
        }

        [Fact]
        public void HannFramesOverlapAddFlatAtTheirCola()
        {
            var settings = new WaveSettings();
            int size = 4096;
            var window = settings.GetFFTWindow(size, "Hann", true);
            int hop = (int)(size / settings.FFTWindowCOLA("Hann"));
            var sum = new double[size * 4];

            for (int start = 0; start + size <= sum.Length; start += hop)
                for (int i = 0; i < size; i++)
                    sum[start + i] += window[i];

            // Past the first frame every sample is covered fully; the window factor over the COLA
            // brings the sum back to 1.
            double scale = settings.FFTWindowFactor("Hann", size) / settings.FFTWindowCOLA("Hann");
            for (int i = size; i < sum.Length - size; i++)
                Assert.Equal(1.0, sum[i] * scale, 1e-12);
        }

        [Theory]
        [InlineData(255)]
        [InlineData(256)]
        public void ChebyshevWindowDirectAndByFftAgree(int size)
        {
            var direct = Filter.createChebyshevWindow(size, 100);
            var fft = Filter.createChebyshevFFT(size, 100);

            Assert.Equal(1.0, direct.Max(), 1e-12);
            for (int i = 0; i < size; i++)
                Assert.Equal(direct[i], fft[i], 1e-12);
        }
    }
}
