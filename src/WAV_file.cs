/*
 * Holds the header settings and the samples, then writes them as an IEEE float WAV file through
 * NAudio's WaveFileWriter. Callers set the properties first, because the stereo buffer and the
 * header both read them. Then they set a buffer, call initializeWaveHeaderStructBeforeWriting to
 * build the format, and call writeFile last, which needs that format.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace Wave
{
    /// <summary>
    /// Writes a WAV file of 64-bit IEEE float samples, mono or stereo.
    /// </summary>
    public class WAV_file
    {
        public enum BITS_PER_SAMPLE { BPS_64_BITS = 64 }
        public enum NUM_CHANNELS { ONE = 1, TWO = 2 }

        public BITS_PER_SAMPLE BitsPerSample { get; set; }
        public NUM_CHANNELS NumOfChannels { get; set; }
        public uint SampleRate { get; set; }
        /// <summary>
        /// Samples per channel.
        /// </summary>
        public uint NumberOfSamples { get; set; }

        private readonly string path;
        private double[] buffer;
        private WaveFormat format;

        public WAV_file(string folder, string fileName)
        {
            path = Path.Combine(folder, fileName);
        }

        public void setBuffer_64_bits_mono(double[] L)
        {
            buffer = L;
        }

        /// <summary>
        /// Interleaves the two channels as L, R, L, R.
        /// </summary>
        public void setBuffer_64_bits_stereo(double[] L, double[] R)
        {
            // NumberOfSamples must already be set, and L and R must hold at least that many
            // values, or the loop throws.
            buffer = new double[NumberOfSamples * 2];
            for (int i = 0; i < NumberOfSamples; i++)
            {
                buffer[i * 2] = L[i];
                buffer[i * 2 + 1] = R[i];
            }
        }

        public void initializeWaveHeaderStructBeforeWriting()
        {
            int channels = (int)NumOfChannels;
            // Bytes per frame: two channels of 64 bits give 2 * 64 / 8 = 16.
            int blockAlign = channels * (int)BitsPerSample / 8;
            format = WaveFormat.CreateCustomFormat(WaveFormatEncoding.IeeeFloat, (int)SampleRate, channels,
                (int)SampleRate * blockAlign, blockAlign, (int)BitsPerSample);
        }

        public void writeFile()
        {
            // The buffer must hold at least NumberOfSamples times the channel count of values.
            // BlockCopy counts in bytes, so a mono buffer set for a stereo header throws.
            var bytes = new byte[NumberOfSamples * format.BlockAlign];
            Buffer.BlockCopy(buffer, 0, bytes, 0, bytes.Length);
            using (var writer = new WaveFileWriter(path, format))
                writer.Write(bytes, 0, bytes.Length);
        }
    }
}
