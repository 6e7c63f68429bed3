/*
 * Measures test-tone recordings in the frequency domain and converts signals between sample rates.
 * The measurement methods take a spectrum from ComplexSpectrum, overwrite the bins that belong to
 * test tones with a background or fill level, and then either transform back to get a residual RMS
 * or fit a curve through per-tone peaks. CorrectGain and MeasureLinearity first align a
 * recording's offset and gain, then bin one signal against the other. The resamplers interpolate
 * linearly to absorb clock drift, or, in ResampleDownFFT, move overlapping FFT blocks between two
 * transform sizes. All methods read the shared settings object, and CorrectGain adds its trim
 * counts into LastResult.
 */
using FFTW.NET;
using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.Statistics;
using NLog;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Wave
{
	public partial class Analysis
	{
		#region TESTS
		/// <summary>
		/// Returns the level in dB of what is left once the first detected tone track and every
		/// track at a multiple of its position are flattened to the background level. Returns 0
		/// when autoCola yields NaN.
		/// </summary>
		public double MeasureDR(double[] L, int freq)
		{
			Complex[] fL1 = ComplexSpectrum(L, L.Length, settings.SpectrumSize, false, false, false, true, useWindow: null);
			double[] dL1 = fL1.Select(x => x.Magnitude).ToArray();
			double back = Background(dL1, 0.01);

			double step = autoCola(L, settings.SpectrumSize, freq);
			if (double.IsNaN(step)) return 0;
			// Converts the step to a spectrum index. For example, step 1000, freq 48000 and a
			// 65536-bin spectrum give 1000*2/48000*65536 = 2730.67, which truncates to bin 2730.
			int idx = (int)((double)step * 2 / freq * fL1.Length);
			double bb = dL1[idx];

			//rm first track
			for (int j = idx; j < fL1.Length && dL1[j] >= back; j++) fL1[j] = back;
			// The tests read dL1, the magnitudes taken before any overwriting, so clearing bins
			// does not shorten the walk. The downward walk stops above index 0, which leaves the
			// DC bin untouched.
			for (int j = idx; j > 0 && dL1[j] >= back; j--) fL1[j] = back;

			int i = 1;
			int first = idx;
			// Later tracks sit at 2*first, 3*first and so on, until the index passes the end of
			// the spectrum.
			idx *= 2;

			while (idx < fL1.Length)
			{
				fL1[idx] = back;
				for (int j = idx - 1; j >= 0 && dL1[j] > back; j--)
				{
					fL1[j] = back;
				}
				for (int j = idx + 1; j < fL1.Length && dL1[j] > back; j++)
				{
					fL1[j] = back;
				}
				idx += first;
				i++;
			}


			Complex[] rfL = new Complex[fL1.Length];
			using (PinnedArray<Complex> pf = new PinnedArray<Complex>(fL1))
			using (PinnedArray<Complex> pt = new PinnedArray<Complex>(rfL))
			{
				DFT.IFFT(pf, pt, PlannerFlags.Measure, System.Environment.ProcessorCount);
			}

			double sum = 0;
			for (i = 0; i < rfL.Length; i++)
			{
				sum += rfL[i].MagnitudeSquared();
			}
			double result = Math.Sqrt(sum / rfL.Length);
			// Math.Abs makes the result a positive dB figure whatever the sign of the log.
			return Math.Abs(20 * Math.Log10(result));
		}


		/// <summary>
		/// Zeroes the listed bins, transforms the remaining spectrum back into L, and returns the
		/// residual RMS divided by the input RMS. For example, 0.01 means the residual is 1% of the
		/// input.
		/// </summary>
		public double MeasureTHDN_MultiTone(ref double[] L, int freq, int[] bins, int fft_size, int from = 20, int to = 20000)
		{
			double rms1 = 0;
			double rms = Statistics.RootMeanSquare(L);
			Complex[] res = new Complex[fft_size];
			using (PinnedArray<Complex> p3 = new PinnedArray<Complex>(fft_size))
			using (PinnedArray<Complex> pr = new PinnedArray<Complex>(res))
			{
				Complex[] fL1 = ComplexSpectrum(L, L.Length, fft_size, false, false, false, false, "Dirichlet");
				int start = (int)((double)from * fft_size) / freq;
				int end = (int)((double)to * fft_size) / freq;

				for (int i = 0; i < bins.Length; i++)
				{
					int idx = bins[i];
					if (idx < fL1.Length)
					{
						double z = 0;
						// Multiplying the unit phasor by z = 0 makes each listed bin exactly zero.
						fL1[idx] = z * (new Complex(Math.Cos(fL1[idx].Phase), Math.Sin(fL1[idx].Phase)));
					}
				}

				// Each bin is mirrored to N-i as its conjugate so the complex IFFT gets a Hermitian-
				// symmetric spectrum and a real-valued output. Bin 0, the DC term, is left out.
				for (int i = 1; i < fL1.Length; i++)
				{
					p3[i] = fL1[i];
					// fft_size - i must stay a valid index, so fL1 may hold no more than fft_size
					// entries.
					p3[fft_size - i] = Complex.Conjugate(fL1[i]);
				}
				DFT.IFFT(p3, pr, PlannerFlags.Measure, System.Environment.ProcessorCount);

				rms1 = 0;
				int p3idx = 0;
				// When L is longer than the inverse transform, p3idx wraps to 0, so the residual
				// block repeats to fill L.
				for (int i = 0; i < L.Length; i++)
				{
					L[i] = pr[p3idx].Real;
					rms1 += pr[p3idx].MagnitudeSquared();

					p3idx++;
					// p3idx is advanced before the test, so outputs read from pr[0..3] and
					// pr[N-6..N-1] are zeroed in L. These samples were already added to rms1, so
					// they still count toward the returned ratio.
					if (p3idx >= pr.Length - 5 || p3idx < 5) L[i] = 0;
					if (p3idx >= pr.Length) p3idx = 0;
				}
				rms1 = Math.Sqrt(rms1 / L.Length);
			}

			return rms1 / rms;
		}

		/// <summary>
		/// Builds a band-stop FIR from a mask of the strong spectral peaks, filters a copy of L,
		/// and returns the RMS of what passes. L itself is only read.
		/// </summary>
		public double MeasureTHDN_MultiToneZZZ(ref double[] L, int freq)
		{
			double[] C = new double[L.Length];
			Array.Copy(L, C, C.Length);

			Complex[] fL1 = ComplexSpectrum(L, L.Length, settings.SpectrumSize, false, false, false, true, useWindow: null);
			double[] dL1 = fL1.Select(x => x.Magnitude).ToArray();

			double back = Background(dL1, 0.0001);
			// The threshold is 30% of the mean of the 20 largest magnitudes. Average throws on an
			// empty spectrum.
			double threshold = dL1.OrderByDescending(x => x).Take(20).Average();
			threshold *= 0.3;

			double[] rFL = new double[dL1.Length];
			for (int i = 0; i < rFL.Length; i++)
			{
				rFL[i] = 1;
			}

			for (int i = 0; i < dL1.Length; i++)
			{
				if (dL1[i] >= threshold)
				{
					// Every bin at or above the threshold clears the mask outward in both
					// directions until the magnitude drops below the background.
					for (int j = i; j < fL1.Length && dL1[j] >= back; j++)
					{
						rFL[j] = 0;
					}
					for (int j = i; j > 0 && dL1[j] >= back; j--)
					{
						rFL[j] = 0;
					}
				}
			}

			int M = rFL.Length;
			int L1 = 0;
			double A = 0;

			double dev = 10;
			// With dev = 10, temp = 201/200 = 1.005. The next line computes acosh(temp)/ln 2 ≈
			// 0.144, which is then scaled to about 288.
			double temp = (2 * dev * dev + 1) / 2 / dev / dev;
			double n = Math.Log(temp + Math.Sqrt(temp * temp - 1)) / Math.Log(2);
			n = 1000 * n * 2;

			Filter.calculateKaiserParams(1e-100, n, freq, ref L1, ref A);
			double[] fi = Filter.FirFromWin(rFL, Filter.filterType.BAND_STOP, 0, 0, M);
			// The filter length is set to the mask length M, replacing the L1 value written by
			// calculateKaiserParams.
			L1 = M;
			Filter.WindowData(fi, M, Filter.windowType.KAISER, 0, A, false);

			AudioTools.FilterWithFIR(fi, C, evCancel);
			double sum = 0;
			for (int i = 0; i < C.Length; i++)
			{
				sum += C[i] * C[i];
			}

			return Math.Sqrt(sum / C.Length);
		}
		#endregion

		/// <summary>
		/// Builds a histogram of L1 values in [-1, 1] over 2^bits buckets, averages the L2 samples
		/// that fall into each bucket, and emits one point per non-empty bucket. L2 must be at
		/// least as long as L1.
		/// </summary>
		public List<DataPoint> TransferFunction(double[] L1, double[] L2, int bits, int wantPoints)
		{
			long l = 1L << bits;
			double[] f1 = new double[l];
			int[] a1 = new int[l];

			List<DataPoint> dpts = new List<DataPoint>();

			for (int i = 0; i < L1.Length; i++)
			{
				// For example, bits = 4 gives l = 16. A value of 0.5 maps to round(1.5/2*16) = 12,
				// and the point x is 12/16*2-1 = 0.5. A value of exactly 1.0 maps to 16, which is
				// out of range and dropped.
				int idx = (int)Math.Round((L1[i] + 1) / 2 * (l));
				if (idx >= 0 && idx < l)
				{
					f1[idx] += L2[i];
					a1[idx]++;
				}
			}

			for (int i = 0; i < l; i++)
			{
				if (a1[i] != 0)
				{
					dpts.Add(new DataPoint((double)i / l * 2 - 1, f1[i] / a1[i]));
				}
			}

			return dpts;
		}

		/// <summary>
		/// Flattens each tone and its neighbourhood to a fill magnitude, inverse-transforms into L,
		/// and returns the residual RMS relative to the input RMS. L is replaced by the residual,
		/// resized to l samples.
		/// </summary>
		internal double RemoveMultitone(ref double[] L, int sampleRate, int[] bins, int fft_size, int last_freq = 0, int dither = 0)
		{
			double ret = 0;
			int fft_window_size = fft_size * 2;
			if (fft_window_size < 524288) fft_window_size = 1048576;

			fft_window_size = fft_size;
			int l = 48000;
			for (; l < fft_window_size; l += 48000) ;
			if (l > fft_window_size) l -= 48000;
			l = fft_window_size; //ignore 48k rounding

			// The reference RMS covers the same l samples that the residual later occupies.
			double rms = Statistics.RootMeanSquare(L.Take(l));

			if (last_freq == 0) last_freq = sampleRate / 2;
			// w is half the window width in bins. For example, sampleRate 48000 and
			// fft_window_size 1048576 give (int)1000 / 2 = 500.
			int w = (int)((double)sampleRate / 48000 * 1000 / 1048576 * fft_window_size) / 2;

			// fL1 is pinned as c2, the input of the backward real plan pp, so every edit to fL1
			// below feeds the inverse transform into cr2.
			Complex[] fL1 = new Complex[fft_window_size / 2 + 1];
			using (PinnedArray<Complex> c1 = new PinnedArray<Complex>(fft_window_size / 2 + 1))
			using (PinnedArray<Complex> c2 = new PinnedArray<Complex>(fL1))
			using (PinnedArray<double> cr1 = new PinnedArray<double>(fft_window_size))
			using (PinnedArray<double> cr2 = new PinnedArray<double>(fft_window_size))
			using (FftwPlanRC pp = FftwPlanRC.Create(cr2, c2, DftDirection.Backward, PlannerFlags.Estimate, Environment.ProcessorCount))
			{
				Complex[] fL = ComplexSpectrum(L, fft_size, fft_window_size, false, false, true, false, useWindow: "Kaiser");
				// This 99th-percentile magnitude caps every fill level.
				double refMedian = Statistics.Quantile(fL.Select(x => x.Magnitude), 0.99);

				for (int i = 0; i < fL.Length; i++)
				{
					fL1[i] = fL[i];
				}

				settings.GetFFTWindow(w * 2, "Kaiser", false);

				//fL1 is range 0 to Nyquist + 1
				for (int tone = 0; tone < bins.Length; tone++)
				{
					int bin = bins[tone] * (fft_window_size / fft_size);
					if (bin < fL1.Length && bin > 0)
					{
						int left = bin - w - 1;
						int right = bin + w + 1;
						left = Math.Max(0, left);
						right = Math.Min(fL1.Length - 1, right);

						//find max within Hz range and align
						int j = (int)(15 * Math.Log(bin) / Math.Log(1000) + 2); //hz range magic

						int maxbin = 0;
						double max = double.MinValue;
						for (int i = bin - j; i <= bin + j; i++)
						{
							if (i >= 0 && i < fL1.Length && fL1[i].Magnitude > max)
							{
								max = fL1[i].Magnitude;
								maxbin = i;
							}
						}
						// The original bin is itself inside the search range, so maxbin is a real
						// peak position for any non-NaN magnitudes.
						bin = maxbin;
						left = bin - w - 1;
						right = bin + w + 1;
						left = Math.Max(0, left);
						right = Math.Min(fL1.Length - 1, right);

						//fit low freqs
						if (j < 1) j = 1;
						// The fill starts as the mean of the magnitudes just outside ±w. It is
						// then capped by refMedian and by the 30% quantile of the window around
						// the peak.
						double fill = (fL1[left].Magnitude + fL1[right].Magnitude) / 2;

						double curQuan = Statistics.Quantile(fL.Skip(bin - w).Take(w * 2).Select(x => x.Magnitude), 0.3);
						fill = Math.Min(refMedian, fill); //not more than refmedian
						fill = Math.Min(fill, curQuan); //also not more than curquan

						for (int i = bin - j; i <= bin + j; i++)
						{
							if (i >= 0 && i < fL1.Length)
								fL1[i] = fill * (new Complex(Math.Cos(fL1[i].Phase), Math.Sin(fL1[i].Phase)));
						}
					}
				}

				// Any exception from the plan makes the method return 0, and L is left unchanged.
				try
				{
					pp.Execute();
				}
				catch
				{
					return 0;
				}

				double rms1 = 0;
				System.Array.Resize(ref L, l);
				for (int i = 0; i < l; i++)
				{
					// FFTW's backward transform is unnormalized, hence the division by the
					// transform size.
					L[i] = cr2[i] / fft_window_size / Math.Sqrt(2);
				}
				// The residual is low-passed at last_freq (Nyquist by default) before optional
				// TPDF dither, so both steps shape the RMS below.
				AudioTools.LPFilter(ref L, sampleRate, last_freq, 500, 0.0001, null);
				if (dither > 0)
					AudioTools.AddTDPFDither(ref L, dither);

				for (int i = 0; i < l; i++)
				{
					rms1 += L[i] * L[i] * 2 * Math.Pow(10, 4.9 / 20);
				}
				rms1 = Math.Sqrt(rms1 / l);
				ret = rms1;
			}

			return ret / rms;
		}

		/// <summary>
		/// Estimates how far the measured tone frequencies stray from their nominal bins. It fits
		/// measured = offset + slope * nominal over all tones, returns 1 - slope, and reports the
		/// intercept through offset.
		/// </summary>
		internal double FindFreqOffsetSlope(ref double[] L, int sampleRate, int[] bins, int fft_size, out double offset)
		{
			double ret = 0;

			// For example, sampleRate 48000 and fft_size 1048576 give w = 1000 bins.
			int w = (int)((double)sampleRate / 48000 * 1000 / 1048576 * fft_size);

			Tuple<double, double>[] pts = new Tuple<double, double>[bins.Length];
			Complex[] fL1 = new Complex[fft_size / 2 + 1];
			Complex[] fL = ComplexSpectrum(L, L.Length, fft_size, false, false, false, false, useWindow: "Kaiser");

			double refMedian = Statistics.Quantile(fL.Select(x => x.Magnitude), 0.99);

			for (int i = 0; i < fL.Length; i++)
			{
				fL1[i] = fL[i];
			}

			for (int tone = 0; tone < bins.Length; tone++)
			{
				int bin = bins[tone];
				if (bin < fL1.Length && bin > 0)
				{
					int left = bin - w - 1;
					int right = bin + w + 1;
					left = Math.Max(0, left);
					right = Math.Min(fL1.Length - 1, right);

					//find max within Hz range and align
					int j = (int)(10 * Math.Log(bin) / Math.Log(1000) + 2); //hz range magic

					int maxbin = 0;
					double max = double.MinValue;
					for (int i = bin - j; i <= bin + j; i++)
					{
						if (i >= 0 && i < fL1.Length && fL1[i].Magnitude > max)
						{
							max = fL1[i].Magnitude;
							maxbin = i;
						}
					}

					//centroid

					double sum = 0, np = 0;

					//fit low freqs
					double fill = (fL1[left].Magnitude + fL1[right].Magnitude) / 2;
					double curQuan = Statistics.Quantile(fL.Skip(maxbin - w).Take(w * 2).Select(q => q.Magnitude), 0.5);

					fill = Math.Min(refMedian, fill); //not more than refmedian
					fill = Math.Min(fill, curQuan); //also not more than curquan

					// The centroid weights each bin index by its magnitude, using only bins above
					// the fill level within ±j of the peak.
					for (int i = maxbin - j; i <= maxbin + j; i++)
					{
						if (i >= 0 && i < fL1.Length && Math.Abs(fL1[i].Magnitude) > fill)
						{
							sum += i * fL1[i].Magnitude;
							np += fL1[i].Magnitude;
						}
					}

					// If no bin exceeds the fill, the peak bin stands in for the centroid.
					double freq = np == 0 ? maxbin : sum / np;
					pts[tone] = new Tuple<double, double>(bin, freq);
				}
				else pts[tone] = new Tuple<double, double>(bin, bin);
			}

			// SimpleRegression.Fit returns (intercept, slope). For example, tones measured 0.1%
			// high give a slope of 1.001, and the method returns -0.001.
			var ff = MathNet.Numerics.LinearRegression.SimpleRegression.Fit(pts);
			ret = 1.0 - ff.Item2;
			offset = ff.Item1;

			return ret;
		}

		/// <summary>
		/// Takes the peak magnitude near each tone, fits a natural cubic spline of magnitude
		/// against frequency, and evaluates it in dB at every bin below last_freq. Bins at or above
		/// swidth stay 0.
		/// </summary>
		internal double[] ExtractFrequencyResponse(ref double[] L, int sampleRate, int[] bins, int fft_size, int last_freq = 0)
		{
			if (last_freq == 0) last_freq = sampleRate / 2;
			int w = (int)((double)sampleRate / 48000 * 1000 / 1048576 * fft_size);
			// For example, last_freq 24000, fft_size 1048576 and sampleRate 48000 give swidth =
			// 524288.
			int swidth = (int)((double)last_freq * fft_size / sampleRate);

			Complex[] fL = ComplexSpectrum(L, L.Length, fft_size, false, false, false, false, useWindow: "Kaiser");
			double[] ret1 = new double[bins.Length];
			double[] ret2 = new double[bins.Length];

			for (int tone = 0; tone < bins.Length; tone++)
			{
				int bin = bins[tone];
				if (bin < fL.Length && bin > 0)
				{
					int left = bin - w - 1;
					int right = bin + w + 1;
					left = Math.Max(0, left);
					right = Math.Min(fL.Length - 1, right);

					//find max within Hz range and align
					int j = (int)(8 * Math.Log(bin) / Math.Log(1000) + 2); //hz range magic
					if (j < 1) j = 1;

					double max = double.MinValue;
					for (int i = bin - j; i <= bin + j; i++)
					{
						if (i >= 0 && i < fL.Length && fL[i].Magnitude > max)
						{
							max = fL[i].Magnitude;
						}
					}
					ret1[tone] = max;
					ret2[tone] = (double)bin / fft_size * sampleRate;
				}
			}

			// InterpolateNaturalSorted expects ret2 to be in ascending frequency order, so the
			// bins need to be listed in ascending order.
			var s = MathNet.Numerics.Interpolation.CubicSpline.InterpolateNaturalSorted(ret2, ret1);
			double[] resp = new double[fL.Length];

			for (int i = 0; i < resp.Length && i < swidth; i++)
				resp[i] = Math.Log10(s.Interpolate(i / (double)fft_size * sampleRate)) * 20;

			// The curve is shifted up by the absolute value of its 80th percentile over the
			// evaluated range.
			double curMed = Math.Abs(Statistics.Quantile(resp.Take(swidth), 0.8));
			for (int i = 0; i < resp.Length && i < swidth; i++)
				resp[i] += curMed;

			return resp;
		}

		/// <summary>
		/// Finds an offset vol[0] and gain vol[1] that map L1 onto L. It compares the fit with DC
		/// against the fit without DC and, when bCorrect is set, applies the chosen correction to
		/// L1 in place.
		/// </summary>
		private double[] CorrectGain(ref double[] L, ref double[] L1, int freq, int data_length, out double[] vol2, bool includeDC = false, bool bCorrect = true, bool bTrim = true)
		{
			double correlatedOffset = 0;
			int trimFront = 0, trimEnd = 0;

			double[] rL = null, tL1 = null;
			double[] vol = findGain(ref L1, ref L, ref tL1, ref rL, 0, 0, data_length, data_length, freq, out correlatedOffset, includeDC, ref trimFront, ref trimEnd, bTrim);
			log.Info($"findGain 1 (with dc): x={vol[0]} x2={vol[1]}\r\n");

			// Trim counts accumulate into LastResult across calls rather than replacing earlier
			// values.
			if (trimFront != 0 || trimEnd != 0)
			{
				LastResult.trimFront += trimFront;
				LastResult.trimEnd += trimEnd;
			}

			CheckAbort();

			vol2 = null;
			// Without correction, the with-DC fit is returned and neither L1 nor vol2 carries a
			// result.
			if (!bCorrect)
				return vol;

			double rms = CorrelatedNullDepth(L, L1.Select(x => vol[0] + x * vol[1]).ToArray(), 0, 0, L1.Length);
			log.Info($"findGain 1 (with dc): x={vol[0]} x2={vol[1]} rms={rms}\r\n");

			double[] volNoDC = findGain(ref L1, ref L, ref tL1, ref rL, 0, 0, data_length, data_length, freq, out correlatedOffset, false, ref trimFront, ref trimEnd, bTrim);
			double rms2 = CorrelatedNullDepth(L, L1.Select(x => x * volNoDC[1]).ToArray(), 0, 0, L1.Length);
			log.Info($"findGain 1: (without DC) x={volNoDC[0]} x2={volNoDC[1]} rms={rms2}\r\n");
			// The no-DC fit wins whenever its null depth is at least as large, ties included.
			if (rms2 >= rms) vol = volNoDC;

			CheckAbort();

			if (bCorrect)
			{
				// Small corrections are skipped. For example, with tolerance 0.001, vol = [0.0002,
				// 1.0005] leaves L1 as it is.
				if (Math.Abs(vol[0]) > settings.OffsetTolerance || Math.Abs(vol[1] - 1) > settings.OffsetTolerance)
				{
					for (int i = 0; i < L1.Length; i++)
					{
						L1[i] = vol[0] + L1[i] * vol[1];
					}
				}
			}

			vol2 = null;

			return vol;
		}

		/// <summary>
		/// Gain-corrects sampleAverage against m32, bins it into 16 buckets by m32 value, and
		/// returns a function of an amplitude x in [-1, 1]. The function gives 20*log10(|sum of
		/// nearby bucket averages| / 10).
		/// </summary>
		internal Func<double, double> MeasureLinearity(ref double[] m32, ref double[] sampleAverage, int recordSampleRate)
		{
			const int wantBits = 4;
			int len = 1 << wantBits;


			int l = Math.Min(m32.Length, sampleAverage.Length);
			double[] vol2;
			CorrectGain(ref m32, ref sampleAverage, recordSampleRate, l, out vol2);
			
			List<DataPoint> pts = TransferFunction(m32, sampleAverage, wantBits, len);

			var spl = CubicSpline.InterpolateAkima(pts.Select(y => y.Y), pts.Select(x => x.X).ToArray());

			return (x) =>
			{
				// Indices scale by the actual point count, which can be below 16 when buckets are
				// empty. For example, 16 points and x = 0 give index0 = index1 = 8, so only
				// pts[8].Y is summed. x = 1 clamps to the last point.
				int index0 = (int)Math.Floor((x + 1) / 2 * pts.Count);
				if (index0 >= pts.Count) index0 = pts.Count - 1;
				int index1 = (int)Math.Ceiling((x + 1) / 2 * pts.Count);
				if (index1 >= pts.Count) index1 = pts.Count - 1;
				double min = pts[index0].X;
				double max = pts[index1].X;

				double ret = 0;

				for (int i = index0; i < pts.Count && pts[i].X <= max && pts[i].X >= min; i++) ret += pts[i].Y;
				for (int i = index0 - 1; i > 0 && pts[i].X <= max && pts[i].X >= min; i--) ret += pts[i].Y;

				return Math.Log10(Math.Abs(ret) / 10) * 20;
			};
		}

		/// <summary>
		/// Removes about ddata samples by stepping an accumulator. For example, 1000 samples with
		/// drift 0.001 give ddata = 1: input index 1 is skipped and the last output sample stays 0.
		/// The sign of the drift is ignored.
		/// </summary>
		public void Resample111(ref double[] L1, int freq, int data_length, double drift)
		{
			double ddata = Math.Abs(drift * L1.Length);
			double[] data = new double[L1.Length];
			double resampler = 0;
			int p = 0;
			var DATA_COUNT = L1.Length;
			var NEW_DATA_COUNT = L1.Length + ddata;
			resampler = NEW_DATA_COUNT - DATA_COUNT;
			for (int i = 0; p < L1.Length - 1 && i < data.Length; i++)
			{ // resample the new data
				resampler += DATA_COUNT;
				if (resampler >= NEW_DATA_COUNT)
				{
					data[p++] = L1[i];
					resampler -= NEW_DATA_COUNT;
				}
			}
			L1 = data;
		}

		/// <summary>
		/// Output sample i is the linear interpolation of L1 at position i*(1+drift). For example,
		/// drift 0.001 and i = 500 read position 500.5, the mean of L1[500] and L1[501]. Samples
		/// after the last valid position stay 0. freq and data_length are only logged.
		/// </summary>
		public void Resample(ref double[] L1, int freq, int data_length, double drift)
		{
			log.Debug(string.Format("Resample freq={0}, len={1}, drift={2}", freq, data_length, drift * 1000000 /* toPPM*/));

			double[] data = new double[L1.Length];

			int p = 0;
			double idx = 0;
			for (int i = 0; i < L1.Length && p < L1.Length; i++)
			{
				idx = (drift * i) + i;
				int whole = (int)idx;
				if (whole < 0 || whole >= data.Length - 1) break;
				data[p++] = L1[whole + 1] * (idx - whole) + L1[whole] * (1 - (idx - whole));
			}

			L1 = data;
		}

		/// <summary>
		/// Upsamples by holding each input sample until the accumulator passes freqTo, smooths with
		/// a three-tap filter, then low-passes at half of freqFrom. For example, 44100 to 48000
		/// starts the counter at 3900, so the first step takes a new sample.
		/// </summary>
		public void ResampleUp(ref double[] L1, int freqFrom, int freqTo)
		{
			log.Debug($"ResampleUp freqFrom={freqFrom}, freqTo={freqTo}");

			double[] tmp = new double[(int)(L1.Length * (double)freqTo / freqFrom)];

			double counter = 0;
			int k = 0;
			double from = freqFrom, to = freqTo;
			counter = to - from;
			double f = 0.15;

			double ml2 = 0, ml1, mc, mr = 0.0;

			mc = ml1 = ml2 = 0;
			for (int j = 0; j < tmp.Length && k < L1.Length - 1; j++)
			{
				counter += from;
				if (counter >= to)
				{
					ml2 = ml1;
					ml1 = mc;
					mc = mr = L1[k++];
					// With f = 0.15 the taps are -0.214, 1.429 and -0.214. They sum to 1, so DC
					// gain is unchanged.
					tmp[j] = ml2 * (-f / (1 - 2 * f)) + ml1 * (1 / (1 - 2 * f)) + mc * (-f / (1 - 2 * f));

					counter -= to;
				}
				else
				{
					ml2 = ml1;
					ml1 = mc;
					mc = mr;

					tmp[j] = ml2 * (-f / (1 - 2 * f)) + ml1 * (1 / (1 - 2 * f)) + mc * (-f / (1 - 2 * f));
				}
			}

			AudioTools.LPFilter(ref tmp, freqTo, freqFrom / 2, 5000, 1e-14, null);

			L1 = tmp;
		}

		/// <summary>
		/// Downsamples by overlap-add. Each windowed block of fft_size1 samples is
		/// forward-transformed, its lowest fft_size2_1/2+1 bins are copied into a smaller spectrum,
		/// and that spectrum is inverse-transformed at the smaller size. Because the copy reads
		/// that many bins from the larger spectrum, freqTo must not exceed freqFrom.
		/// </summary>
		public unsafe void ResampleDownFFT(ref double[] L1, int freqFrom, int freqTo)
		{
			log.Debug($"ResampleDownFFT freqFrom={freqFrom}, freqTo={freqTo}");

			long gcd = MathNet.Numerics.Euclid.GreatestCommonDivisor(freqFrom, freqTo);
			double fft_size = 0, fft_size2 = 0;
			fft_size = (double)freqFrom / gcd;
			fft_size2 = (double)freqTo / gcd;
			// The sizes keep the freqFrom:freqTo ratio exactly. For example, 48000 to 44100 gives
			// gcd 300, so 160:147 doubles to 327680:301056.
			while (fft_size < 262144)
			{
				fft_size *= 2;
				fft_size2 *= 2;
			}

			int fft_size1 = (int)Math.Round(fft_size);
			int fft_size2_1 = (int)Math.Round(fft_size2);

			int excess = (int)((double)L1.Length * freqTo / freqFrom);
			double[] window = settings.GetFFTWindow(fft_size1, settings.ResamplingWindow, true);
			double gcola = settings.FFTFilterCOLA(settings.ResamplingWindow, fft_size1);
			int fft_size3 = (int)(fft_size1 / gcola);
			double gwf = settings.FFTWindowFactor(settings.ResamplingWindow, fft_size1);
			int gidx = 0;
			double[] tmp = new double[excess + fft_size1 * 3];
			int zsz = fft_size1;
			int zsz2 = (int)((long)zsz * freqTo / freqFrom);
			using (AlignedArray<double> gL1 = new AlignedArray<double>(32, fft_size1))
			using (AlignedArray<Complex> fL1 = new AlignedArray<Complex>(32, fft_size1 / 2 + 1))
			using (AlignedArray<Complex> fL1b = new AlignedArray<Complex>(32, fft_size2_1 / 2 + 1))
			using (AlignedArray<double> gL1b = new AlignedArray<double>(32, fft_size2_1))
			using (FftwPlanRC p = FftwPlanRC.Create(gL1, fL1, DftDirection.Forward, PlannerFlags.Measure, Environment.ProcessorCount),
				p1 = FftwPlanRC.Create(gL1b, fL1b, DftDirection.Backward, PlannerFlags.Measure, Environment.ProcessorCount))
			{
				double* pa = (double*)gL1.Pointer;
				Complex* qa = (Complex*)fL1.Pointer;
				double* pb = (double*)gL1b.Pointer;
				Complex* qb = (Complex*)fL1b.Pointer;

				int first_batch = 1;
				// Starting at -zsz puts a block of leading silence in front of the data, so the
				// first real samples get full window overlap. Its zsz2 output samples are skipped
				// at the end.
				for (int j = -zsz; j < L1.Length; j += fft_size3)
				{
					CheckAbort();

					// left_over is the number of real samples in this block. Positions past the
					// end of L1 are zero-padded below.
					int left_over = Math.Min(fft_size1, L1.Length - j);
					if (left_over < 0) left_over = 0;
					if (j < 0)
					{
						int i2 = 0;
						for (int i = j; i2 < left_over; i++)
						{
							if (i < 0) pa[i2] = 0;
							else pa[i2] = L1[i] * window[i2];
							i2++;
						}
					}
					else
					{
						for (int i = 0; i < left_over; i++)
						{
							pa[i] = L1[j + i] * window[i];
						}
					}
					for (int i = left_over; i < gL1.Length; i++)
					{
						pa[i] = 0;
					}

					p.Execute();
					System.Buffer.MemoryCopy(qa, qb, fL1b.Length * sizeof(Complex), fL1b.Length * sizeof(Complex));
					p1.Execute();

					for (int i = 0; i < gL1b.Length; i++)
					{
						tmp[gidx + i] += pb[i];
					}

					// The output position is recomputed from the block count instead of being
					// accumulated, so rounding does not build up over many blocks.
					gidx = (int)((double)fft_size2_1 * first_batch / gcola);
					first_batch++;
				}
			}

			System.Array.Resize(ref L1, excess);
			for (int i = 0; i < L1.Length; i++)
			{
				// The output drops the lead-in and is normalized by the window factor, the overlap
				// count and the unnormalized transform size.
				L1[i] = tmp[i + zsz2] * gwf / gcola / fft_size1;
			}
		}

		/// <summary>
		/// Copies bin j straight across for every j below tmp_fd.Length - 1. All other entries of
		/// tmp_resized keep their values.
		/// </summary>
		private void InterpolateFFTBins(Complex[] tmp_fd, Complex[] tmp_resized, double inc)
		{
			for (int j = 0; j < tmp_resized.Length; j++)
			{
				int idx = j;
				if (idx >= 0 && idx < tmp_fd.Length - 1)
				{
					tmp_resized[j] = tmp_fd[idx];
				}
			}
		}

		/// <summary>
		/// Low-passes first so content above the new Nyquist is removed, then reads L1 by linear
		/// interpolation at positions j*freqFrom/freqTo. For example, 48000 to 44100 gives a step
		/// of about 1.088. The last input sample is copied without interpolation.
		/// </summary>
		public void ResampleDownORIG(ref double[] L1, double freqFrom, double freqTo)
		{
			log.Debug($"ResampleDown freqFrom={freqFrom}, len={L1.Length}, freqTo={freqTo}");

			//filter BEFORE converting from higher to lower frequency
			AudioTools.LPFilter(ref L1, (int)freqFrom, (int)(freqTo / 2) - 1000, 500, 0.0001);

			double[] tmp = new double[(int)(L1.Length * freqTo / freqFrom)];

			double counter = 0;
			double inc = freqFrom / freqTo;

			for (int j = 0; j < tmp.Length; j++)
			{
				counter = inc * j;
				int idx = (int)counter;
				if (idx >= L1.Length) break;
				if (idx >= 0 && idx < L1.Length - 1)
				{
					tmp[j] = (L1[idx + 1] * (counter - idx) + L1[idx] * (1 - (counter - idx)));
				}
				else
				{
					tmp[j] = L1[idx];
				}
			}

			L1 = tmp;
		}

		/// <summary>
		/// A null input is left as it is. Both rates are truncated to int before the FFT resampler
		/// runs.
		/// </summary>
		public void ResampleDown(ref double[] L1, double freqFrom, double freqTo)
		{
			if (L1 == null)
				return;

			log.Debug($"ResampleDown freqFrom={freqFrom}, len={L1.Length}, freqTo={freqTo}");
			ResampleDownFFT(ref L1, (int)freqFrom, (int)freqTo);
		}
	}
}
