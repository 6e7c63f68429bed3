// Stand-in for NAudio.Flac's FlacReader: reads a FLAC (or any libsndfile-readable) file as
// 32-bit IEEE float samples at the file's rate and channel count.
using System;
using System.IO;
using NAudio.Wave;

namespace NAudio.Flac
{
    public class FlacReader : WaveStream
    {
        private IntPtr handle;
        private readonly WaveFormat waveFormat;
        private readonly long length;
        private long position;
        private float[] scratch = new float[0];

        public FlacReader(string fileName)
        {
            var info = new SndFile.SF_INFO();
            handle = SndFile.sf_open(SndFile.PathBytes(fileName), SndFile.SFM_READ, ref info);
            if (handle == IntPtr.Zero)
            {
                throw new IOException(string.Format("Cannot open {0}: {1}", fileName, SndFile.StrError(IntPtr.Zero)));
            }
            // This stub always gives 32-bit float samples, unlike NAudio.Flac's reader, which
            // gives PCM at the file's own bit depth.
            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(info.samplerate, info.channels);
            length = info.frames * waveFormat.BlockAlign;
        }

        public override WaveFormat WaveFormat => waveFormat;

        /// <summary>In bytes of float samples.</summary>
        public override long Length => length;

        /// <summary>In bytes; set values are rounded down to a whole frame.</summary>
        public override long Position
        {
            get => position;
            set
            {
                CheckOpen();
                long frame = Math.Max(0, Math.Min(value, length)) / waveFormat.BlockAlign;
                if (SndFile.sf_seek(handle, frame, SndFile.SEEK_SET) < 0)
                {
                    throw new IOException("Seek failed: " + SndFile.StrError(handle));
                }
                position = frame * waveFormat.BlockAlign;
            }
        }

        /// <summary>Reads whole frames only; returns 0 at the end.</summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            int frames = count / waveFormat.BlockAlign;
            if (frames == 0)
            {
                return 0;
            }
            int samples = frames * waveFormat.Channels;
            if (scratch.Length < samples)
            {
                scratch = new float[samples];
            }
            long read = SndFile.sf_readf_float(handle, scratch, frames);
            if (read <= 0)
            {
                return 0;
            }
            int bytes = (int)read * waveFormat.BlockAlign;
            Buffer.BlockCopy(scratch, 0, buffer, offset, bytes);
            position += bytes;
            return bytes;
        }

        private void CheckOpen()
        {
            if (handle == IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(FlacReader));
            }
        }

        ~FlacReader()
        {
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (handle != IntPtr.Zero)
            {
                SndFile.sf_close(handle);
                handle = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }
    }
}
