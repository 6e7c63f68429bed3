// Stand-in for WaveletStudio's Functions: here only the convolution mode the caller names.
namespace WaveletStudio
{
    public static class Functions
    {
        public enum ConvolutionModeEnum
        {
            /// <summary>
            /// Accepted for the caller's sake; the filters are 8 taps long, so the DWT convolves
            /// directly, which gives the same result.
            /// </summary>
            ManagedFFT
        }
    }
}
