// Stand-in for NAudio.Asio's AsioOut: one stand-in driver that consumes the provider at
// real-time pace and discards the samples.
using System;

namespace NAudio.Wave
{
    public class AsioOut : IWavePlayer
    {
        private const string DriverName = "Stand-in ASIO driver";

        private readonly StandInPlayback playback = new StandInPlayback("AsioOut");

        public AsioOut(string driverName)
        {
            if (driverName != DriverName)
            {
                throw new ArgumentException("ASIO driver not found: " + driverName, nameof(driverName));
            }
            playback.Stopped += (s, e) => PlaybackStopped?.Invoke(this, e);
        }

        /// <summary>
        /// Gives only the one fixed name this stub accepts, unlike NAudio, which lists the ASIO
        /// drivers installed on the machine.
        /// </summary>
        public static string[] GetDriverNames()
        {
            return new[] { DriverName };
        }

        /// <summary>Kept only, as the samples are discarded.</summary>
        public float Volume { get; set; } = 1.0f;

        public WaveFormat OutputWaveFormat => playback.Provider?.WaveFormat;

        public PlaybackState PlaybackState => playback.State;

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public void Init(IWaveProvider waveProvider) => playback.Init(waveProvider);

        public void Play() => playback.Play();

        public void Pause() => playback.Pause();

        public void Stop() => playback.Stop();

        public void Dispose() => playback.Stop();
    }
}
