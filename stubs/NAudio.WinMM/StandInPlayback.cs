// Stand-in helper shared by the NAudio.WinMM, NAudio.Asio and NAudio.Wasapi stand-ins (this one
// file is compiled into each of them): there is no sound device, so a background thread reads the
// provider given to Init at the pace of its sample rate and discards the samples.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
    internal sealed class StandInPlayback
    {
        /// <summary>How long Stop waits for the thread when called from another thread.</summary>
        private const int StopWaitMilliseconds = 1000;

        private readonly object sync = new object();
        private readonly string name;
        private IWaveProvider provider;
        private Thread thread;
        private ManualResetEvent stopSignal;
        private volatile PlaybackState state = PlaybackState.Stopped;

        public StandInPlayback(string name)
        {
            this.name = name;
        }

        /// <summary>Raised on the playback thread when it ends, with the exception that ended it, if any.</summary>
        public event EventHandler<StoppedEventArgs> Stopped;

        public PlaybackState State => state;

        public IWaveProvider Provider => provider;

        public void Init(IWaveProvider waveProvider)
        {
            lock (sync)
            {
                if (state != PlaybackState.Stopped)
                {
                    throw new InvalidOperationException("Can't re-initialize during playback");
                }
                provider = waveProvider ?? throw new ArgumentNullException(nameof(waveProvider));
            }
        }

        public void Play()
        {
            lock (sync)
            {
                if (provider == null)
                {
                    throw new InvalidOperationException("Must call Init first");
                }
                if (state == PlaybackState.Paused)
                {
                    state = PlaybackState.Playing;
                    return;
                }
                if (state == PlaybackState.Playing)
                {
                    return;
                }
                var signal = new ManualResetEvent(false);
                stopSignal = signal;
                state = PlaybackState.Playing;
                thread = new Thread(() => Run(provider, signal)) { IsBackground = true, Name = name + " playback" };
                thread.Start();
            }
        }

        public void Pause()
        {
            lock (sync)
            {
                if (state == PlaybackState.Playing)
                {
                    state = PlaybackState.Paused;
                }
            }
        }

        /// <summary>
        /// Signals the thread to end. From another thread it then waits (a bounded time, as the
        /// provider's Read may block) for the thread to finish; from the playback thread itself
        /// (a Read callback calling Stop) it only signals, and the thread ends after that Read.
        /// </summary>
        public void Stop()
        {
            Thread t;
            ManualResetEvent signal;
            lock (sync)
            {
                t = thread;
                signal = stopSignal;
                thread = null;
                stopSignal = null;
                state = PlaybackState.Stopped;
            }
            if (signal == null)
            {
                return;
            }
            signal.Set();
            if (t != Thread.CurrentThread)
            {
                t.Join(StopWaitMilliseconds);
            }
        }

        private void Run(IWaveProvider source, ManualResetEvent signal)
        {
            Exception error = null;
            try
            {
                var format = source.WaveFormat;
                int bytesPerSecond = Math.Max(1, format.AverageBytesPerSecond);
                int blockAlign = Math.Max(1, format.BlockAlign);
                // About 10 ms per block, in whole frames.
                int blockBytes = Math.Max(1, bytesPerSecond / 100 / blockAlign) * blockAlign;
                double blockSeconds = (double)blockBytes / bytesPerSecond;
                var buffer = new byte[blockBytes];
                var clock = Stopwatch.StartNew();
                double played = 0;
                while (!signal.WaitOne(0))
                {
                    if (state == PlaybackState.Paused)
                    {
                        signal.WaitOne(10);
                        clock.Restart();
                        played = 0;
                        continue;
                    }
                    // A short read, or 0 (the caller pausing its provider), plays as silence for
                    // the rest of the block; playback goes on until Stop.
                    source.Read(buffer, 0, blockBytes);
                    played += blockSeconds;
                    int ahead = (int)((played - clock.Elapsed.TotalSeconds) * 1000);
                    if (ahead > 0)
                    {
                        signal.WaitOne(ahead);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            lock (sync)
            {
                // Only the current run sets the state; a run already replaced by Stop/Play leaves it.
                if (stopSignal == signal)
                {
                    state = PlaybackState.Stopped;
                    thread = null;
                    stopSignal = null;
                }
            }
            Stopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }
}
