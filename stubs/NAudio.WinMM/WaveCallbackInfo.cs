// Stand-in for NAudio.WinMM's WaveCallbackInfo: there is no driver to call back, so it only
// records which callback kind the caller asked for.
namespace NAudio.Wave
{
    public class WaveCallbackInfo
    {
        private WaveCallbackInfo()
        {
        }

        public static WaveCallbackInfo FunctionCallback()
        {
            return new WaveCallbackInfo();
        }
    }
}
