// Stand-in for NAudio.WinMM's WaveOut and WaveOutCapabilities: one stand-in device (number 0,
// and -1, the mapper, giving the same device) that consumes the provider at real-time pace and
// discards the samples.
using System;

namespace NAudio.Wave
{
    public struct WaveOutCapabilities
    {
        public WaveOutCapabilities(string productName, Guid productGuid)
        {
            ProductName = productName;
            ProductGuid = productGuid;
        }

        public string ProductName { get; }
        public Guid ProductGuid { get; }
    }

    public class WaveOut : IWavePlayer
    {
        private static readonly WaveOutCapabilities Device =
            new WaveOutCapabilities("Stand-in WaveOut device", new Guid("5a7e0f1c-0000-4000-8000-000000000001"));

        private readonly StandInPlayback playback = new StandInPlayback("WaveOut");

        public WaveOut()
        {
            playback.Stopped += (s, e) => PlaybackStopped?.Invoke(this, e);
        }

        public WaveOut(WaveCallbackInfo callbackInfo) : this()
        {
        }

        public static int DeviceCount => 1;

        /// <summary>Device -1 (the mapper) and 0 are the stand-in device.</summary>
        public static WaveOutCapabilities GetCapabilities(int devNumber)
        {
            if (devNumber < -1 || devNumber >= DeviceCount)
            {
                throw new ArgumentOutOfRangeException(nameof(devNumber), "No such WaveOut device");
            }
            return Device;
        }

        public int DeviceNumber { get; set; } = -1;

        /// <summary>0..1; kept only, as the samples are discarded.</summary>
        public float Volume { get; set; } = 1.0f;

        public WaveFormat OutputWaveFormat => playback.Provider?.WaveFormat;

        public PlaybackState PlaybackState => playback.State;

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public void Init(IWaveProvider waveProvider)
        {
            GetCapabilities(DeviceNumber);
            playback.Init(waveProvider);
        }

        public void Play() => playback.Play();

        public void Pause() => playback.Pause();

        public void Stop() => playback.Stop();

        public void Dispose() => playback.Stop();
    }
}
