using System;
using System.Linq;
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
		}
	}
}
