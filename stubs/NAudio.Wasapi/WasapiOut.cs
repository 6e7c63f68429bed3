// Stand-in for NAudio.Wasapi's WasapiOut: plays to the stand-in endpoint, which consumes the
// provider at real-time pace and discards the samples. useEventSync and latency are accepted and
// not used.
using System;
using NAudio.CoreAudioApi;

namespace NAudio.Wave
{
    public class WasapiOut : IWavePlayer
    {
        private readonly MMDevice device;
        private readonly AudioClientShareMode shareMode;
        private readonly StandInPlayback playback = new StandInPlayback("WasapiOut");

        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
        {
            this.device = device ?? throw new ArgumentNullException(nameof(device));
            this.shareMode = shareMode;
            OutputWaveFormat = device.AudioClient.MixFormat;
            playback.Stopped += (s, e) => PlaybackStopped?.Invoke(this, e);
        }

        /// <summary>The device's mix format until Init succeeds, then the provider's format.</summary>
        public WaveFormat OutputWaveFormat { get; private set; }

        public PlaybackState PlaybackState => playback.State;

        /// <summary>Kept only, as the samples are discarded.</summary>
        public float Volume { get; set; } = 1.0f;

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        /// <summary>Throws ArgumentException when the endpoint does not take the provider's format.</summary>
        public void Init(IWaveProvider waveProvider)
        {
            if (waveProvider == null)
            {
                throw new ArgumentNullException(nameof(waveProvider));
            }
            if (!device.AudioClient.IsFormatSupported(shareMode, waveProvider.WaveFormat))
            {
                throw new ArgumentException("Format not supported by " + device.FriendlyName + ": " + waveProvider.WaveFormat, nameof(waveProvider));
            }
            playback.Init(waveProvider);
            OutputWaveFormat = waveProvider.WaveFormat;
        }

        public void Play() => playback.Play();

        public void Pause() => playback.Pause();

        public void Stop() => playback.Stop();

        public void Dispose() => playback.Stop();
    }
}
