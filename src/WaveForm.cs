/*
 * Turns arrays of double samples into NAudio streams of 32-bit floats. WaveProvider32 plays one
 * array between a start and an end position and applies an amplitude callback, volume, dither and
 * inversion to each sample. It smooths volume changes and seeks with the rising half of a Hann
 * window. TwoWaveProvider switches between two arrays in fixed pulses counted on its own sample
 * clock, cross-fading at each switch. Positions are kept in bytes, four per sample; NAudio calls
 * Read(byte[]), which turns bytes into float indexes and passes the work to Read(float[]).
 */
using FFTW.NET;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using NAudio.Wave;
using NLog;
using System;
using System.Threading;
using WaveletStudio;

namespace Wave
{

    /// <summary>
    /// A stream of one double array, with cross-faded volume changes and seeks.
    /// </summary>
    public class WaveProvider32 : WaveStream
    {
        private WaveFormat waveFormat;
        private double[] data;

        private double[] volMultiplier;
        private int volIndex;

        /// <summary>
        /// -1 means not started: the first Position set jumps there, later sets cross-fade, and
        /// Read turns -1 into 0.
        /// </summary>
        private long position = -1;
        /// <summary>
        /// Negative means "to the end of the data".
        /// </summary>
        private long endPosition = -1;
        /// <summary>
        /// The gain in use now; during a ramp it moves from volPrev to volNext.
        /// </summary>
        private double volMult = 1.0;

        /// <summary>
        /// Holds a Hann window of 2 × window_size points, of which only the first window_size (the
        /// rising half) are used. window_pos is shared by the volume and the position fades.
        /// </summary>
        private double[] window;
        private int window_pos;
        private int window_size;
        private bool stopPlay;

        private Func<double, int, double> _ampl = null;
        private Func<double, double> _dither = null;
        private bool blendVolume = false;
        private bool blendPosition = false;

        private double volPrev;
        private double volNext;

        private long posPrev;
        private long posNext;

        public delegate void PositionChange(long pos);
        public event PositionChange OnPositionChange;

        /// <summary>
        /// When set, each read that is not paused or stopped blocks on it first.
        /// </summary>
        internal ManualResetEvent syncEvent { get; set; }        

        public Func<double, double> dither
        {
            get => _dither;
            set => _dither = value;
        }
        public Func<double, int, double> amplitudeDistortion
        {
            get => _ampl;
            set => _ampl = value;
        }

        public bool invert { get; set; }

        /// <summary>
        /// volM[idx] is read once here. The fade lasts a quarter of a second, e.g. 12000 samples at
        /// 48000 Hz, over a 24000-point window.
        /// </summary>
        public WaveProvider32(int sampleRate, int channels, ref double[] d, ref double[] volM, int idx, Func<double, int, double> amp, Func<double, double> dith)
        {
            SetWaveFormat(sampleRate, channels);

            this.data = d;
            this.position = -1;
            this.endPosition = -1;

            this.volMultiplier = volM;
            this.volIndex = idx;
            this.volMult = volM[idx];
            InitWindow(sampleRate / 4);
            this.amplitudeDistortion = amp;
            this.dither = dith;
        }

        /// <summary>
        /// The window is only reallocated when it is too small; the fade counter always restarts.
        /// </summary>
        internal void InitWindow(int size)
        {
            if (window == null || window.Length < size * 2)
            {
                window = MathNet.Numerics.Window.Hann(size * 2);
            }
            window_pos = 0;
            window_size = size;
        }

        /// <summary>
        /// Same setup with a fixed volume and no dither.
        /// </summary>
        public WaveProvider32(int sampleRate, int channels, ref double[] d, double vol, Func<double, int, double> amp)
        {
            SetWaveFormat(sampleRate, channels);

            this.data = d;
            this.position = -1;
            this.endPosition = -1;

            this.volMultiplier = new double[] { vol };
            this.volIndex = 0;
            volMult = vol;
            InitWindow(sampleRate / 4);

            this.stopPlay = false;
            this.amplitudeDistortion = amp;
        }

        public override WaveFormat WaveFormat
        {
            get
            {
                return waveFormat;
            }
        }

        /// <summary>
        /// In bytes: four per array element, whatever the channel count.
        /// </summary>
        public override long Length
        {
            get
            {
                return this.data.Length * 4;
            }
        }

        public void SetWaveFormat(int sampleRate, int channels)
        {
            this.waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        }

        /// <summary>
        /// Values past the data end are clamped to it; a negative value is kept and read back as
        /// the data end.
        /// </summary>
        public long EndPosition
        {
            get {
                if (endPosition < 0) return data.Length * 4;
                return endPosition;
            }
            set
            {
                if (value / 4 <= data.Length)
                {
                    endPosition = value;
                }
                else
                {
                    endPosition = data.Length * 4;
                }
            }
        }

        /// <summary>
        /// Values past the data end are ignored. Once started, the setter does not move position:
        /// it starts a fade from the current place to the new one, and the getter returns the old
        /// place until the fade ends.
        /// </summary>
        public override long Position
        {
            get
            {
                return position;
            }
            set
            {
                if (value / 4 <= data.Length)
                {
                    if (position>=0)
                    {
                        posPrev = position;
                        posNext = value;
                        window_pos = 0;
                        blendPosition = true;
                    } 
                    else
                    {
                        position = value;
                    }
                }
            }
        }

        public bool IsStopped
        {
            get
            {
                // EndPosition reads the data end while no end position is set.
                return (position >= Length || position >= EndPosition);
            }
        }

        /// <summary>
        /// Starts a ramp from the current gain to value; Read moves volMult along the window.
        /// </summary>
        public double volume
        {
            get { return volMult; }
            set
            {
                volPrev = volMult;
                volNext = value;
                blendVolume = true;
                window_pos = 0;
            }
        }

        /// <summary>
        /// Silences only the next buffer, since Read(byte[]) clears stopPlay after writing it.
        /// </summary>
        public void Stop()
        {
            stopPlay = true;
        }

        public bool mute { get; set; }

        /// <summary>
        /// count is in bytes and frames is the number of floats. When paused, it returns 0 and the
        /// position stays put. When stopped, it writes a silent buffer and the position still
        /// advances by the whole request.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            WaveBuffer waveBuffer = new WaveBuffer(buffer);
            int frames = count / 4; // 4 bytes per value.
            if (endPosition < 0) endPosition = data.Length * 4;
            if (position < 0) position = 0;
            int needCount = frames;

            if (stopPlay || pause)
            {
                System.Array.Clear(waveBuffer.FloatBuffer, offset / 4, frames);
                if (pause)
                {
                    return 0; 
                }
            } else
            {
                if (syncEvent != null)
                {
                    syncEvent.WaitOne();
                }
                needCount = Read(waveBuffer.FloatBuffer, offset / 4, frames);
            }


            // Raised before the advance, so listeners see where this buffer started.
            OnPositionChange?.Invoke(position);

            position += needCount * 4;

            // Keeps both fade sources moving with the buffer, so the fade carries on from the
            // right samples next time.
            if (blendPosition)
            {
                posNext += needCount * 4;
                posPrev += needCount * 4;
            }

            stopPlay = false;

            // The length of the buffer is frames * bytes per frame.
            return needCount * 4;
        }
        internal bool pause { get; set; } = false;

        /// <summary>
        /// Fills the playback buffer.
        /// </summary>
        public int Read(float[] buffer, int offset, int sampleCount)
        { 
            // Runs on the audio thread for every buffer.
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;

            int sampleRate = WaveFormat.SampleRate;

            // Returns the full count, so the position keeps moving while muted.
            if (mute)
            {
                System.Array.Clear(buffer, offset, sampleCount);
                return sampleCount;
            }
            // Start index in samples; positions are kept in bytes, so divide by 4. offset only
            // places the samples in buffer.
            uint pp = (uint)(position / 4);
            uint ep = (uint)(endPosition / 4);

            int i = 0;
            double a = 0.0;
            // The loop ends at the requested count or at the end position. A shorter count takes
            // position to the end, which makes IsStopped true.
            for (; i < sampleCount && i + pp < ep; i++)
            {

                // v1 and v2 come from the same sample, so the output is that sample times a gain
                // moving from volPrev to volNext. At 48000 Hz, window_pos 6000 of 12000 gives ws ≈
                // 0.5, which is the midpoint of the two gains.
                if (blendVolume && window_pos < window_size)
                {
                    double v1 = data[i + (position / 4)];
                    double v2 = data[i + (position / 4)];
                    if (_ampl != null)
                    {
                        v1 = _ampl(v2, (int)(i + (position / 4)));
                        v2 = _ampl(v2, (int)(i + (position / 4)));
                    }
                    v1 *= volPrev;
                    v2 *= volNext;

                    double ws = window[window_pos++];
                    volMult = volNext * ws + (1 - ws) * volPrev;
                    a = (float)((v2 * ws) + (v1 * (1 - ws)));

                    if (window_pos == window_size)
                    {
                        blendVolume = false;
                        volMult = volNext;
                    }
                }
                else if (blendPosition && window_pos < window_size)
                {
                    double v1 = data[i + (posPrev / 4)];
                    double v2 = i + (posNext / 4) < ep ? data[i + (posNext / 4)] : 0;


                    double ws = window[window_pos++];
                    a = (float)((v2 * ws) + (v1 * (1 - ws)));
                    if (_ampl != null)
                    {
                        a = _ampl(a, (int)(i + (position / 4)));
                    }
                    a *= volume;

                    if (window_pos == window_size)
                    {
                        // When the fade ends, the position jumps to posNext and pp is recomputed,
                        // so the rest of this buffer continues from the new place.
                        blendPosition = false;
                        position = posNext;
                        pp = (uint)(position / 4);
                    }
                }
                else
                {
                    a = (float)data[i + pp];
                    if (_ampl != null)
                    {
                        a = _ampl(a, (int)(i + (position / 4)));
                    }
                    a *= volume;
                }
                // Dither is applied after the gain and before inversion.
                if (_dither != null)
                {
                    a = _dither(a);
                }
                buffer[i + offset] = invert ? -(float)a : (float)a;
            }

            return i;
        }

        /// <summary>
        /// Swaps the array without rechecking the positions against its length.
        /// </summary>
        public double[] Data
        {
            get { return data; }
            set { data = value; }
        }
    }

    /// <summary>
    /// Plays the two arrays one at a time on one channel, swapping every sampleRate × 4 samples of
    /// its own clock.
    /// </summary>
    public class TwoWaveProvider : WaveStream
    {
        private WaveFormat waveFormat;
        private double[] data1;
        private double[] data2;
        private long position;
        private int volIndex;
        /// <summary>
        /// Counts the samples played across calls and drives the pulse; the local of the same name
        /// in Read shadows it.
        /// </summary>
        private long sampleCount = 0;
        private int sampleRate = 0;
        private int freq = 0;
        private double[] window;
        private int window_size;
        private int window_pos;
        private bool blend;
        private int old_freq;
        private double old_vol;
        private int old_rate;

        /// <summary>
        /// Starts at 1, so the first sample (pulse 0) starts a fade.
        /// </summary>
        private int prev_pulse = 1;
        /// <summary>
        /// Which pulse parity, 0 or 1, plays data1.
        /// </summary>
        private int channel;
        private BlendType blendType = BlendType.Right1;
        private double volMultiplier;


        /// <summary>
        /// The fade lasts sampleRate / 5 samples: 8820 at 44100 Hz.
        /// </summary>
        private const int window_size_divider = 5;

        public bool mute { get; set; }

        /// <summary>
        /// A set also restarts the fade counter.
        /// </summary>
        public long SamplePosition
        {
            get => sampleCount;
            set
            {
                InitWindow(sampleRate / window_size_divider);
                sampleCount = value;
            }
        }
        public TwoWaveProvider(int sR, int channels, int chn, ref double[] d1, ref double[] d2, ref double[] volM, int idx, BlendType blend)
        {
            SetWaveFormat(sR, channels);

            this.data1 = d1;
            this.data2 = d2;
            this.position = 0;
            this.volMultiplier = volM[idx];
            this.volIndex = idx;
            this.sampleRate = sR;
            this.channel = chn;

            InitWindow(sampleRate / window_size_divider);
        }
        internal void InitWindow(int size)
        {
            if (window == null || window.Length < size * 2)
            {
                window = MathNet.Numerics.Window.Hann(size * 2);
            }
            window_pos = 0;
            window_size = size;
        }
        public override WaveFormat WaveFormat
        {
            get
            {
                return waveFormat;
            }
        }

        public override long Length
        {
            get
            {
                return this.data1.Length * 4;
            }
        }

        public void SetWaveFormat(int sampleRate, int channels)
        {
            this.waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        }

        public override long Position
        {
            get
            {
                return position;
            }
            set
            {
                this.position = value;
            }
        }

        /// <summary>
        /// Resets the position and copies vol. A fade starts only when the earlier frequency,
        /// volume and rate were all nonzero, so the first call starts none. The window is sized
        /// from the old rate, because sampleRate is updated afterwards.
        /// </summary>
        internal void SetNewParams(int sampleR, int channels, ref double vol, int f)
        {
            SetWaveFormat(sampleR, channels);
            this.position = 0;

            this.old_vol = volMultiplier;
            this.old_freq = freq;
            this.old_rate = sampleRate;

            if (old_freq != 0 && old_vol != 0.0 && old_rate != 0)
            {
                blend = true;
                InitWindow(sampleRate / window_size_divider);
            }
            this.volMultiplier = vol;
            this.freq = f;
            this.sampleRate = sampleR;
        }

        /// <summary>
        /// frames counts per channel; the position moves 4 bytes per frame, while the returned byte
        /// count covers all channels.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            WaveBuffer waveBuffer = new WaveBuffer(buffer);
            int frames = count / 4;
            frames /= this.WaveFormat.Channels;

            var needCount = Read(waveBuffer.FloatBuffer, offset / 4, frames);
            this.position += (needCount * 4);

            // The length of the buffer is frames * bytes per frame.
            return needCount * 4 * WaveFormat.Channels;
        }

        /// <summary>
        /// Writes the samples into the buffer.
        /// </summary>
        /// <param name="buffer">buffer to write the data to</param>
        /// <param name="offset">first element of the buffer to write</param>
        /// <param name="samples">how many frames to write; those past the end of the data are zeros</param>
        /// <returns></returns>
        public int Read(float[] buffer, int offset, int samples)
        {
            int sampleRate = this.WaveFormat.SampleRate;

            int i = 0;
            // Frames that are left in data1; data2 is indexed the same way.
            int sampleCount = (int)Math.Min(samples, data1.Length - (this.position / 4));

            long dd = (this.position / 4);
            for (int n = 0; n < sampleCount; n++)
            {
                // pulse_pos goes up by one every sampleRate × 4 samples, e.g. every 176400 samples
                // at 44100 Hz.
                int pulse_pos = (int)(this.sampleCount++ / (sampleRate * 4));
                if ((pulse_pos & 1) != (prev_pulse & 1))
                {
                    blend = true;
                    InitWindow(sampleRate / window_size_divider);
                    prev_pulse = pulse_pos;
                }

                // d comes from the array this pulse plays and e from the other one.
                double d = ((pulse_pos & 1) == channel) ? data1[n + dd] : data2[n + dd];
                double e = ((pulse_pos & 1) == channel) ? data2[n + dd] : data1[n + dd];

                // d's weight rises along the window while e's falls, so the previous array fades
                // out.
                if (blend && window_pos < window_size)
                {
                    double ws = window[window_pos++];
                    d = ((d * ws) + (e * (1 - ws)));
                    if (window_pos == window_size)
                    {
                        blend = false;
                    }
                }
                if (!mute)
                {
                    // Only the first slot of each frame is written.
                    buffer[(n * this.WaveFormat.Channels) + offset] = (float)(d * volMultiplier);
                }
                else
                {
                    buffer[(n * this.WaveFormat.Channels) + offset] = 0;
                }
                i++;
            }

            // Frames past the data end are cleared in every channel slot.
            if (i < samples)
            {
                System.Array.Clear(buffer, offset + i * this.WaveFormat.Channels, (samples - i) * this.WaveFormat.Channels);
            }

            return i;
        }

        /// <summary>
        /// Swaps the first array without rechecking the position.
        /// </summary>
        public double[] Data1
        {
            get { return data1; }
            set { data1 = value; }
        }
    }
}
