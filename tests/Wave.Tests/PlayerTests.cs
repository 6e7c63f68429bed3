/*
 * Checks the blind A/B blender and the single-signal provider by reading from them directly, with
 * no output device. The blender test feeds all ones against all zeros, so each output sample shows
 * which signal is playing.
 */
using System.Linq;
using NAudio.Wave;
using Xunit;

namespace Wave.Tests
{
    public class PlayerTests
    {
        [Fact]
        public void BlindABCrossfadesFromOneSignalToTheOtherAtTheSwap()
        {
            // A rate of 1000 makes a second exactly 1000 samples.
            int rate = 1000;
            var a = Enumerable.Repeat(1.0, 10 * rate).ToArray();
            var b = new double[10 * rate];
            var volume = new[] { 1.0 };
            var ab = new TwoWaveProvider(rate, 1, 0, ref a, ref b, ref volume, 0, BlendType.Right1);
            var buffer = new float[5 * rate];
            ab.Read(buffer, 0, buffer.Length);
            // The swap comes after four seconds and fades over a fifth of a second.
            Assert.Equal(1, buffer[3 * rate]);
            // 100 ms into the 200 ms fade, the output must lie between the two levels.
            Assert.InRange(buffer[4 * rate + rate / 10], 0.2, 0.8);
            Assert.Equal(0, buffer[4 * rate + rate / 2]);

            // A new rate given to SetNewParams sets the swap period.
            var half = new TwoWaveProvider(rate, 1, 0, ref a, ref b, ref volume, 0, BlendType.Right1);
            double one = 1;
            // A rate of 500 puts the swap after 2000 samples, and the fade is done by 2500.
            half.SetNewParams(rate / 2, 1, ref one, 1);
            half.Read(buffer, 0, buffer.Length);
            Assert.Equal(0, buffer[2 * rate + rate / 2]);
        }

        [Fact]
        public void SeekCrossfadesIntoTheNewPlaceEvenNearTheEnd()
        {
            var ramp = Enumerable.Range(0, 2000).Select(i => (double)i).ToArray();
            var volume = new[] { 1.0 };
            // At 40 Hz a seek fades over 10 samples.
            var p = new WaveProvider32(40, 1, ref ramp, ref volume, 0, null, null);
            p.Position = 0;
            var bytes = new byte[400];
            p.Read(bytes, 0, bytes.Length);
            p.Position = 1000 * 4;
            p.Read(bytes, 0, bytes.Length);
            // Position counts bytes, four per float. Sample 50 after seeking to 1000 is past the
            // 10-sample fade, so it reads 1050.
            Assert.Equal(1050, new WaveBuffer(bytes).FloatBuffer[50]);

            p.Position = 1998 * 4;
            // Only 2 samples remain, yet 10 floats come back, so the read must run the full fade
            // before stopping.
            Assert.Equal(10 * 4, p.Read(bytes, 0, bytes.Length));
            Assert.True(p.IsStopped);
        }
    }
}
