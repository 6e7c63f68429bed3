using System.Linq;
using Xunit;

namespace Wave.Tests
{
    public class PlayerTests
    {
        [Fact]
        public void BlindABCrossfadesFromOneSignalToTheOtherAtTheSwap()
        {
            int rate = 1000;
            var a = Enumerable.Repeat(1.0, 10 * rate).ToArray();
            var b = new double[10 * rate];
            var volume = new[] { 1.0 };
            var ab = new TwoWaveProvider(rate, 1, 0, ref a, ref b, ref volume, 0, BlendType.Right1);
            var buffer = new float[5 * rate];
            ab.Read(buffer, 0, buffer.Length);
            // The swap comes after four seconds and fades over a fifth of a second.
            Assert.Equal(1, buffer[3 * rate]);
            Assert.InRange(buffer[4 * rate + rate / 10], 0.2, 0.8);
            Assert.Equal(0, buffer[4 * rate + rate / 2]);
        }
    }
}
