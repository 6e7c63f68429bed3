using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Wave;
using Xunit;

namespace Wave.Tests
{
	public class AnalysisTests
	{
		const int Freq = 48000;

		static Analysis NewAnalysis( )
		{
			return new Analysis( new WaveSettings( ), new ManualResetEvent( false ) );
		}

		// White noise averaged over two samples: its top octave is damped, as in a real recording.
		static double[] Noise( int n, int seed )
		{
			var r = new Random( seed );
			var w = Enumerable.Range( 0, n + 1 ).Select( i => r.NextDouble( ) * 2 - 1 ).ToArray( );
			return Enumerable.Range( 0, n ).Select( i => 0.4 * ( w[i] + w[i + 1] ) ).ToArray( );
		}

		static double[] Sine( double f, int n, double amp = 0.5 )
		{
			return Enumerable.Range( 0, n ).Select( i => amp * Math.Sin( 2 * Math.PI * f * i / Freq ) ).ToArray( );
		}

		[Fact]
		public void MatchGivesBackDelayGainAndDrift( )
		{
			var a = NewAnalysis( );
			int n = 60 * Freq;
			var reference = Noise( n, 2 );
			// The comparison: 0.8 times the reference, 3.3 samples late and drifting 5 ppm later.
			var comparison = reference.Select( x => 0.8 * x ).ToArray( );
			a.VariableDelay( ref comparison, 3.3, 5e-6, Freq, n );

			// Offsets and drift come back as the correction to apply, so with the opposite sign.
			var drift = a.ComputeDrift( reference, comparison, Freq, n, out _, out _, out _ );
			Assert.InRange( drift, -5.3e-6, -4.7e-6 );

			a.VariableDelay( ref comparison, 0, drift, Freq, n );
			var offset = a.findOffset( reference, comparison, 0, 0, 524288, n, Freq, 0 );
			Assert.InRange( offset, -3.35, -3.25 );

			int trimStart = 0, trimEnd = 0;
			double[] right = null, right1 = null;
			var gain = a.findGain( ref comparison, ref reference, ref right, ref right1, 0, 0, n, n, Freq, out _, false, ref trimStart, ref trimEnd, false );
			Assert.InRange( gain[1], 1.245, 1.255 );
		}

		[Fact]
		public void DriftWithNothingToFitIsNone( )
		{
			// An exact copy: no window is off by more than 0.25, so there is no drift and no offset.
			var a = NewAnalysis( );
			var reference = Noise( 300000, 8 );
			Assert.Equal( 0, a.ComputeDrift( reference, (double[])reference.Clone( ), Freq, reference.Length, out _, out _, out double start ) );
			Assert.Equal( 0, start );

			// In measurement mode a comparison 2 samples early stops the probes at the first one.
			var m = new Analysis( new WaveSettings { enableMeasurement = true }, new ManualResetEvent( false ) );
			var early = (double[])reference.Clone( );
			m.FixedDelay( early, -2, Freq );
			double error = 0, drift = 0;
			MathNet.Numerics.Interpolation.IInterpolation smooth = null;
			Assert.Null( m.ComputeDriftSpline( reference, early, Freq, reference.Length, out _, 20, true, ref error, ref drift, true, ref smooth ) );
		}

		[Fact]
		public void GainFitTrimsADifferingEndAndFallsBackToUnity( )
		{
			var a = NewAnalysis( );
			int n = 8 * Freq;
			var reference = Noise( n, 9 );
			// The comparison's last half second is silent: that much is trimmed from its end.
			var comparison = reference.Select( ( x, i ) => i < n - Freq / 2 ? x : 0 ).ToArray( );
			int trimStart = 0, trimEnd = 0;
			double[] right = null, right1 = null;
			a.findGain( ref comparison, ref reference, ref right, ref right1, 0, 0, n, n, Freq, out _, false, ref trimStart, ref trimEnd );
			Assert.Equal( 0, trimStart );
			Assert.InRange( trimEnd, Freq / 2 - 10, Freq / 2 );

			// Silence leaves nothing to fit: unity gain, [0] the intercept and [1] the slope.
			var silence = new double[100000];
			Assert.Equal( new double[] { 0, 1, 0 }, a.findNonLinearGain( ref silence, ref silence, 0, 0, 0, 0, Freq, out _, true ) );
		}

		[Fact]
		public void MultitoneThdnLeavesTheResidueAndLinearityReadsBothHalves( )
		{
			var a = NewAnalysis( );
			int n = 65536;
			// A tone on bin 100, which is removed, and a residue 40 dB down on bin 300.
			var L = Enumerable.Range( 0, n ).Select( i => 0.5 * Math.Sin( 2 * Math.PI * 100 * i / n ) + 0.005 * Math.Sin( 2 * Math.PI * 300 * i / n ) ).ToArray( );
			var thdn = a.MeasureTHDN_MultiTone( ref L, Freq, new[] { 100 }, n );
			Assert.InRange( 20 * Math.Log10( thdn ), -40.1, -39.9 );
			for ( int i = 5; i < n - 6; i++ )
				Assert.Equal( 0.005 * Math.Sin( 2 * Math.PI * 300 * i / n ), L[i], 6 );

			// An exact copy of noise over the whole range: a level reads back as itself, -0.5 as 0.5.
			var r = new Random( 10 );
			var m32 = Enumerable.Range( 0, 200000 ).Select( i => r.NextDouble( ) * 2 - 1 ).ToArray( );
			var copy = (double[])m32.Clone( );
			var linearity = a.MeasureLinearity( ref m32, ref copy, Freq );
			Assert.InRange( linearity( 0.5 ), 20 * Math.Log10( 0.05 ) - 0.1, 20 * Math.Log10( 0.05 ) + 0.1 );
			Assert.InRange( linearity( -0.5 ), 20 * Math.Log10( 0.05 ) - 0.1, 20 * Math.Log10( 0.05 ) + 0.1 );
		}

		[Theory]
		[InlineData( 0.37 )]
		[InlineData( -0.81 )]
		[InlineData( 7.5 )]
		public void FindOffsetReadsBackAFractionalDelay( double delay )
		{
			var a = NewAnalysis( );
			var reference = Noise( 200000, 5 );
			var comparison = (double[])reference.Clone( );
			a.VariableDelay( ref comparison, delay, 0, Freq, comparison.Length );
			Assert.InRange( a.findOffset( reference, comparison, 0, 0, 131072, comparison.Length, Freq, 0 ), -delay - 0.01, -delay + 0.01 );

			comparison = (double[])reference.Clone( );
			a.FixedDelay( comparison, delay, Freq );
			Assert.InRange( a.findOffset( reference, comparison, 0, 0, 131072, comparison.Length, Freq, 0 ), -delay - 0.01, -delay + 0.01 );
		}

		[Fact]
		public void AutoColaFindsA1kHzTone( )
		{
			var a = NewAnalysis( );
			Assert.InRange( a.autoCola( Sine( 1000, 65536 ), 65536, Freq ), 999.9, 1000.1 );
			Assert.True( double.IsNaN( a.autoCola( Noise( 65536, 7 ), 65536, Freq ) ) );
		}

		[Fact]
		public void CorrelatedNullDepthIsDeeperForACloserCopy( )
		{
			var a = NewAnalysis( );
			var reference = Noise( 100000, 3 );
			var other = Noise( 100000, 4 );
			var close = reference.Select( ( x, i ) => x + 0.01 * other[i] ).ToArray( );
			var far = reference.Select( ( x, i ) => x + 0.1 * other[i] ).ToArray( );
			var deep = a.CorrelatedNullDepth( reference, close, 0, 0, reference.Length );
			var shallow = a.CorrelatedNullDepth( reference, far, 0, 0, reference.Length );
			Assert.InRange( deep - shallow, 19, 21 );
		}

		[Fact]
		public void SpectrogramAndCepstrogramRunOnANewAnalysis( )
		{
			var a = NewAnalysis( );
			var L = Noise( 100000, 6 );

			var spectrogram = a.Spectrogram( L, L.Length, 4096, 64 );
			Assert.Equal( 64, spectrogram.GetLength( 0 ) );
			Assert.Equal( 2048, spectrogram.GetLength( 1 ) );
			Assert.Contains( spectrogram.Cast<double>( ), x => x > 0 );

			var cepstrogram = a.Cepstrogram( L, L.Length, 1024 );
			Assert.Equal( 1024, cepstrogram.GetLength( 0 ) );
			Assert.Contains( cepstrogram.Cast<double>( ), x => x > 0 );

			// 128 chunks of 781 samples: the first level's 394 details are more than 32 columns.
			var scaleogram = (double[,])typeof( Analysis ).GetMethod( "Scaleogram", BindingFlags.NonPublic | BindingFlags.Instance )
				.Invoke( a, new object[] { L, L.Length, 64, 0, false } );
			Assert.Equal( 32, scaleogram.GetLength( 1 ) );
		}
	}
}
