// Stand-in for WaveletStudio's Signal: a plain holder of samples, as Wave's Scaleogram builds it.
namespace WaveletStudio
{
    public class Signal
    {
        public Signal(double[] samples)
        {
            Samples = samples ?? new double[0];
        }

        public double[] Samples { get; set; }
    }
}
