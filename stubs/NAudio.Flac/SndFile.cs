// Stand-in helper for NAudio.Flac: the few libsndfile (libsndfile.so.1) calls FlacReader needs.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NAudio.Flac
{
    internal static class SndFile
    {
        private const string Lib = "libsndfile.so.1";
        public const int SFM_READ = 0x10;
        public const int SEEK_SET = 0;

        [StructLayout(LayoutKind.Sequential)]
        public struct SF_INFO
        {
            public long frames;
            public int samplerate;
            public int channels;
            public int format;
            public int sections;
            public int seekable;
        }

        [DllImport(Lib)]
        public static extern IntPtr sf_open(byte[] path, int mode, ref SF_INFO info);

        [DllImport(Lib)]
        public static extern long sf_readf_float(IntPtr sndfile, [Out] float[] ptr, long frames);

        [DllImport(Lib)]
        public static extern long sf_seek(IntPtr sndfile, long frames, int whence);

        [DllImport(Lib)]
        public static extern int sf_close(IntPtr sndfile);

        [DllImport(Lib, EntryPoint = "sf_strerror")]
        private static extern IntPtr sf_strerror_ptr(IntPtr sndfile);

        public static string StrError(IntPtr sndfile)
        {
            IntPtr p = sf_strerror_ptr(sndfile);
            return p == IntPtr.Zero ? "unknown libsndfile error" : Marshal.PtrToStringAnsi(p);
        }

        /// <summary>The path as a NUL-terminated UTF-8 string.</summary>
        public static byte[] PathBytes(string path)
        {
            var bytes = Encoding.UTF8.GetBytes(path);
            Array.Resize(ref bytes, bytes.Length + 1);
            return bytes;
        }
    }
}
