// Stands in for the FFTW.NET NuGet package, which is not available here. It keeps only the
// members the Wave project calls and hands the work on to Debian's libfftw3 (libfftw3.so.3,
// package libfftw3-double3) through P/Invoke.
//
// FFTW's rules hold: transforms are unnormalised (callers divide by n), and a complex-to-real
// transform may overwrite its complex input. Every plan is made with FFTW_ESTIMATE, so planning
// never touches the arrays; the planner flags and thread counts that callers pass are ignored.

using System;
using System.Numerics;
using System.Runtime.InteropServices;

namespace FFTW.NET
{
    public enum DftDirection
    {
        Forwards = -1,
        Backwards = 1,
        Forward = Forwards,
        Backward = Backwards,
    }

    [Flags]
    public enum PlannerFlags : uint
    {
        Measure = 0,
        Default = Measure,
        Estimate = 1U << 6,
    }

    /// <summary>An array whose elements stay at one address until it is disposed.</summary>
    public interface IPinnedArray<T> : IDisposable
    {
        IntPtr Pointer { get; }
        int Length { get; }
        T this[int index] { get; set; }
    }

    /// <summary>Zero-filled native memory, aligned to the given number of bytes.</summary>
    public unsafe class AlignedArray<T> : IPinnedArray<T> where T : unmanaged
    {
        IntPtr _block;
        IntPtr _pointer;
        readonly int _length;

        public AlignedArray(int alignment, params int[] lengths)
        {
            if (alignment <= 0 || (alignment & (alignment - 1)) != 0)
                throw new ArgumentException("Alignment must be a power of two.", nameof(alignment));
            _length = Arrays.Product(lengths);
            long bytes = (long)_length * sizeof(T);
            _block = Marshal.AllocHGlobal(new IntPtr(bytes + alignment));
            long aligned = ((long)_block + alignment - 1) & ~(long)(alignment - 1);
            _pointer = new IntPtr(aligned);
            byte* p = (byte*)_pointer;
            for (long i = 0; i < bytes; i++)
                p[i] = 0;
        }

        public IntPtr Pointer => _pointer;
        public int Length => _length;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)_length || _pointer == IntPtr.Zero) throw new IndexOutOfRangeException();
                return ((T*)_pointer)[index];
            }
            set
            {
                if ((uint)index >= (uint)_length || _pointer == IntPtr.Zero) throw new IndexOutOfRangeException();
                ((T*)_pointer)[index] = value;
            }
        }

        public void Dispose()
        {
            Free();
            GC.SuppressFinalize(this);
        }

        ~AlignedArray() => Free();

        void Free()
        {
            if (_block != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_block);
                _block = IntPtr.Zero;
                _pointer = IntPtr.Zero;
            }
        }
    }

    public class FftwArrayDouble : AlignedArray<double>
    {
        public FftwArrayDouble(params int[] lengths) : base(32, lengths) { }
    }

    public class FftwArrayComplex : AlignedArray<Complex>
    {
        public FftwArrayComplex(params int[] lengths) : base(32, lengths) { }
    }

    /// <summary>A managed array pinned in place; the caller may keep using the array itself.</summary>
    public unsafe class PinnedArray<T> : IPinnedArray<T> where T : unmanaged
    {
        readonly T[] _array;
        GCHandle _handle;

        public PinnedArray(T[] array)
        {
            _array = array ?? throw new ArgumentNullException(nameof(array));
            _handle = GCHandle.Alloc(array, GCHandleType.Pinned);
        }

        public PinnedArray(params int[] lengths) : this(new T[Arrays.Product(lengths)]) { }

        public IntPtr Pointer => _handle.IsAllocated ? _handle.AddrOfPinnedObject() : IntPtr.Zero;
        public int Length => _array.Length;

        public T this[int index]
        {
            get => _array[index];
            set => _array[index] = value;
        }

        public void Dispose()
        {
            if (_handle.IsAllocated)
                _handle.Free();
        }
    }

    /// <summary>A one-dimensional real-to-complex or complex-to-real plan.</summary>
    public sealed class FftwPlanRC : IDisposable
    {
        IntPtr _plan;
        // Kept so the arrays outlive the plan that points into them.
        readonly object _real, _complex;

        FftwPlanRC(IntPtr plan, object real, object complex)
        {
            _plan = plan;
            _real = real;
            _complex = complex;
        }

        /// <summary>
        /// Forwards transforms real (n = real.Length) into complex (n/2+1 bins); Backwards
        /// transforms complex back into real, multiplied by n, and may overwrite complex.
        /// </summary>
        public static FftwPlanRC Create(IPinnedArray<double> real, IPinnedArray<Complex> complex,
            DftDirection direction, PlannerFlags flags, int nThreads)
        {
            if (real == null) throw new ArgumentNullException(nameof(real));
            if (complex == null) throw new ArgumentNullException(nameof(complex));
            int n = real.Length;
            if (complex.Length < n / 2 + 1)
                throw new ArgumentException("The complex array needs at least n/2+1 elements.", nameof(complex));

            IntPtr plan;
            lock (FftwInterop.PlannerLock)
            {
                plan = direction == DftDirection.Forwards
                    ? FftwInterop.fftw_plan_dft_r2c_1d(n, real.Pointer, complex.Pointer, FftwInterop.FFTW_ESTIMATE)
                    : FftwInterop.fftw_plan_dft_c2r_1d(n, complex.Pointer, real.Pointer, FftwInterop.FFTW_ESTIMATE);
            }
            if (plan == IntPtr.Zero)
                throw new InvalidOperationException("FFTW could not create the plan.");
            return new FftwPlanRC(plan, real, complex);
        }

        public void Execute()
        {
            if (_plan == IntPtr.Zero) throw new ObjectDisposedException(nameof(FftwPlanRC));
            FftwInterop.fftw_execute(_plan);
        }

        public void Dispose()
        {
            lock (FftwInterop.PlannerLock)
            {
                if (_plan != IntPtr.Zero)
                {
                    FftwInterop.fftw_destroy_plan(_plan);
                    _plan = IntPtr.Zero;
                }
            }
        }
    }

    public static class DFT
    {
        /// <summary>Unnormalised backward complex transform, n = input.Length.</summary>
        public static void IFFT(IPinnedArray<Complex> input, IPinnedArray<Complex> output, PlannerFlags flags, int nThreads)
        {
            int n = input.Length;
            if (output.Length < n)
                throw new ArgumentException("The output array is shorter than the input.", nameof(output));
            IntPtr plan;
            lock (FftwInterop.PlannerLock)
                plan = FftwInterop.fftw_plan_dft_1d(n, input.Pointer, output.Pointer, FftwInterop.FFTW_BACKWARD, FftwInterop.FFTW_ESTIMATE);
            Run(plan);
        }

        /// <summary>Unnormalised complex-to-real transform, n = output.Length; may overwrite input.</summary>
        public static void IFFT(IPinnedArray<Complex> input, IPinnedArray<double> output, PlannerFlags flags, int nThreads)
        {
            int n = output.Length;
            if (input.Length < n / 2 + 1)
                throw new ArgumentException("The complex input needs at least n/2+1 elements.", nameof(input));
            IntPtr plan;
            lock (FftwInterop.PlannerLock)
                plan = FftwInterop.fftw_plan_dft_c2r_1d(n, input.Pointer, output.Pointer, FftwInterop.FFTW_ESTIMATE);
            Run(plan);
        }

        static void Run(IntPtr plan)
        {
            if (plan == IntPtr.Zero)
                throw new InvalidOperationException("FFTW could not create the plan.");
            try
            {
                FftwInterop.fftw_execute(plan);
            }
            finally
            {
                lock (FftwInterop.PlannerLock)
                    FftwInterop.fftw_destroy_plan(plan);
            }
        }
    }

    public static class FftwInterop
    {
        const string Lib = "libfftw3.so.3";
        internal const int FFTW_FORWARD = -1;
        internal const int FFTW_BACKWARD = 1;
        internal const uint FFTW_ESTIMATE = 1U << 6;

        // FFTW's planner (plan creation and destruction) is not thread-safe; fftw_execute is.
        internal static readonly object PlannerLock = new object();

        [DllImport(Lib)]
        public static extern int fftw_alignment_of(IntPtr p);

        [DllImport(Lib)]
        internal static extern IntPtr fftw_plan_dft_r2c_1d(int n, IntPtr input, IntPtr output, uint flags);

        [DllImport(Lib)]
        internal static extern IntPtr fftw_plan_dft_c2r_1d(int n, IntPtr input, IntPtr output, uint flags);

        [DllImport(Lib)]
        internal static extern IntPtr fftw_plan_dft_1d(int n, IntPtr input, IntPtr output, int sign, uint flags);

        [DllImport(Lib)]
        internal static extern void fftw_execute(IntPtr plan);

        [DllImport(Lib)]
        internal static extern void fftw_destroy_plan(IntPtr plan);
    }

    static class Arrays
    {
        internal static int Product(int[] lengths)
        {
            if (lengths == null || lengths.Length == 0)
                throw new ArgumentException("At least one length is needed.", nameof(lengths));
            long total = 1;
            foreach (int l in lengths)
            {
                if (l < 0) throw new ArgumentOutOfRangeException(nameof(lengths));
                total *= l;
            }
            return checked((int)total);
        }
    }
}
