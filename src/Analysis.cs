using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using NLog;
using FFTW.NET;
using static System.String;
using NAudio;
using NAudio.Dsp;
using NAudio.Wave;
using MathNet.Numerics.LinearRegression;
using NAudio.Wave.SampleProviders;

namespace Wave
{

	public partial class Analysis
	{
		Result LastResult = null;
		private ManualResetEvent evCancel;
		private void CheckAbort( )
		{
			if ( evCancel.WaitOne( 0 ) )
			{
				log.Info( "Aborted" );
				throw new Exception( "Aborted" );
			}
		}

		public WaveSettings settings = null;
		NLog.Logger log = LogManager.GetCurrentClassLogger( );
		private int fixedDelay_len;
		private int fixedDelay_freq;
		private double[] fixedDelay_scale;
		private Random r;
		private Random g_rand;
		private double close_prev;
		private SignalGenerator gen;
		private float[] buff;
		private int bf_ptr;
		private int bf_size;
		private System.Numerics.Complex[] last_spectrum;
		private double[] last_spectrum_real;
		private int last_hash;
		private string[] windows;
		private double[] count;
		private int[] primes;

		public bool isPhaseInverted( double[] L, double[] L1, int freq, int data_length, out double start_phs, out double start_inv, out bool large_error )
		{
			var steps = 20;
			large_error = false;
			// Window length is a power of two derived from 500000 samples; if the data is too
			// short for 20 steps it is derived from data_length / 20 instead, then halved until it
			// fits inside L.
			int incr = StatsHelper.powerof2( 500_000 );
			int incr_steps = (data_length - incr) / steps;
			if ( incr_steps <= 0 )
			{
				incr = StatsHelper.powerof2( data_length / steps );
				incr_steps = (data_length - incr) / steps;
			}
			while ( incr > L.Length )
			{
				incr = incr / 2;
				incr_steps = (data_length - incr) / steps;
			}

			if ( settings.enableMeasurement ) // manual measurement test tone
			{
				double wavelength = (int)Math.Round( autoCola( L, incr, freq ) );
				if ( !double.IsNaN( wavelength ) && wavelength > 0 )
				{
					// Number of whole test-tone periods in one second of samples; rounding the
					// step down to a multiple of this keeps every window starting at the same
					// phase of the tone. For example, freq 48000 and wavelength 48 give 1000
					// periods, so a step of 12345 becomes 12000.
					var num_pulses = freq / wavelength;
					var aligned_steps = incr_steps / num_pulses * num_pulses;
					if ( aligned_steps > incr )
						aligned_steps -= num_pulses;
					incr_steps = (int)aligned_steps;
					// Shrinking data_length to incr + 1 makes the loop below run only once, at
					// position 0, in measurement mode.
					data_length = incr + 1;
				}
			}

			var results = new List<Task<Tuple<double, int, double>>>( );
			for ( int i = 0; i < data_length - incr ; i += incr_steps )
			{
				CheckAbort();
				results.Add( Task.Factory.StartNew( ( f ) =>
				{
					int j = (int)f;
					var L_trim = new double[incr];
					var L1_trim = new double[incr];

					// Each task copies its own window of incr doubles starting at sample j;
					// BlockCopy counts bytes, so offsets and lengths are multiplied by 8 (sizeof
					// double). The copy throws if j + incr runs past the end of L or L1.
					System.Buffer.BlockCopy( L, j * 8, L_trim, 0, incr * 8 );
					System.Buffer.BlockCopy( L1, j * 8, L1_trim, 0, incr * 8 );
					var corr = CrossCorrelate( L_trim, L1_trim, incr, j, freq, settings.enableMeasurement );

					var err = corr.Item3;
					return Tuple.Create( err, j, corr.Item1 ); // error, j, correlation
				}, i ) );
			}

			Task.WaitAll( results.ToArray( ) );
			var offsets = results.Select( x => x.Result.Item1 ).ToList(); // error
			var positions = results.Select( x => (double)x.Result.Item2 ).ToList(); // position
			var correlations = results.Select( x => x.Result.Item3 ).ToList( ); // correlation
			if ( settings.enableMeasurement ) // take only first error and ignore the rest
			{
				offsets = offsets.Take( 1 ).ToList( );
				positions = positions.Take( 1 ).ToList( );
				correlations = correlations.Take( 1 ).ToList( );
			}
			//check number of error values changing sign 
			var inverted = offsets.Where( x => x > 0 ).Count();
			var not_inverted = offsets.Where( x => x < 0 ).Count();
			if ( inverted > 0 && not_inverted > 0 )
			{
				log.Info( $"Multiple Phase reversal detected - noisy data! positive={inverted} negative={ not_inverted }" );
				// Mixed signs are only logged; large_error is set just when each sign occurs more
				// than once.
				if ( inverted > 1 && not_inverted > 1 ) // this is quite a bit noisy data if 50% of checks are same sign
					large_error = true;
			}
			if ( positions.Count == 0 )
			{
				log.Info( $"ERROR isPhaseInverted: not enough good quality xcorrelation coefficients {offsets.Count}" );
				start_inv = 0;
				start_phs = 0;
				large_error = true;
				return false;
			}

			var phs_start = positions[0];
			var inv_start = positions[0];
			start_phs = phs_start;
			start_inv = inv_start;
			// Ties, including the case where every error is zero, report the signal as inverted.
			if ( inverted > not_inverted )
				return false;
			return true;
		}

		/// <summary>
		/// Compute signal drift via linear regression model
		/// </summary>
		public double ComputeDrift( double[] L, double[] L1, int freq, int data_length, out List<double> offsets, out List<double> pos, out double start, int steps = 20 )
		{
			log.Debug( $"Compute Drift data_length={data_length}, steps={steps}" );
			offsets = new List<double>( );

			int incr = StatsHelper.powerof2( 256000 ); // 5 seconds of correlation window
			int incr_steps = (data_length - incr) / steps;
			if ( incr_steps < 0 )
			{
				incr = StatsHelper.powerof2( data_length / steps );
				incr_steps = (data_length - incr) / steps;
			}
			while ( incr > L.Length )
			{
				incr = incr / 2;
				incr_steps = (data_length - incr) / steps;
			}
			if ( incr_steps < incr / 2 )
				incr_steps = incr / 2;
			log.Debug( $"Compute Drift incr={incr}, step={incr_steps}, steps={steps}" );
			pos = new List<double>( );
			var results = new List<Task<Tuple<double, int, double>>>();
			int j = 0;
			while ( j < data_length - incr )
			{
				results.Add( Task.Factory.StartNew( ( f ) =>
				{
					int j1 = (int)f;
					var L_trim = new double[incr];
					var L1_trim = new double[incr];
					System.Buffer.BlockCopy( L, j1 * 8, L_trim, 0, incr * 8 );
					System.Buffer.BlockCopy( L1, j1 * 8, L1_trim, 0, incr * 8 );
					var corr = CrossCorrelate( L_trim, L1_trim, incr, j1, freq, settings.enableMeasurement );

					var err = corr.Item3;
					return Tuple.Create( err, j1, corr.Item1 ); // error, j, correlation
				}, j ) );
				j += incr_steps;
			}
			Task.WaitAll( results.ToArray( ) );
			// Only windows whose error magnitude exceeds 0.25 and whose correlation exceeds 0.1
			// are kept, and only those on the majority sign side, so windows of the minority sign
			// never enter the fit.
			var count_neg = results.Where( x => x.Result.Item1 < -0.25 ).Count();
			var count_pos = results.Where( x => x.Result.Item1 > 0.25 ).Count();
			if ( count_neg > count_pos )
				results = results.Where( x => x.Result.Item1 < -0.25 && x.Result.Item3 > 0.1 ).ToList( );
			else
				results = results.Where( x => x.Result.Item1 > 0.25 && x.Result.Item3 > 0.1 ).ToList( );
			pos = results.Select( x => (double)x.Result.Item2 ).ToList( );
			offsets = results.Select( x => x.Result.Item1 ).ToList( );
			bool done = true;
			Tuple<double, double> fit = null;
			int cb = 0;
			do
			{
				// With a single surviving point the drift is zero and its offset is used as the
				// intercept. If no point survives, there is no drift and no offset to report.
				if ( offsets.Count <= 1 )
				{
					fit = new Tuple<double, double>( offsets.Count == 1 ? offsets[0] : 0, 0 );
					break;
				}

				fit = SimpleRegression.Fit( pos.ToArray( ), offsets.ToArray( ) );
				var offs1 = offsets;
				var pos1 = pos;

				// cleanup error function - filter out noise
				var residuals = offsets.Select( ( x, i ) => new { res = Math.Abs( x - (fit.Item1 + fit.Item2 * pos1[i]) ), index = i } );
				var std = Statistics.StandardDeviation( residuals.Select( x => x.res ) );
				// Points whose residual from the current line is three standard deviations or more
				// are dropped and the line is refitted. At most two passes run, and a pass stops
				// early when it would leave five points or fewer.
				var new_list = residuals.Where( ( x, i ) => x.res < std * 3 );
				var offsets2 = new_list.Select( x => offs1[x.index] ).ToList( );
				var pos2 = new_list.Select( x => pos1[x.index] ).ToList( );
				if ( offsets2.Count <= 5 )
					break;
				// done stays true only while the pass actually removed points; an unchanged count
				// ends the loop.
				done = !(offsets2.Count == offsets.Count);
				offsets = offsets2;
				pos = pos2;
				cb ++;
			} while ( done && cb < 2 );
			if ( offsets.Count > 1 )
			{
				fit = SimpleRegression.Fit( pos.ToArray( ), offsets.ToArray( ) );
			}
			// The intercept is the offset at position 0 and the slope is the drift in offset units
			// per sample.
			start = fit.Item1;
			return fit.Item2;
		}

		public MathNet.Numerics.Interpolation.IInterpolation ComputeDriftSpline( double[] L, double[] L1, int freq, int data_length, out int inc, int steps, bool fractional, ref double error, ref double drift, bool bLinear, ref MathNet.Numerics.Interpolation.IInterpolation smooth_spline )
		{
			int incr = StatsHelper.powerof2( 500_000 ); // 5 seconds of correlation window
			data_length = Math.Min( L.Length, L1.Length);
			// incr_steps here is data_length / steps and is never negative, so the branch below is
			// entered only when steps is negative. Halving the window until it is at most half of
			// L keeps each copied window inside the array.
			int incr_steps = data_length / steps;
			if ( incr_steps < 0 )
			{
				incr = StatsHelper.powerof2( data_length / steps );
				incr_steps = (data_length - incr) / steps;
			}
			while ( incr > L.Length/2 )
			{
				incr = incr / 2;
				incr_steps = (data_length - incr) / steps;
			}


			inc = incr;

			if ( settings.enableMeasurement ) // manual measurement test tone
			{
				return ComputeMeasurementDrift( L, L1, freq, incr, out inc, ref error, ref drift );
			}

			List<double> positions = new List<double>( );
			var results = new List<Task<Tuple<double, int, double>>>( );
			var prev_error = error;

			for ( int j = 0; j < data_length - incr; j += incr_steps )
			{
				CheckAbort( );
				results.Add( Task.Factory.StartNew( ( f ) =>
				{
					int j1 = (int)f;
					var L_trim = new double[incr];
					var L1_trim = new double[incr];
					System.Buffer.BlockCopy( L, j1 * 8, L_trim, 0, incr * 8 );
					System.Buffer.BlockCopy( L1, j1 * 8, L1_trim, 0, incr * 8 );
					var corr = CrossCorrelate( L_trim, L1_trim, incr, j1, freq, fractional );

					// Each window's error is measured relative to the error passed in by the
					// caller, so a repeated call refines an offset that has already been applied.
					var err = corr.Item3 - prev_error;

					return Tuple.Create( err, j1, corr.Item1 ); // error, j, correlation
				}, j ) );
			}
			Task.WaitAll( results.ToArray( ) );


			positions = results.Select( x => (double)x.Result.Item2 ).ToList( );
			List<double> offsets = results.Select( x => x.Result.Item1 ).ToList( );

			Tuple<double, double> ab = null;
			// remove outliers - using linear fit


			if ( positions.Count < 2 )
			{
				log.Error( $"Not enough matches in drift probe: only {positions.Count} found!\r\n" );
				return null;
			}
			try
			{
				ab = SimpleRegression.Fit( positions.ToArray( ), offsets.ToArray( ) );
			}
			catch ( Exception e )
			{
				log.Error( e, "Error in regression\r\n" + e.StackTrace );
				return null;
			}

			// smooth_spline passes through every raw offset before outlier removal; the returned
			// spline uses the filtered points.
			smooth_spline = LinearSpline.Interpolate( positions.ToArray( ), offsets.ToArray( ) );

			MathNet.Numerics.Interpolation.LinearSpline spline1 = MathNet.Numerics.Interpolation.LinearSpline.Interpolate(
				new [] { positions.First(), positions.Last()},
				new[] { offsets.First() , offsets.Last() }
				);

			
			Tuple<double, double> fit = null;

			// build fit
			fit = SimpleRegression.Fit( positions.ToArray( ), offsets.ToArray( ) );
			// filter out noisy values

			// cleanup error function - filter out noisy values - so linear regression is not affected
			
			var residuals = offsets.Select( (x, i) => new {res = Math.Abs(x - (fit.Item1 + fit.Item2 * positions[i])), index=i});
			var std = Statistics.StandardDeviation( residuals.Select( x => x.res ) ) * 3;
			// When every point lies almost exactly on the line, the threshold is widened to 1 so
			// that rounding noise cannot remove good points.
			if ( std < 0.01 )
				std = 1;
			var new_list = residuals.Where( ( x, i ) => x.res < std );
			var offsets2 = new_list.Select( x => offsets[x.index] ).ToList( );
			var positions2 = new_list.Select( x => positions[x.index] ).ToList( );
			// The filtered set replaces the raw one only when more than five points remain.
			if ( offsets2.Count > 5 )
			{
				offsets = offsets2;
				positions = positions2;
			}
			var spline = MathNet.Numerics.Interpolation.CubicSpline.InterpolateNatural( positions.ToArray( ), offsets.ToArray( ) );

			// this means that correlation can't find correct data values
			if ( steps - positions.Count > steps * 0.7 )
			{
				log.Info( $"ComputeDriftSpline: too many points removed -- data is noisy, trying alternative drift computation method {steps}/{positions.Count}" );
				for ( int i = 0; i < positions.Count; i++ )
				{
					offsets[i] = spline1.Interpolate( positions[i] );
				}
			}

			// error becomes the largest absolute value of the cubic spline at the kept positions,
			// which is the largest remaining offset rather than a residual.
			error = -1;
			foreach ( var pos1_a in positions )
			{
				error = Math.Max( Math.Abs( spline.Interpolate( pos1_a ) ), error );
			}
			fit = SimpleRegression.Fit( positions.ToArray( ), offsets.ToArray( ) );
			drift = fit.Item2;
			// With bLinear the result is the regression line extended over the whole signal, from
			// sample 0 to L.Length.
			if ( bLinear )
				return LinearSpline.Interpolate(
				new[] { 0, (double)L.Length },
				new[] { fit.Item1, fit.Item1 + fit.Item2 * L.Length } );
			return spline;
		}

		public double ComputeLargeOffset( ref double[] L, ref double[] L1, int incr, int freq, int pos )
		{
			double[] L_trim = new double[incr];
			double[] L1_trim = new double[incr];
			int data_length = 0;
			PadArrays( ref L_trim, ref L1_trim, ref data_length );
			Array.Copy( L, 0, L_trim, 0, incr );
			Array.Copy( L1, 0, L1_trim, 0, incr );
			var corr = CrossCorrelate( L_trim, L1_trim, incr, 0, freq, true );
			double start = findOffset( L, L1, 0, (int)corr.Item1, incr, incr, freq, 0);
			return corr.Item1 + start;
		}

		/// <summary>
		/// Compute drift from offsets at successive positions until the offset exceeds the limit or the maximum number of steps is exceeded
		/// </summary>
		internal IInterpolation ComputeMeasurementDrift( double[] L, double[] L1, int freq, int fft_size, out int inc, ref double error, ref double drift_result )
		{
			var incr = 65536;
			inc = incr;
			List<double> offsets = new List<double>();
			List<double> positions = new List<double>( );

			double offset = 0;
			var max_error = 1.5;
			// Offsets are probed every incr/8 samples starting one window in. The scan stops at
			// the first offset above 1.5 or after 101 points. If it stops before two points are
			// collected, there is no drift to fit, as in ComputeDriftSpline.
			for ( int start_pos = incr; start_pos < L.Length - incr; start_pos += incr / 8 )
			{
				offset = findOffset( L, L1, start_pos, start_pos, incr, L.Length, freq, 0 );	// find offset using recursive rectangle filter, split in half each time
				if ( offset > max_error || positions.Count > 100 )													// reasonable limits
					break;
				offsets.Add( offset );
				positions.Add( start_pos );
			}

			if ( positions.Count < 2 )
				return null;

			// build fit
			var fit = SimpleRegression.Fit( positions.ToArray( ), offsets.ToArray( ) );
			var drift = fit.Item2;
			drift_result = drift;
			var spline = MathNet.Numerics.Interpolation.LinearSpline.Interpolate( new[] { 0, (double)L.Length }, new[] { fit.Item1, fit.Item1 + fit.Item2 * L.Length } );

			var s = Math.Sign( drift );
			var dd = s * 0.5;
			// Rounds the drift half away from zero to 12 decimal places; the spline and
			// drift_result keep the unrounded value.
			drift = (long)(drift * 1e12 + dd) / 1e12;


			// calculate maysimum error on correlation
			error = Double.MinValue;
			// The maximum absolute residual of the probed offsets about the fitted line.
			for ( int i = 0; i < positions.Count; i++ )
			{
				error = Math.Max( error, Math.Abs( spline.Interpolate( positions[i] ) - offsets[i] ) );
			}

			return spline;
		}

		public double DB( double[] L )
		{
			var maxv = L.Max( x => Math.Abs( x ) );
			// Silence is reported as -300 dB instead of log of zero.
			if ( maxv == 0 )
				return -300;
			return 20 * Math.Log10( maxv );
		}


		public double DB( double[] L1, double[] L2 )
		{
			double d = 0;
			for ( int i = 0; i < L1.Length && i < L2.Length; i++ )
			{
				d = d + (L1[i] - L2[i]) * ( L1[i] - L2[i] );
			}
			// The sum runs over the shorter array but is divided by L1's length, so a shorter L2
			// lowers the result.
			d /= L1.Length;
			d = Math.Sqrt( d );
			if ( d == 0 )
				return -300;
			return 20 * Math.Log10( d );
		}

		public double RMSA( ref double[] L1, int freq )
		{
			// compute A-weight and use it
			var fft_sz = 65536;
			var L1_padded = new double[fft_sz];
			// Only the first 65536 samples are weighted and measured; shorter input is
			// zero-padded, which lowers the RMS.
			Array.Copy( L1, L1_padded, Math.Min( L1.Length, L1_padded.Length ) );
			var weight = CreateAWeight( freq, fft_sz / 2 );
			ApplyWeightVector( ref L1_padded, weight, freq, fft_sz );
			// get RMSA
			return Statistics.RootMeanSquare( L1_padded );
		}

		public double DB( ref double[] L1, ref double[] L2, int freq, int weighting )
		{
			double d = 0;
			var fft_sz = 65536;
			var weight = CreateAWeight( freq, fft_sz / 2 );

			// Both arrays are weighted in place through ref and stay modified for the caller.
			ApplyWeightVector( ref L1, weight, freq, fft_sz );
			ApplyWeightVector( ref L2, weight, freq, fft_sz );

			for ( int i = 0; i < L1.Length && i < L2.Length; i++ )
			{
				d = d + (L1[i] - L2[i]) * (L1[i] - L2[i]);
			}
			d /= L1.Length;
			d = Math.Sqrt( d );
			if ( d == 0 )
				return -300;
			return 20*Math.Log10(d);
		}

		double weightA( double f )
		{
			// A-weighting magnitude curve; the constants are squared corner frequencies, for
			// example 424.36 = 20.6², and 1.48693636e8 = 12194².
			var aw = 1.48693636e8 * Math.Pow( f, 4 ) / ((f * f + 424.36) * Math.Sqrt( (f * f + 11599.29) * (f * f + 544496.41) ) * (f * f + 1.48693636e8));
			return aw;
		}

		public double[] CreateAWeight( int freq, int sz )
		{
			var weight = new double[sz + 1];
			double f = 0;
			// sz + 1 bins span 0 to Nyquist; for freq 48000 and sz 32768 the bin step is about
			// 0.732 Hz.
			var step = freq / 2.0 / sz;
			// Dividing by the 1000 Hz value normalises the curve to 1 (0 dB) at 1 kHz. Bins above
			// 20 kHz get weight 0.
			var aref = weightA( 1000 );

			for ( int i = 0 ; i < sz+1; i++ )
			{
				if ( f > 20000 )
					weight[i] = 0;
				else
					weight[i] = weightA( f ) / aref;
				f = f + step;
			}
			return weight;
		}

		public void PadArrays( ref double[] L1, ref double[] L2, ref int data_length )
		{
			data_length = Math.Max( L1.Length, L2.Length );
			// Zero-padding both arrays to a power of two of at least len1 + len2 - 1 makes FFT
			// correlation linear rather than circular. data_length keeps the longer original
			// length.
			var pow = StatsHelper.powerof2( L1.Length + L2.Length - 1 );
			Array.Resize( ref L1, pow );
			Array.Resize( ref L2, pow );
		}

		/// <summary>
		/// Compute Spectrogram
		/// </summary>
		/// <param name="pts">number of points in a signal to process</param>
		/// <param name="steps">number of spectrum rows to generate</param>
		/// <param name="bLog">logaritmic normalization, default true</param>
		/// <param name="bPhase">Compute Phase instead of Magnitude, default false</param>
		/// <param name="bColor">Map results to [0..4096]</param>
		/// <param name="minZ">Minimum Z value in a spectrogram</param>
		/// <param name="maxZ">Maximum Z value in a spectrogram</param>
		public unsafe double[,] Spectrogram( double[] L, int pts, int fft_size, int steps, bool bLog = true, bool bPhase = false, bool bColor = true, double minZ = -200, double maxZ = 0 )
		{
			int SpectrumBin_Pts = StatsHelper.powerof2( fft_size );
			var npts = Math.Min( pts, L.Length );
			var window = settings.GetFFTWindow( SpectrumBin_Pts, settings.SpectrogramWindow, true );
			var fft_window_factor = settings.FFTWindowFactor( settings.SpectrogramWindow, SpectrumBin_Pts );
			double max_val = 0;
			int index = 0;
			int spectrumBins = steps;
			// The hop is pts divided by the row count, so rows may overlap or leave gaps depending
			// on fft_size.
			var incr = (int)Math.Round( pts / (double)spectrumBins );
			double[,] result = new double[spectrumBins, SpectrumBin_Pts / 2];
			var cola = settings.FFTWindowCOLA( settings.SpectrogramWindow, 0, 1000000, 0 );
			using ( var spectrum = new AlignedArray<double>( 32, SpectrumBin_Pts ) )
			using ( var result1 = new AlignedArray<System.Numerics.Complex>( 32, SpectrumBin_Pts / 2 + 1 ) )
			using ( var plan = FftwPlanRC.Create( spectrum, result1, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount ) )
			unsafe
			{
				var _spectrum = (double*)spectrum.Pointer;
				var _result1 = (System.Numerics.Complex*)result1.Pointer;
				for ( int i = 0; i < npts && index < spectrumBins ; index++ )
				{
					var len = Math.Min( SpectrumBin_Pts, npts - i );

					for ( int j = 0; j < len; j++ )
						_spectrum[j] = L[j + i] * window[j];
					// The last frame may be shorter than the FFT size; the rest of the buffer is
					// zeroed so data from the previous frame does not leak into it.
					for ( int j = len; j < spectrum.Length; j++ )
						_spectrum[j] = 0;
					plan.Execute();

					CheckAbort();
					for ( int j = 0; j < SpectrumBin_Pts / 2 && index < spectrumBins; j++ )
					{
						if ( !bPhase )
						{
							// Magnitude is divided by the FFT length; the window and COLA factors
							// are applied later.
							result[index, j] += _result1[j].Magnitude/ SpectrumBin_Pts;
						}
						else
						{
							result[index, j] = _result1[j].Phase / Math.PI / 2 * 180 + 180;
						}
					}

					i = i + incr;
				}
			}

				double min = 0;
			double spectrogram_av = 0;

			// A nonzero average or minimum stored in LastResult is reused, so repeated
			// spectrograms share one scale. LastResult must be set before this is called.
			if ( LastResult.spectrogram_av != 0 )
				spectrogram_av = LastResult.spectrogram_av;
			else
			{
				foreach ( var d in result )
					spectrogram_av += d;
				spectrogram_av /= result.Length;
			}
			for ( int i = 0; i <= result.GetUpperBound( 0 ); i++ )
			{
					for ( int j = 0; j <= result.GetUpperBound( 1 ); j++ )
				{
					var d = fft_window_factor * cola * result[i, j];
					if ( bPhase )
					{
						d /= max_val;
					}
					else
					if ( bLog )
					{
						result[i, j] = 20 * Math.Log10( d );
					}
					else
						result[i, j] = d;

					// min starts at 0 and absolute values are never negative, so this assignment
					// never runs and min stays 0 unless taken from LastResult.
					if ( Math.Abs( result[i, j] ) < min )
							min = Math.Abs( result[i, j] );
				}
			}
			if ( LastResult.spectrogram_mxv != 0 )
				min = LastResult.spectrogram_mxv;
			if ( bColor )
			{
				for ( int i = 0; i <= result.GetUpperBound( 0 ); i++ )
				{
					for ( int j = 0; j <= result.GetUpperBound( 1 ); j++ )
					{
						// Values are mapped linearly from [minZ, maxZ] to [0, 4096]; anything
						// below minZ clamps to 0, and nothing caps values above maxZ.
						var d = ( result[i,j] - minZ) / (maxZ - minZ) ;// how much it is in [0, 1]
						result[i, j] = Math.Max(0f,d*4096);
					}
				}
			}
			LastResult.spectrogram_av = spectrogram_av;
			LastResult.spectrogram_mxv = min;
			return result;
		}

		/// <summary>
		/// What the main window hands over: its settings and the event Stop sets.
		/// </summary>
		public Analysis( WaveSettings settings, ManualResetEvent evCancel )
		{
			this.settings = settings;
			this.evCancel = evCancel;
			LastResult = new Result( );
			windows = WaveSettings.Windows.ToArray( );
			// (tone count, dB) pairs read by adjustAmplitudeMultitone: fewer tones than the count get
			// that gain, -10 log10 of the tones, so the total power stays near that of one tone.
			count = new double[] { 2, 0, 4, -3, 8, -6, 16, -9, 32, -12, 64, -15, 128, -18, int.MaxValue, -21 };
			r = new Random( 12345 );
			g_rand = new Random( 12345 );
			// White noise for TIE_WHITE, read in blocks of buff.Length; bf_ptr at bf_size forces the
			// first read.
			gen = new SignalGenerator( 48000, 1 ) { Type = SignalGeneratorType.White, Gain = 1 };
			buff = new float[4096];
			bf_size = bf_ptr = buff.Length;
		}

		/// <summary>
		/// Real FFT of real (n points) into spec (n/2+1 bins), or back when !forward; unnormalised
		/// like FFTW, so a round trip multiplies by n. Backwards may overwrite spec.
		/// </summary>
		private static void RealFFT( double[] real, System.Numerics.Complex[] spec, bool forward )
		{
			using ( var pr = new PinnedArray<double>( real ) )
			using ( var pc = new PinnedArray<System.Numerics.Complex>( spec ) )
			using ( var plan = FftwPlanRC.Create( pr, pc, forward ? DftDirection.Forwards : DftDirection.Backwards, PlannerFlags.Default, Environment.ProcessorCount ) )
				plan.Execute( );
		}

		/// <summary>
		/// Runs the windowed FFT over frames of fft_size samples of the first pts of L, stepping by
		/// fft_size / COLA of the window; only whole frames, but at least one (zero-padded). Each
		/// frame's n/2+1 bins are handed to add, scaled by the window factor / fft_size.
		/// </summary>
		private void SpectrumFrames( double[] L, int pts, int fft_size, bool bSingle, string window, Action<System.Numerics.Complex[]> add )
		{
			var w = settings.GetFFTWindow( fft_size, window, true );
			var scale = settings.FFTWindowFactor( window, fft_size ) / fft_size;
			var hop = Math.Max( 1, (int)( fft_size / settings.FFTWindowCOLA( window, fft_size ) ) );
			var n = Math.Min( pts, L.Length );
			var real = new double[fft_size];
			var spec = new System.Numerics.Complex[fft_size / 2 + 1];
			using ( var pr = new PinnedArray<double>( real ) )
			using ( var pc = new PinnedArray<System.Numerics.Complex>( spec ) )
			using ( var plan = FftwPlanRC.Create( pr, pc, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount ) )
			{
				int i = 0;
				do
				{
					CheckAbort( );
					var len = Math.Max( 0, Math.Min( fft_size, n - i ) );
					for ( int j = 0; j < fft_size; j++ )
						real[j] = j < len ? L[i + j] * w[j] : 0;
					plan.Execute( );
					for ( int j = 0; j < spec.Length; j++ )
						spec[j] *= scale;
					add( spec );
					i += hop;
				} while ( !bSingle && i + fft_size <= n );
			}
		}

		/// <summary>
		/// Magnitude spectrum of the first pts samples of L, fft_size/2+1 bins from 0 to Nyquist,
		/// averaged over overlapping windowed frames (window null: settings.SpectrumWindow; the hop
		/// is fft_size / its COLA, so WaveSettings.TEST_COLA applies). A sine of amplitude A on a
		/// bin reads A, so full scale is 0 dB with bLog. bPeak keeps the largest value of each bin
		/// instead of the average, bPower gives squared magnitudes (10 log10 in dB), bSingle uses the
		/// first frame only; channel only names the signal in the log.
		/// </summary>
		public double[] Spectrum( double[] L, int pts, int fft_size, bool bLog, bool bPeak, bool bPower, int channel, bool bSingle, string window )
		{
			window = window ?? settings.SpectrumWindow;
			var res = new double[fft_size / 2 + 1];
			int frames = 0;
			SpectrumFrames( L, pts, fft_size, bSingle, window, ( spec ) =>
			{
				for ( int j = 0; j < res.Length; j++ )
				{
					var m = 2 * spec[j].Magnitude;
					if ( bPower )
						m *= m;
					res[j] = bPeak ? Math.Max( res[j], m ) : res[j] + m;
				}
				frames++;
			} );
			log.Debug( $"Spectrum channel={channel} fft_size={fft_size} window={window} frames={frames}" );
			for ( int j = 0; j < res.Length; j++ )
			{
				var m = bPeak ? res[j] : res[j] / frames;
				res[j] = !bLog ? m : m <= 0 ? -300 : ( bPower ? 10 : 20 ) * Math.Log10( m );
			}
			return res;
		}

		/// <summary>
		/// Complex spectrum of the first pts samples of L: fft_size/2+1 bins from 0 to Nyquist,
		/// scaled by the window factor / fft_size, so the unnormalised inverse transform of the bins
		/// mirrored to a full spectrum gives the signal back. Over several frames each bin gets the
		/// average magnitude (bPeak: the largest) and the first frame's phase; bSingle uses the first
		/// frame only, bUnscaled leaves FFTW's scale (no window factor, no / fft_size). useWindow
		/// null means settings.SpectrumWindow. bCache returns a copy of the last result when L, its
		/// contents and the arguments are the same.
		/// </summary>
		public System.Numerics.Complex[] ComplexSpectrum( double[] L, int pts, int fft_size, bool bSingle, bool bPeak, bool bUnscaled, bool bCache, string useWindow )
		{
			var window = useWindow ?? settings.SpectrumWindow;
			int hash = 17;
			unchecked
			{
				hash = hash * 31 + ( window + pts + "/" + fft_size + bSingle + bPeak + bUnscaled ).GetHashCode( );
				for ( int i = 0; i < Math.Min( pts, L.Length ); i++ )
					hash = hash * 31 + L[i].GetHashCode( );
			}
			if ( bCache && last_spectrum != null && ReferenceEquals( last_spectrum_real, L ) && last_hash == hash )
				return (System.Numerics.Complex[])last_spectrum.Clone( );

			var mag = new double[fft_size / 2 + 1];
			System.Numerics.Complex[] first = null;
			int frames = 0;
			SpectrumFrames( L, pts, fft_size, bSingle, window, ( spec ) =>
			{
				if ( first == null )
					first = (System.Numerics.Complex[])spec.Clone( );
				for ( int j = 0; j < mag.Length; j++ )
					mag[j] = bPeak ? Math.Max( mag[j], spec[j].Magnitude ) : mag[j] + spec[j].Magnitude;
				frames++;
			} );
			var unscale = bUnscaled ? fft_size / settings.FFTWindowFactor( window, fft_size ) : 1;
			var res = new System.Numerics.Complex[mag.Length];
			for ( int j = 0; j < res.Length; j++ )
				res[j] = System.Numerics.Complex.FromPolarCoordinates( unscale * ( bPeak ? mag[j] : mag[j] / frames ), first[j].Phase );

			last_spectrum = (System.Numerics.Complex[])res.Clone( );
			last_spectrum_real = L;
			last_hash = hash;
			return res;
		}

		/// <summary>
		/// Cross-correlates n samples of L from startL with n of L1 from startL1 through FFTs zero-
		/// padded against wrap-around. Returns the correlation at the strongest peak (largest |r|)
		/// within +-maxlag (0: any), normalised by both windows' energy so 1 is identical and -1
		/// inverted, and the lag of L1 behind L there, fractional (the band-limited interpolation of
		/// the correlation refined by Newton steps) or whole.
		/// </summary>
		private Tuple<double, int, double> Correlate( double[] L, double[] L1, int startL, int startL1, int n, int maxlag, bool fractional )
		{
			int M = StatsHelper.powerof2( 2 * n );
			var a = new double[M];
			var b = new double[M];
			Array.Copy( L, startL, a, 0, n );
			Array.Copy( L1, startL1, b, 0, n );
			var A = new System.Numerics.Complex[M / 2 + 1];
			var B = new System.Numerics.Complex[M / 2 + 1];
			RealFFT( a, A, true );
			RealFFT( b, B, true );
			double ea = 0, eb = 0;
			for ( int i = 0; i < n; i++ )
			{
				ea += a[i] * a[i];
				eb += b[i] * b[i];
			}
			// conj(A) B is the spectrum of r[k] = sum a[i] b[i + k]: a delay of L1 by d peaks at k = d.
			var C = new System.Numerics.Complex[A.Length];
			for ( int k = 0; k < C.Length; k++ )
				C[k] = System.Numerics.Complex.Conjugate( A[k] ) * B[k];
			RealFFT( a, (System.Numerics.Complex[])C.Clone( ), false );

			if ( maxlag <= 0 || maxlag >= n )
				maxlag = n - 1;
			int best = 0;
			double bv = -1;
			for ( int k = -maxlag; k <= maxlag; k++ )
			{
				var v = Math.Abs( a[( k + M ) % M] );
				if ( v > bv )
				{
					bv = v;
					best = k;
				}
			}
			var norm = Math.Sqrt( ea * eb );
			var corr = norm > 0 ? a[( best + M ) % M] / M / norm : 0;
			if ( !fractional || norm == 0 )
				return Tuple.Create( corr, best, (double)best );

			// Newton steps on r'(t) = 0, with r(t) = sum g_k Re( C_k e^(i w_k t) ) over the half spectrum.
			double tau = best;
			for ( int it = 0; it < 10; it++ )
			{
				double d1 = 0, d2 = 0;
				var rot = System.Numerics.Complex.FromPolarCoordinates( 1, 2 * Math.PI * tau / M );
				var z = System.Numerics.Complex.One;
				for ( int k = 0; k < C.Length; k++ )
				{
					var c = C[k] * z;
					var wk = 2 * Math.PI * k / M;
					var g = k == 0 || k == M / 2 ? 1 : 2;
					d1 -= g * wk * c.Imaginary;
					d2 -= g * wk * wk * c.Real;
					z *= rot;
				}
				if ( d2 == 0 )
					break;
				var step = d1 / d2;
				tau = Math.Max( best - 1, Math.Min( best + 1, tau - step ) );
				if ( Math.Abs( step ) < 1e-9 )
					break;
			}
			return Tuple.Create( corr, best, tau );
		}

		/// <summary>
		/// Cross-correlation of two windows of the same position pos. Item1: the normalised
		/// correlation at the peak (negative when L1 is inverted); Item2: the whole-sample offset;
		/// Item3: the offset, fractional when asked. Offsets are what findOffset returns: the
		/// delay to apply to L1 to align it with L (minus L1's delay behind L), searched within
		/// +-size samples; both whole arrays are used, so zero padding past size is harmless.
		/// </summary>
		public Tuple<double, int, double> CrossCorrelate( double[] L, double[] L1, int size, int pos, int freq, bool fractional )
		{
			int n = Math.Min( L.Length, L1.Length );
			if ( n < 2 )
				return Tuple.Create( 0.0, 0, 0.0 );
			var c = Correlate( L, L1, 0, 0, n, size, fractional );
			return Tuple.Create( c.Item1, -c.Item2, -c.Item3 );
		}

		/// <summary>
		/// The fractional offset between size samples of L from startL and of L1 from startL1,
		/// neither reading past length: the delay to apply to L1 to align it with L, so a copy of L
		/// delayed by d reads -d. search limits the lag searched to +-search samples (0: the window).
		/// </summary>
		public double findOffset( double[] L, double[] L1, int startL, int startL1, int size, int length, int freq, int search )
		{
			int n = Math.Min( size, Math.Min( Math.Min( L.Length, length ) - startL, Math.Min( L1.Length, length ) - startL1 ) );
			if ( n < 2 || startL < 0 || startL1 < 0 )
			{
				log.Info( $"findOffset: no data at {startL}/{startL1}, size={size}, length={length}" );
				return 0;
			}
			return -Correlate( L, L1, startL, startL1, n, search, true ).Item3;
		}

		static double[] sinc_table;
		const int SINC_HALF = 32, SINC_STEPS = 512;

		/// <summary>
		/// Delays the first length samples of L by offset + drift * i samples at sample i
		/// (out[i] = L(i - offset - drift * i)), interpolating with a Kaiser-windowed sinc of
		/// 2 * SINC_HALF taps; samples from outside L read as 0. L is replaced.
		/// </summary>
		public void VariableDelay( ref double[] L, double offset, double drift, int freq, int length )
		{
			if ( sinc_table == null )
			{
				var t = new double[2 * SINC_HALF * SINC_STEPS + 2];
				var i0b = MathNet.Numerics.SpecialFunctions.BesselI0( 9 );
				for ( int i = 0; i < t.Length; i++ )
				{
					var x = (double)i / SINC_STEPS - SINC_HALF;
					var u = x / SINC_HALF;
					t[i] = Math.Abs( u ) >= 1 ? 0 : ( x == 0 ? 1 : Math.Sin( Math.PI * x ) / ( Math.PI * x ) ) * MathNet.Numerics.SpecialFunctions.BesselI0( 9 * Math.Sqrt( 1 - u * u ) ) / i0b;
				}
				sinc_table = t;
			}
			var src = L;
			var n = Math.Min( length, L.Length );
			var ret = new double[L.Length];
			Array.Copy( L, n, ret, n, L.Length - n );
			Parallel.For( 0, ( n + 65535 ) / 65536, ( blk ) =>
			{
				for ( int i = blk * 65536; i < n && i < ( blk + 1 ) * 65536; i++ )
				{
					var x = i - offset - drift * i;
					var i0 = (int)Math.Floor( x );
					var ph = ( x - i0 ) * SINC_STEPS;
					var p = (int)ph;
					var f = ph - p;
					double s = 0;
					// tap j = i0 + SINC_HALF - m sits at kernel position x - j = frac + m - SINC_HALF
					for ( int m = 0; m < 2 * SINC_HALF; m++ )
					{
						var j = i0 + SINC_HALF - m;
						if ( j < 0 || j >= src.Length )
							continue;
						var k = p + m * SINC_STEPS;
						s += src[j] * ( sinc_table[k] + ( sinc_table[k + 1] - sinc_table[k] ) * f );
					}
					ret[i] = s;
				}
			} );
			L = ret;
		}

		/// <summary>
		/// Delays L in place by offset samples (out[i] = L(i - offset)) by a phase shift over one
		/// FFT of L zero-padded against wrap-around. fixedDelay_scale holds the angular frequency of
		/// each bin for the cached length and rate.
		/// </summary>
		public void FixedDelay( double[] L, double offset, int freq )
		{
			int M = StatsHelper.powerof2( L.Length + (int)Math.Ceiling( Math.Abs( offset ) ) + 2 * SINC_HALF );
			if ( fixedDelay_scale == null || fixedDelay_len != M || fixedDelay_freq != freq )
			{
				fixedDelay_scale = new double[M / 2 + 1];
				for ( int k = 0; k < fixedDelay_scale.Length; k++ )
					fixedDelay_scale[k] = 2 * Math.PI * k / M;
				fixedDelay_len = M;
				fixedDelay_freq = freq;
			}
			var a = new double[M];
			Array.Copy( L, a, L.Length );
			var A = new System.Numerics.Complex[M / 2 + 1];
			RealFFT( a, A, true );
			for ( int k = 0; k < A.Length; k++ )
				A[k] *= System.Numerics.Complex.FromPolarCoordinates( 1.0 / M, -fixedDelay_scale[k] * offset );
			// The Nyquist bin of a real signal cannot carry a fractional delay; keep its real part.
			A[M / 2] = new System.Numerics.Complex( A[M / 2].Real, 0 );
			RealFFT( a, A, false );
			Array.Copy( a, L, L.Length );
		}

		/// <summary>
		/// The frequency in Hz of the tone in the first size samples of L, from the period of its
		/// autocorrelation: the first peak after the first zero crossing, refined by parabolic fits
		/// at that peak and at its last multiple within half the window. NaN when no peak reaches
		/// half of the zero-lag value.
		/// </summary>
		public double autoCola( double[] L, int size, int freq )
		{
			int n = Math.Min( size, L.Length );
			if ( n < 8 )
				return double.NaN;
			var mean = 0.0;
			for ( int i = 0; i < n; i++ )
				mean += L[i] / n;
			int M = StatsHelper.powerof2( 2 * n );
			var a = new double[M];
			for ( int i = 0; i < n; i++ )
				a[i] = L[i] - mean;
			var A = new System.Numerics.Complex[M / 2 + 1];
			RealFFT( a, A, true );
			for ( int k = 0; k < A.Length; k++ )
				A[k] = A[k].Real * A[k].Real + A[k].Imaginary * A[k].Imaginary;
			RealFFT( a, A, false );
			if ( a[0] <= 0 )
				return double.NaN;
			// unbiased autocorrelation, 1 at lag 0
			int half = n / 2;
			var c = new double[half + 2];
			for ( int k = 0; k < c.Length; k++ )
				c[k] = a[k] / ( n - k ) / ( a[0] / n );

			int k1 = 1;
			while ( k1 <= half && c[k1] >= 0 )
				k1++;
			if ( k1 > half )
				return double.NaN;
			double gmax = double.MinValue;
			for ( int k = k1; k <= half; k++ )
				gmax = Math.Max( gmax, c[k] );
			if ( gmax < 0.5 )
				return double.NaN;
			int p0 = k1;
			while ( p0 < half && !( c[p0] >= 0.9 * gmax && c[p0] >= c[p0 - 1] && c[p0] >= c[p0 + 1] ) )
				p0++;
			Func<int, double> peak = ( k ) =>
			{
				var den = c[k - 1] - 2 * c[k] + c[k + 1];
				return den == 0 ? k : k + 0.5 * ( c[k - 1] - c[k + 1] ) / den;
			};
			var period = peak( p0 );
			int mult = (int)( half / period );
			if ( mult > 1 )
			{
				int kc = (int)Math.Round( mult * period ), km = kc;
				for ( int k = kc - 2; k <= kc + 2; k++ )
					if ( k > 0 && k < half && c[k] > c[km] )
						km = k;
				if ( km > 0 && km < half )
					period = peak( km ) / mult;
			}
			return freq / period;
		}

		/// <summary>
		/// The noise floor of a magnitude spectrum: the mean of the bins left after clipping those
		/// above mean + 3 standard deviations, repeated until the mean moves by less than tolerance
		/// (relative).
		/// </summary>
		public double Background( double[] magnitudes, double tolerance )
		{
			var v = magnitudes.Where( x => !double.IsNaN( x ) && !double.IsInfinity( x ) ).ToArray( );
			if ( v.Length == 0 )
				return 0;
			double mean = v.Average( ), sd = v.Length > 1 ? v.StandardDeviation( ) : 0;
			for ( int it = 0; it < 100; it++ )
			{
				var lim = mean + 3 * sd;
				var kept = v.Where( x => x <= lim ).ToArray( );
				var m = kept.Average( );
				sd = kept.Length > 1 ? kept.StandardDeviation( ) : 0;
				var done = Math.Abs( m - mean ) <= tolerance * Math.Abs( mean );
				mean = m;
				if ( done )
					break;
			}
			return mean;
		}

		/// <summary>
		/// How deep L1 nulls L over length samples: the energy of L over that of L - L1, in dB.
		/// Larger is deeper; identical data gives 300, silent L gives 0.
		/// </summary>
		public double CorrelatedNullDepth( double[] L, double[] L1, int startL, int startL1, int length )
		{
			int n = Math.Min( length, Math.Min( L.Length - startL, L1.Length - startL1 ) );
			double s = 0, d = 0;
			for ( int i = 0; i < n; i++ )
			{
				var e = L[startL + i] - L1[startL1 + i];
				s += L[startL + i] * L[startL + i];
				d += e * e;
			}
			if ( s == 0 )
				return 0;
			if ( d == 0 )
				return 300;
			return 10 * Math.Log10( s / d );
		}

		/// <summary>
		/// Filters L1 in place by windowed overlap-add: frames of fft_size samples windowed by win2,
		/// hop apart, each bin multiplied by wd (read at the org_fft_size resolution) and, from bin
		/// start on, by the falling half of wind; the sum is scaled by scale / COLA. L is the work
		/// buffer, at least L1.Length + 2 * fft_size long, and is cleared first.
		/// </summary>
		public void ConvolveEQ( double[] L1, int fft_size, int org_fft_size, int hop, double[] L, int start, double[] wd, double[] wind, double[] win2, double COLA, double scale )
		{
			if ( L == null || L.Length < L1.Length + 2 * fft_size )
				L = new double[L1.Length + 2 * fft_size];
			Array.Clear( L, 0, L.Length );
			hop = Math.Max( 1, hop );
			var gain = new double[fft_size / 2 + 1];
			int taper = wd.Length - start;
			for ( int k = 0; k < gain.Length; k++ )
			{
				int w = (int)( (long)k * org_fft_size / fft_size );
				gain[k] = w < wd.Length ? wd[w] : 1;
				if ( wind != null && w >= start )
					gain[k] *= w < wd.Length ? wind[taper + w - start] : 0;
				// FFTW's round trip multiplies by fft_size
				gain[k] /= fft_size;
			}
			var real = new double[fft_size];
			var spec = new System.Numerics.Complex[fft_size / 2 + 1];
			using ( var pr = new PinnedArray<double>( real ) )
			using ( var pc = new PinnedArray<System.Numerics.Complex>( spec ) )
			using ( var forward = FftwPlanRC.Create( pr, pc, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount ) )
			using ( var inverse = FftwPlanRC.Create( pr, pc, DftDirection.Backwards, PlannerFlags.Default, Environment.ProcessorCount ) )
			{
				for ( int offset = -fft_size; offset < L1.Length; offset += hop )
				{
					CheckAbort( );
					for ( int j = 0; j < fft_size; j++ )
						real[j] = offset + j >= 0 && offset + j < L1.Length ? L1[offset + j] * win2[j] : 0;
					forward.Execute( );
					for ( int k = 0; k < spec.Length; k++ )
						spec[k] *= gain[k];
					inverse.Execute( );
					for ( int j = 0; j < fft_size; j++ )
						L[offset + fft_size + j] += real[j];
				}
			}
			for ( int i = 0; i < L1.Length; i++ )
				L1[i] = L[i + fft_size] * scale / COLA;
		}

		/// <summary>
		/// The time error of L2 against L at each of the first len samples, in samples: (L2 - L)
		/// divided by L's slope per sample (central difference), 0 where the slope is 0.
		/// </summary>
		public double[] Jitter( ref double[] L, ref double[] L2, int len )
		{
			int n = Math.Min( len, Math.Min( L.Length, L2.Length ) );
			var dx = new double[Math.Max( n, 0 )];
			for ( int i = 0; i < n && n > 1; i++ )
			{
				int lo = Math.Max( i - 1, 0 ), hi = Math.Min( i + 1, n - 1 );
				var slope = ( L[hi] - L[lo] ) / ( hi - lo );
				dx[i] = slope == 0 ? 0 : ( L2[i] - L[i] ) / slope;
			}
			return dx;
		}

		// Time interval errors for JitterForm.setTransform: each gives the time error in samples at
		// sample pos, for a jitter of peak t samples (JitterForm passes the time over two sample
		// periods, the peak of a peak-to-peak time).

		/// <summary>Random (white, uniform in +-t) from NAudio's SignalGenerator, read in blocks.</summary>
		public double TIE_WHITE( double pos, int sampFreq, double sample, double t, double freq )
		{
			if ( bf_ptr >= bf_size )
			{
				bf_size = gen.Read( buff, 0, buff.Length );
				bf_ptr = 0;
				if ( bf_size <= 0 )
					return 0;
			}
			return t * buff[bf_ptr++];
		}

		/// <summary>Proportional to the sample value (full scale gives t).</summary>
		public double TIE_CORRELATED( double pos, int sampFreq, double sample, double t, double freq )
		{
			return t * sample;
		}

		/// <summary>
		/// Close-in: noise's samples (0..1) centred to +-1 and smoothed by a one-pole 50 Hz low-pass
		/// kept in close_prev.
		/// </summary>
		public double TIE_CLOSE_IN50Hz( double pos, int sampFreq, double sample, double t, double freq, Noise noise )
		{
			var a = 1 - Math.Exp( -2 * Math.PI * 50 / sampFreq );
			close_prev += a * ( noise.NextSample( ) * 2 - 1 - close_prev );
			return t * close_prev;
		}

		/// <summary>A sine of freq Hz.</summary>
		public double TIE_SIN1K( double pos, int sampFreq, double sample, double t, double freq )
		{
			return t * Math.Sin( 2 * Math.PI * freq * pos / sampFreq );
		}
	}
}
