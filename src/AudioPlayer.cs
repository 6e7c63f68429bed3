/*
 * Plays two sample arrays as the left and right channels of one stereo stream on an ASIO, WASAPI
 * or WaveOut device, picked by a bracketed prefix on the driver string. PlayAudio wraps each array
 * in a WaveProvider32, joins the two into one stereo provider and opens the device, all under
 * lock_it. Stop closes the device under the same lock, so a later PlayAudio can open a new one.
 * Position, volume, mute, pause and the distortion and dither callbacks are passed on to both
 * providers. Play, volume, mute and position changes are reported through OnStateChange, including
 * position ticks raised from player1's read thread.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Wave
{
    public class AudioPlayer
    {
        /// <summary>
        /// Tells an OnStateChange listener what changed: Play for start or stop, Volume for volume
        /// or mute, Position for the ticks raised while reading.
        /// </summary>
        public enum PlayerState { Play, Volume, Position };
        /// <summary>
        /// driver is the device name with its prefix removed and size is player1.Length in bytes.
        /// pos is the sample position passed to PlayAudio when PlayAudio reports Play, and the
        /// provider's byte position in every other call.
        /// </summary>
        public delegate void StateChange(object player, string driver, PlayerState newState, bool isPlaying, double vol, long pos, long size);
        public event StateChange OnStateChange;
        /// <summary>
        /// At most one of the three outputs is opened per PlayAudio; PlayAudio treats all three
        /// being null as "nothing open".
        /// </summary>
        private NAudio.Wave.WaveOut waveOut;
        private NAudio.Wave.AsioOut asioOut;
        private NAudio.Wave.WasapiOut wasapiOut;
        /// <summary>
        /// player1 feeds the left output channel and player2 the right; both are replaced on each
        /// PlayAudio that opens a device.
        /// </summary>
        private WaveProvider32 player1;
        private WaveProvider32 player2;
        private WaveSettings settings;

        private Logger log = LogManager.GetCurrentClassLogger();

        private string driver;
        private Func<WaveSettings, int, int, int, long, bool> SampleProvider;

        /// <summary>
        /// The getter reads player1 only and the setter writes both providers. Before PlayAudio has
        /// made them, a set value is dropped and the getter returns null.
        /// </summary>
        public Func<double, int, double> AmplitudeDistortion {
            get
            {
                if (player1 != null)
                {
                    return player1.amplitudeDistortion;
                }
                return null;
            }
            set
            {
                if (player1 != null)
                {
                    player1.amplitudeDistortion = value;
                }
                if (player2 != null)
                {
                    player2.amplitudeDistortion = value;
                }
            }
        }

        /// <summary>
        /// Same pattern as AmplitudeDistortion: read from player1, written to both.
        /// </summary>
        public Func<double, double> Dither
        {
            get
            {
                if (player1 != null)
                {
                    return player1.dither;
                }
                return null;
            }
            set
            {
                if (player1 != null)
                {
                    player1.dither = value;
                }
                if (player2 != null)
                {
                    player2.dither = value;
                }
            }
        }
        /// <summary>
        /// Touches only player2, so after Dither has set both, this can give the right channel a
        /// different dither.
        /// </summary>
        public Func<double, double> Dither2
        {
            get
            {
                if (player2 != null)
                {
                    return player2.dither;
                }
                return null;
            }
            set
            {
                if (player2 != null)
                {
                    player2.dither = value;
                }
            }
        }

        /// <summary>
        /// Touches only player2, so after AmplitudeDistortion has set both, this can give the right
        /// channel its own curve.
        /// </summary>
        public Func<double, int, double> AmplitudeDistortion2
        {
            get
            {
                if (player2 != null)
                {
                    return player2.amplitudeDistortion;
                }
                return null;
            }
            set
            {
                if (player2 != null)
                {
                    player2.amplitudeDistortion = value;
                }
            }
        }
        
        /// <summary>
        /// Only player1 (the left channel) is inverted; PlayAudio overwrites this from
        /// settings.invertLeftChannel when it creates the providers.
        /// </summary>
        public bool invertLeft
        {
            get
            {
                return (player1 != null && player1.invert);
            }
            set
            {
                if (player1 != null)
                {
                    player1.invert = value;
                }
            }
        }
        /// <summary>
        /// Keyed by "device|rate|bits". The key's presence means the resample dialog is not shown
        /// again for that combination. It is static, so the answer holds for every AudioPlayer in
        /// the process; the stored bool is never read.
        /// </summary>
        private static Dictionary<string, bool> askToResample = new Dictionary<string, bool>();
        /// <summary>
        /// Serializes PlayAudio and Stop; the property setters below do not take it.
        /// </summary>
        private object lock_it = new object();

        /// <summary>
        /// pos and end are in samples, and end -1 plays to the end of the data; volMult[idx] gives
        /// the starting gain. When an output is already open, only settings is replaced, so callers
        /// must Stop before a new PlayAudio has any effect. Throws when the device is missing or no
        /// usable WASAPI format is found.
        /// </summary>
        public void PlayAudio(ref WaveSettings s, int rate, ref double[] volMult, int idx, string driver, 
            double[] L1, double[] L2, BlendType blend, 
            long pos = 0, long end = -1, 
            Func<double, int, double> ampl = null, Func<double, int, double> ampl2 = null,
            Func<double, double> d1 = null, Func<double, double> d2 = null, ManualResetEvent evSync = null, bool paused = false)
        {
            lock (lock_it)
            {
                settings = s;

                if (waveOut == null && asioOut == null && wasapiOut == null)
                {
                    // The right channel falls back to the left channel's callbacks when none are
                    // given.
                    if (ampl2 == null) ampl2 = ampl;
                    if (d2 == null) d2 = d1;
                    player1 = new WaveProvider32(rate, 1, ref L1, ref volMult, idx, ampl, d1);
                    player2 = new WaveProvider32(rate, 1, ref L2, ref volMult, idx, ampl2, d2);
                    player1.pause = paused;
                    player2.pause = paused;
                    player1.syncEvent = evSync;
                    player2.syncEvent = evSync;
                    player1.OnPositionChange += Player1_OnPositionChange;
                    // The new providers' position is still -1, so these sets jump without a
                    // cross-fade. ×4 turns samples into bytes: sample 1000 becomes byte 4000. end
                    // -1 becomes -4, which the provider reads as "to the end of the data".
                    player1.Position = pos * 4;
                    player2.Position = pos * 4;
                    player1.EndPosition = end * 4;
                    player2.EndPosition = end * 4;
                    player1.amplitudeDistortion = ampl;
                    player2.amplitudeDistortion = ampl2;
                    player1.invert = settings.invertLeftChannel;
                    // Only the WaveOut branch uses this callback info.
                    NAudio.Wave.WaveCallbackInfo info = NAudio.Wave.WaveCallbackInfo.FunctionCallback();
                    // Two mono float inputs mapped onto two outputs give a stereo stream of 32-bit
                    // floats at rate.
                    var waveProviders = new NAudio.Wave.MultiplexingWaveProvider(new[] { player1, player2 }, 2);

                    // "[ASIO]" is six characters; the remainder must equal an installed ASIO
                    // driver name exactly.
                    if (driver.StartsWith("[ASIO]"))
                    {
                        this.driver = driver = driver.Substring(6);
                        bool exists = false;
                        foreach (var dr in NAudio.Wave.AsioOut.GetDriverNames())
                        {
                            if (dr == driver) exists = true;
                        }
                        if (!exists)
                        {
                            throw new Exception("Audio device not available");
                        }
                        asioOut = new NAudio.Wave.AsioOut(driver);
                        asioOut.Init(waveProviders);
                        asioOut.Play();
                    }
                    else if (driver.StartsWith("[WASAPI]"))
                    {
                        // "[WASAPI]" is eight characters; the remainder is an endpoint ID matched
                        // against active render endpoints. The friendly name is used only in logs,
                        // the dialog and the resample key.
                        this.driver = driver = driver.Substring(8);
                        NAudio.CoreAudioApi.MMDeviceEnumerator mdevEnum = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                        NAudio.CoreAudioApi.MMDevice mmDevice = null;
                        string dev_name = driver;

                        foreach (var endpoint in mdevEnum.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active))
                        {
                            if (endpoint.ID == driver)
                            {
                                mmDevice = endpoint;
                                dev_name = endpoint.FriendlyName;
                            }
                        }
                        NAudio.CoreAudioApi.AudioClientShareMode shareMode = settings.WASAPIShared ? NAudio.CoreAudioApi.AudioClientShareMode.Shared : NAudio.CoreAudioApi.AudioClientShareMode.Exclusive;

                        if (mmDevice == null)
                        {
                            throw new Exception("Audio device not available");
                        }

                        // Checks the providers' native format, stereo 32-bit float at rate, in the
                        // chosen share mode.
                        bool supported = mmDevice.AudioClient.IsFormatSupported(shareMode, waveProviders.WaveFormat, out NAudio.Wave.WaveFormatExtensible new_w);

                        // This 1000 ms, non-event-driven instance is kept if Init succeeds.
                        wasapiOut = new NAudio.Wave.WasapiOut(mmDevice, shareMode, false, 1000);
                        try
                        {
                            // An unsupported format is turned into an exception, so it and an Init
                            // failure take the same fallback path below.
                            if (!supported)
                            {
                                throw new Exception("not supported");
                            }
                            wasapiOut.Init(waveProviders);
                        }
                        catch (Exception ex)
                        {
                            // Starts from the device mix format's bit depth and drops 8 bits while
                            // PCM stereo at the original rate is refused, stopping at 16. With a
                            // 32-bit mix refused at 32 and 24, this tries 16. If that is refused
                            // too, the mix format's rate with 32 bits is used.
                            int new_bits = mmDevice.AudioClient.MixFormat.BitsPerSample;
                            int new_rate = rate;
                            while (new_bits > 16 && !mmDevice.AudioClient.IsFormatSupported(shareMode, new NAudio.Wave.WaveFormat(new_rate, new_bits, 2)))
                            {                                
                                log.Debug(string.Format("PlayAudio WASAPI {0}, {1}/{2} is not suppored!", dev_name, new_rate, new_bits));
                                new_bits -= 8;
                            }
                            if (!mmDevice.AudioClient.IsFormatSupported(shareMode, new NAudio.Wave.WaveFormat(new_rate, new_bits, 2)))
                            {
                                new_rate = mmDevice.AudioClient.MixFormat.SampleRate;
                                new_bits = 32;
                            }

                            log.Error(ex, string.Format("PlayAudio WASAPI {0}, {1}, 32 bits floating point. Trying to reduce to {2}/{3}", dev_name, rate, new_rate, new_bits));
                            var res = System.Windows.Forms.DialogResult.Yes;
                            string key = String.Format("{0}|{1}|{2}", dev_name, rate, waveProviders.WaveFormat.BitsPerSample);
                            bool askedRes = askToResample.ContainsKey(key);
                            // A fallback identical to the current format needs no question, so the
                            // dialog is skipped.
                            if (new_rate == rate && new_bits == waveProviders.WaveFormat.BitsPerSample) askedRes = true;
                            // asked to resample earlier
                            if (!settings.autoResampleAudio && !askedRes)
                            {
                                res = System.Windows.Forms.MessageBox.Show(string.Format("Selected audio device {0} doesn't support current format of {1}/{2}Hz.\r\n\r\nDo you want to try to resample to {3}/{4}Hz?", dev_name, waveProviders.WaveFormat.BitsPerSample, rate, new_bits, new_rate), "Distort", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question);
                            }

                            // Only Yes continues; No, Cancel or closing the dialog aborts with an
                            // exception. With autoResampleAudio, or an earlier answer for the same
                            // key, res stays Yes.
                            if (res != System.Windows.Forms.DialogResult.Yes)
                            {
                                throw new Exception(string.Format("Format not supported by {0}: {1}/{2}Hz", dev_name, waveProviders.WaveFormat.BitsPerSample, rate));
                            }
                            // Only the key's presence matters, so the value written is irrelevant.
                            askToResample[key] = false;

                            // OpenWasapi replaces wasapiOut with a new instance fed through Media
                            // Foundation resamplers; the earlier instance is disposed there.
                            waveProviders = OpenWasapi(mmDevice, new_rate, new_bits);

                            // OpenWasapi returns null on failure; each retry keeps the rate and
                            // lowers the depth, e.g. 32 then 24 then 16.
                            if (waveProviders == null && new_bits > 24)
                            {
                                log.Error(string.Format("PlayAudio WASAPI {0}, Trying to reduce to {1}/{2}", dev_name, new_bits, new_rate));
                                new_bits = 24;
                                waveProviders = OpenWasapi(mmDevice, new_rate, new_bits);
                            }

                            if (waveProviders == null && new_bits > 16)
                            {
                                log.Error(string.Format("PlayAudio WASAPI {0}, Trying to reduce to {1}/{2}", dev_name, new_bits, new_rate));
                                new_bits = 16;
                                waveProviders = OpenWasapi(mmDevice, new_rate, new_bits);
                            }

                            log.Error(string.Format("PlayAudio WASAPI {0}, Using {1}/{2}, Meter={3}", dev_name, new_bits, new_rate, waveProviders));

                            if (waveProviders == null)
                            {
                                throw new Exception("Can't find an audio format supported by the driver");
                            }
                        }
                        // Plays whichever instance Init succeeded on: the first one, or the last
                        // one OpenWasapi made.
                        wasapiOut.Play();
                    }
                    else if (driver.StartsWith("[DS]"))
                    {
                        // "[DS]" is four characters; the remainder is compared with each WaveOut
                        // device's ProductGuid text. The scan starts at -1, NAudio's wave mapper
                        // index, and the last matching index wins.
                        this.driver = driver = driver.Substring(4);
                        int deviceId = -1;
                        // The returned format is only logged.
                        var fmt = GetSupportedWaveFormat(waveProviders.WaveFormat);
                        log.Debug(string.Format("PlayAudio. Driver: {0}, supported format={1}", driver, fmt));
                        for (int i = -1; i < NAudio.Wave.WaveOut.DeviceCount; i++)
                        {

                            var capability = NAudio.Wave.WaveOut.GetCapabilities(i);
                            if ((capability.ProductGuid.ToString() ?? "") == driver)
                            {
                                deviceId = i;
                                log.Debug(string.Format("PlayAudio. Driver: {0}. Found device={1}", capability.ProductName, deviceId));
                            }
                        }
                        if (deviceId < 0)
                        {
                            throw new Exception("Audio device not available");
                        }
                        waveOut = new NAudio.Wave.WaveOut(info);
                        waveOut.DeviceNumber = deviceId;
                        waveOut.Init(waveProviders);
                        var ww = waveOut.OutputWaveFormat;
                        log.Debug(string.Format("PlayAudio: OutputWaveFormat bits={0} rate={1} chn={2} encoding={3}", ww.BitsPerSample, ww.SampleRate, ww.Channels, ww.Encoding));
                        log.Debug(string.Format("PlayAudio: MeterWaveFormat bits={0} rate={1} chn={2} encoding={3}", waveProviders.WaveFormat.BitsPerSample, waveProviders.WaveFormat.SampleRate, waveProviders.WaveFormat.Channels, waveProviders.WaveFormat.Encoding));
                        // Full device volume; mute later switches this between 0 and 1.
                        waveOut.Volume = 1.0f;

                        waveOut.Play();
                        log.Debug(string.Format("PlayAudio: waveOut.Play() status: {0}", waveOut.PlaybackState.ToString()));
                    }
                    // Raised after whichever branch ran; pos here is the sample position given by
                    // the caller.
                    OnStateChange?.Invoke(this, driver, PlayerState.Play, true, volume, pos, player1.Length);
                }
            }
        }

        /// <summary>
        /// Resamples each provider to PCM stereo at new_rate/new_bits with quality 60 and opens a
        /// new 500 ms output on it. Any exception is logged and turned into a null return, which
        /// PlayAudio uses to try a lower depth.
        /// </summary>
        private NAudio.Wave.MultiplexingWaveProvider OpenWasapi(NAudio.CoreAudioApi.MMDevice mmDevice, int new_rate, int new_bits)
        {
            NAudio.Wave.MultiplexingWaveProvider waveProviders = null;
            try
            {
                var fmt = new NAudio.Wave.WaveFormat(new_rate, new_bits, 2);
                var mfr1 = new NAudio.Wave.MediaFoundationResampler(player1, fmt) { ResamplerQuality = 60 };
                var mfr2 = new NAudio.Wave.MediaFoundationResampler(player2, fmt) { ResamplerQuality = 60 };
                waveProviders = new NAudio.Wave.MultiplexingWaveProvider(new NAudio.Wave.IWaveProvider[] { mfr1, mfr2 }, 2);
                NAudio.CoreAudioApi.AudioClientShareMode shareMode = settings.WASAPIShared ? NAudio.CoreAudioApi.AudioClientShareMode.Shared : NAudio.CoreAudioApi.AudioClientShareMode.Exclusive;
                wasapiOut?.Dispose();
                wasapiOut = new NAudio.Wave.WasapiOut(mmDevice, shareMode, false, 500);
                wasapiOut.Init(waveProviders);
            }
            catch
            {
                log.Error(String.Format("Couldn't open wasapi device with {0}/{1}", new_rate, new_bits));
                waveProviders = null;
            }
            return waveProviders;
        }
        /// <summary>
        /// Same approach as OpenWasapi for WaveOut, but with a mono target format. It assigns
        /// waveOut without disposing an earlier instance, and returns null on any failure.
        /// </summary>
        private NAudio.Wave.MultiplexingWaveProvider OpenWave(NAudio.Wave.WaveCallbackInfo inf, int new_rate, int new_bits)
        {
            NAudio.Wave.MultiplexingWaveProvider waveProviders = null;
            try
            {
                var fmt = new NAudio.Wave.WaveFormat(new_rate, new_bits, 1);
                var mfr1 = new NAudio.Wave.MediaFoundationResampler(player1, fmt) { ResamplerQuality = 60 };
                var mfr2 = new NAudio.Wave.MediaFoundationResampler(player2, fmt) { ResamplerQuality = 60 };
                waveProviders = new NAudio.Wave.MultiplexingWaveProvider(new NAudio.Wave.IWaveProvider[] { mfr1, mfr2 }, 2);
                waveOut = new NAudio.Wave.WaveOut(inf);
                waveOut.Init(waveProviders);
            }
            catch
            {
                log.Error(String.Format("Couldn't open WaveOut device with {0}/{1}", new_rate, new_bits));
                waveProviders = null;
            }
            return waveProviders;
        }

        private NAudio.Wave.SupportedWaveFormat GetSupportedWaveFormat(NAudio.Wave.WaveFormat fmt)
        {
            // fmt is ignored and the same constant is returned.
            return NAudio.Wave.SupportedWaveFormat.WAVE_FORMAT_96S16;
        }

        /// <summary>
        /// Called from player1's Read once per buffer, before its position advances. Once player1
        /// has reached its end, both providers are flagged and a stop is reported. Only player1 is
        /// subscribed, so player2 is taken to end with it.
        /// </summary>
        private void Player1_OnPositionChange(long pos)
        {
            if (!IsStopped)
            {
                OnStateChange?.Invoke(this, driver, PlayerState.Position, true, volume, pos, player1.Length);
            } else
            {
                player1.Stop();
                player2.Stop();
                OnStateChange?.Invoke(this, driver, PlayerState.Play, false, volume, pos, player1.Length);
            }
        }

        /// <summary>
        /// In bytes, four per sample.
        /// </summary>
        public long Length { get => player1.Length; }

        /// <summary>
        /// In samples; a set after playback has started cross-fades to the new place rather than
        /// jumping.
        /// </summary>
        public long SamplePosition
        {
            get => player1.Position / 4;
            set
            {
                player1.Position = value * 4;
                player2.Position = value * 4;
            }
        }

        public long SamplePositionEnd
        {
            get => player1.EndPosition / 4;
            set
            {
                player1.EndPosition = value * 4;
                player2.EndPosition = value * 4;
            }

        }

        public bool IsStopped
        {
            // True before PlayAudio has created any provider.
            get => (player1 == null || player1.IsStopped);
        }

        /// <summary>
        /// pause, mute and volume use player1 without a null check, so they need PlayAudio to have
        /// run. Pausing raises no event.
        /// </summary>
        public bool pause {
            get => player1.pause;
            set {
                player1.pause = value;
                player2.pause = value;
            }
        }

        /// <summary>
        /// Providers write silence while muted. Only the WaveOut output also has its device volume
        /// changed; ASIO and WASAPI rely on the silence alone.
        /// </summary>
        public bool mute
        {
            get => player1.mute;
            set
            {
                player1.mute = value;
                player2.mute = value;
                if (value)
                {
                    if (waveOut != null)
                    {
                        waveOut.Volume = 0;
                    }
                }
                else
                {
                    if (waveOut != null)
                    {
                        waveOut.Volume = 1.0f;
                    }
                }
                OnStateChange?.Invoke(this, driver, PlayerState.Volume, !IsStopped, player1.volume, player1.Position, player1.Length);
            }
        }

        /// <summary>
        /// The setter starts a ramp in both providers. The getter returns player1's current gain,
        /// which moves until the ramp ends.
        /// </summary>
        public double volume
        {
            get => player1.volume;
            set
            {
                player1.volume = value;
                player2.volume = value;
                OnStateChange?.Invoke(this, driver, PlayerState.Volume, !IsStopped, value, player1.Position, player1.Length);
            }
        }

        /// <summary>
        /// Marks both providers as stopped and disposes the open output. The providers are kept, so
        /// the properties that read player1 keep working, and a later PlayAudio opens a new output.
        /// </summary>
        internal void Stop()
        {

            lock (lock_it) { 
                if (player1 != null)
                {
                    player1.Stop();
                }
                if (player2 != null)
                {
                    player2.Stop();
                }
                if (waveOut != null)
                {
                    try
                    {
                        // IsStopped reflects player1 reaching its end, not the device state; when
                        // player1 has finished, the device is only disposed.
                        if (!IsStopped)
                        {
                            waveOut.Stop();
                        }
                        waveOut.Dispose();
                        waveOut = null;
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and swallowed; the field then keeps its value.
                        log.Error(ex, "Stop: WASAPI error: " + ex.StackTrace);
                    }
                }
                if (wasapiOut != null)
                {
                    try
                    {
                        if (wasapiOut.PlaybackState != NAudio.Wave.PlaybackState.Stopped)
                        {
                            wasapiOut.Stop();
                        }
                        wasapiOut.Dispose();
                        wasapiOut = null;
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex, "Stop: WASAPI error: " + ex.StackTrace);
                    }
                }
                if (asioOut != null)
                {
                    try
                    {
                        // ASIO is stopped without a state check.
                        asioOut.Stop();
                        asioOut.Dispose();
                        asioOut = null;
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex, "Stop: ASIO error: " + ex.StackTrace);
                    }
                }
            }
            // Raised outside the lock, and only once PlayAudio has made player1.
            if (player1 != null)
                OnStateChange?.Invoke(this, driver, PlayerState.Play, false, volume, player1.Position, player1.Length);
        }
    }
}
