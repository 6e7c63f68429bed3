// Stand-in for NAudio.Wasapi's MediaFoundationResampler: converts a provider to the asked
// format with NAudio.Core's sample providers (WDL resampler for the rate, mono/stereo
// converters for the channels, sample-to-wave converters for the bit depth).
using System;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    public class MediaFoundationResampler : IWaveProvider
    {
        private readonly WaveFormat outputFormat;
        private readonly IWaveProvider output;
        private int resamplerQuality = 60;

        /// <summary>
        /// The source may be PCM (8/16/24/32-bit) or IEEE float; the output stereo or mono
        /// (from a mono or stereo source), IEEE float 32-bit or PCM 16/24/32-bit, at any rate.
        /// </summary>
        public MediaFoundationResampler(IWaveProvider sourceProvider, WaveFormat outputFormat)
        {
            if (sourceProvider == null) throw new ArgumentNullException(nameof(sourceProvider));
            this.outputFormat = outputFormat ?? throw new ArgumentNullException(nameof(outputFormat));
            var target = outputFormat.AsStandardWaveFormat();

            ISampleProvider samples = sourceProvider.ToSampleProvider();
            if (samples.WaveFormat.Channels == 1 && target.Channels == 2)
            {
                samples = new MonoToStereoSampleProvider(samples);
            }
            else if (samples.WaveFormat.Channels == 2 && target.Channels == 1)
            {
                samples = new StereoToMonoSampleProvider(samples);
            }
            else if (samples.WaveFormat.Channels != target.Channels)
            {
                throw new ArgumentException("Can't convert " + samples.WaveFormat.Channels + " channels to " + target.Channels);
            }
            if (samples.WaveFormat.SampleRate != target.SampleRate)
            {
                samples = new WdlResamplingSampleProvider(samples, target.SampleRate);
            }

            if (target.Encoding == WaveFormatEncoding.IeeeFloat && target.BitsPerSample == 32)
                output = new SampleToWaveProvider(samples);
            else if (target.Encoding == WaveFormatEncoding.Pcm && target.BitsPerSample == 16)
                output = new SampleToWaveProvider16(samples);
            else if (target.Encoding == WaveFormatEncoding.Pcm && target.BitsPerSample == 24)
                output = new SampleToWaveProvider24(samples);
            else if (target.Encoding == WaveFormatEncoding.Pcm && target.BitsPerSample == 32)
                output = new SampleToPcm32Provider(samples);
            else
                throw new ArgumentException("Output format not supported: " + outputFormat, nameof(outputFormat));
        }

        /// <summary>1 (lowest) to 60 (highest); kept only, as the WDL resampler has one setting here.</summary>
        public int ResamplerQuality
        {
            get => resamplerQuality;
            set
            {
                if (value < 1 || value > 60) throw new ArgumentOutOfRangeException(nameof(value), "Quality must be 1..60");
                resamplerQuality = value;
            }
        }

        public WaveFormat WaveFormat => outputFormat;

        public int Read(byte[] buffer, int offset, int count) => output.Read(buffer, offset, count);

        /// <summary>Float samples to 32-bit PCM (NAudio.Core has no converter for this depth).</summary>
        private sealed class SampleToPcm32Provider : IWaveProvider
        {
            private readonly ISampleProvider source;
            private float[] floats = new float[0];
            private int[] ints = new int[0];

            public SampleToPcm32Provider(ISampleProvider source)
            {
                this.source = source;
                WaveFormat = new WaveFormat(source.WaveFormat.SampleRate, 32, source.WaveFormat.Channels);
            }

            public WaveFormat WaveFormat { get; }

            public int Read(byte[] buffer, int offset, int count)
            {
                int wanted = count / 4;
                if (floats.Length < wanted)
                {
                    floats = new float[wanted];
                    ints = new int[wanted];
                }
                int read = source.Read(floats, 0, wanted);
                for (int i = 0; i < read; i++)
                {
                    double v = Math.Round(floats[i] * 2147483648.0);
                    ints[i] = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, v));
                }
                Buffer.BlockCopy(ints, 0, buffer, offset, read * 4);
                return read * 4;
            }
        }
    }
}
