/*
 * Writes double sample arrays to WAV files. With bits 64, a WAV_file object is filled and written
 * as 64-bit mono or stereo. Any other bits value gives 32-bit IEEE float through NAudio's
 * WaveFileWriter, converted in 4096-sample blocks through reusable buffers. The stereo overload
 * falls back to mono when the second channel is null, and Write16 writes 16-bit PCM with
 * triangular dither drawn from one shared Random.
 */
using NAudio.Flac;
using NAudio.Wave;
using System;
using System.Linq;

namespace Wave
{
    public class AudioWriter
    {
        /// <summary>
        /// One instance serves every Write16 call, so its sequence continues across files.
        /// </summary>
        static Random rand = new Random();

        public static void Write(double[] L, int freq, string fname, int bits)
        {
            var wformat = WaveFormat.CreateIeeeFloatWaveFormat(freq, 1);
            if (bits == 64)
            {
                WAV_file wf = new WAV_file("", fname);
                wf.BitsPerSample = WAV_file.BITS_PER_SAMPLE.BPS_64_BITS;
                wf.NumOfChannels = WAV_file.NUM_CHANNELS.ONE;
                wf.SampleRate = (uint)freq;
                wf.NumberOfSamples = (uint)(L.Length);
                wf.setBuffer_64_bits_mono(L);
                wf.initializeWaveHeaderStructBeforeWriting();
                wf.writeFile();
            }
            else
            {
                // Any bits value other than 64, including 16, lands here and writes 32-bit float.
                using (var writer = new WaveFileWriter(fname, wformat))
                {
                    int blk_size = 4 * 1024;
                    int blk_bytes = blk_size * sizeof(float);

                    byte[] bytes = new byte[blk_bytes];
                    float[] fl = new float[blk_size];
                    // Each pass converts up to 4096 samples to float; the last pass shortens count
                    // so only the remaining samples' bytes are copied and written.
                    for (int j = 0; j < L.Length; j += blk_size)
                    {
                        int count = blk_size;
                        if (j + blk_size > L.Length)
                            count = L.Length - j;

                        for (int i = 0; i < count; i++)
                        {
                            fl[i] = (float)L[j + i];
                        }
                        Buffer.BlockCopy(fl, 0, bytes, 0, count * sizeof(float));
                        writer.Write(bytes, 0, count * sizeof(float));
                    }
                }
            }            
        }

        public static void Write(double[] L, double[] L1, int freq, string fname, int bits)
        {
            // A null second channel writes a mono file instead.
            if (L1 == null)
            {
                Write(L, freq, fname, bits);
                return;
            }
            var wformat = WaveFormat.CreateIeeeFloatWaveFormat(freq, 2);
            if (bits == 64)
            {
                WAV_file wf = new WAV_file("", fname);
                wf.BitsPerSample = WAV_file.BITS_PER_SAMPLE.BPS_64_BITS;
                wf.NumOfChannels = WAV_file.NUM_CHANNELS.TWO;
                wf.SampleRate = (uint)freq;
                wf.NumberOfSamples = (uint)(L.Length);
                wf.setBuffer_64_bits_stereo(L, L1);
                wf.initializeWaveHeaderStructBeforeWriting();
                wf.writeFile();
            }
            else
            {
                using (var writer = new WaveFileWriter(fname, wformat))
                {
                    int blk_size = 4 * 1024;
                    int blk_bytes = blk_size * sizeof(float) * 2;
                    // The float path writes only as many frames as the shorter channel holds.
                    int len = Math.Min(L.Length, L1.Length);
                    byte[] bytes = new byte[blk_bytes];
                    float[] fl = new float[blk_size * 2];
                    for (int j = 0; j < len; j += blk_size)
                    {
                        int count = blk_size;
                        if (j + blk_size > len)
                            count = len - j;

                        for (int i = 0; i < count; i++)
                        {
                            // Samples are interleaved left then right, two floats per frame, as
                            // WAV stereo data expects.
                            fl[i * 2] = (float)L[j + i];
                            fl[i * 2 + 1] = (float)L1[j + i];

                        }
                        Buffer.BlockCopy(fl, 0, bytes, 0, count * sizeof(float) * 2);
                        writer.Write(bytes, 0, count * sizeof(float) * 2);
                    }
                }
            }
        }

        public static void Write16(double[] L, int freq, string fname)
        {
            var wformat = new WaveFormat(freq, 16, 1);
            using (var writer = new WaveFileWriter(fname, wformat))
            {
                int blk_size = 4 * 1024;
                int blk_bytes = blk_size * sizeof(short);

                byte[] bytes = new byte[blk_bytes * 2];
                short[] sh = new short[blk_size];
                // 32766 leaves room for the dither: a full-scale 1.0 plus 0.99 rounds to 32767,
                // still within short range. Inputs beyond ±1 fall outside the range of the cast.
                double amp = Math.Pow(2, 15) - 2;
                for (int j = 0; j < L.Length; j += blk_size)
                {
                    int count = blk_size;
                    if (j + blk_size > L.Length)
                        count = L.Length - j;

                    for (int i = 0; i < count; i++)
                    {
                        // The difference of two uniform draws is triangular on (-1, 1), peaking at
                        // zero, and is added before rounding.
                        double r = (rand.NextDouble() - rand.NextDouble());
                        sh[i] = (short)(Math.Round(L[j + i] * amp + r));
                    }
                    Buffer.BlockCopy(sh, 0, bytes, 0, count * sizeof(short));
                    writer.Write(bytes, 0, count * sizeof(short));
                }
            }
        }
    }
}
