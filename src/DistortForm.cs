/*
 * Loads a reference and a comparison recording, aligns the comparison to the reference, measures
 * what is left, and then plays, exports and reports the signals. Loading reads one channel into
 * doubles, and the comparison also passes through the noise and jitter settings. DoMatch runs on a
 * task: it resamples, shifts, corrects drift, gain and optionally EQ, then stores the matched
 * pair, their difference and a Result. Figures turns this state into rows for both the text box
 * and the HTML report. One ManualResetEvent, shared with Analysis and AudioTools, carries Stop
 * into long work, and task or audio-thread updates reach controls only through UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MathNet.Numerics.Interpolation;
using NAudio.CoreAudioApi;
using NAudio.Flac;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Wave
{
    /// <summary>
    /// The main window: loads a reference and a comparison, matches the comparison to the
    /// reference, and plays, exports and reports the result.
    /// </summary>
    public partial class DistortForm : Form
    {
        /// <summary>
        /// The window title and the name in message boxes and report headings.
        /// </summary>
        public static string AppName = "Wave";
        /// <summary>
        /// Where the batch report dialog starts.
        /// </summary>
        public string appFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// One settings object shared by Analysis, AudioTools and the player, so a menu change is
        /// seen by all of them.
        /// </summary>
        internal WaveSettings settings = new WaveSettings();
        internal Analysis analysis;
        internal AudioPlayer player = new AudioPlayer();
        /// <summary>
        /// Manual reset: once Stop sets it, it stays set until Match or FullReport resets it, so
        /// every later CheckAbort in the same run throws.
        /// </summary>
        private ManualResetEvent evCancel = new ManualResetEvent(false);
        /// <summary>
        /// Both settings windows are created on first use and then kept, so their values survive
        /// being closed and reopened.
        /// </summary>
        internal NoiseForm noiseForm;
        internal JitterForm jitterForm;
        /// <summary>
        /// Each flag turns true the first time its window applies settings and is never cleared, so
        /// Transform keeps applying that effect from then on.
        /// </summary>
        private bool noiseSet, jitterSet;
        /// <summary>
        /// Settings > EQ Match: the match also evens out the comparison's frequency response.
        /// </summary>
        internal bool eqMatch;
        /// <summary>
        /// Kept after first use, so the export choice made last time is still selected when the
        /// dialog opens again.
        /// </summary>
        private frmExport exportForm;
        /// <summary>
        /// A one-element array passed by ref to the player and the blind A/B provider, so both read
        /// the same volume.
        /// </summary>
        private double[] volume = { 1.0 };
        /// <summary>
        /// Backing field for Driver; null until a device is picked or the first device is taken by
        /// default.
        /// </summary>
        private string driver;
        /// <summary>
        /// A separate output used only by blind A/B; StopPlayback disposes it and sets it back to
        /// null.
        /// </summary>
        private WaveOut blindOut;
        /// <summary>
        /// True while the player holds a device; the end of the signal or Stop releases it.
        /// </summary>
        internal bool playing;
        /// <summary>
        /// The rate of what is playing, used to turn the player's positions into seconds for the
        /// status bar.
        /// </summary>
        private int playRate;
        /// <summary>
        /// The last status text from the player, formatted as playing or stopped plus position and
        /// length in seconds.
        /// </summary>
        internal string playStatus = "Stopped";

        /// <summary>
        /// File paths of the two signals, shown in Figures and on the spectra plot.
        /// </summary>
        internal string refName, compName;
        internal int refRate, compRate;
        /// <summary>
        /// compLoaded is the comparison as read; compData is that with the noise and jitter set.
        /// </summary>
        internal double[] refData, compLoaded, compData;
        /// <summary>
        /// Both signals as the last match left them, at matchRate, and their difference.
        /// </summary>
        internal double[] refMatched, compMatched, delta;
        /// <summary>
        /// Always the reference's rate, since DoMatch resamples the comparison to it.
        /// </summary>
        internal int matchRate;
        /// <summary>
        /// Null until a match completes and reset to null by each load, which hides the match rows
        /// and blocks report and export.
        /// </summary>
        internal Result result;
        /// <summary>
        /// The latest match task; Match replaces it on each run without waiting for the previous
        /// one.
        /// </summary>
        internal Task matchTask;

        public DistortForm()
        {
            // The designer wires menu handlers here, before analysis exists, but none of them runs
            // until the window is shown.
            InitializeComponent();
            // Analysis gets the same settings and cancel event, so Stop also reaches its long
            // loops.
            analysis = new Analysis(settings, evCancel);
            // AudioTools is set through static fields, so the last window constructed wins.
            AudioTools.settings = settings;
            AudioTools.evCancel = evCancel;
            // The player raises this event from the audio thread; the handler updates the status
            // only through SetStatus.
            player.OnStateChange += Player_OnStateChange;
        }

        public void SetAbort()
        {
            // Only signals; the running work stops at its next CheckAbort.
            evCancel.Set();
        }

        public void CheckAbort()
        {
            // WaitOne(0) polls without blocking. The thrown message "Aborted" is what Match shows
            // in the status bar.
            if (evCancel.WaitOne(0))
                throw new Exception("Aborted");
        }

        /// <summary>
        /// Runs on the window's thread when there is one; a window that was never shown skips it.
        /// </summary>
        private void UI(Action a)
        {
            // BeginInvoke queues the action and returns at once; without a window handle, for
            // example during a FullReport with a hidden window, the action is dropped.
            if (IsHandleCreated)
                BeginInvoke(a);
        }

        #region Files
        /// <summary>
        /// Reads the first channel of a WAV or FLAC file.
        /// </summary>
        internal static double[] ReadAudio(string path, out int rate)
        {
            // The extension test ignores case, so ".FLAC" also opens with FlacReader; any other
            // extension goes to WaveFileReader.
            using (WaveStream reader = Path.GetExtension(path).ToLower() == ".flac" ? (WaveStream)new FlacReader(path) : new WaveFileReader(path))
            {
                var format = reader.WaveFormat;
                // WAVE_FORMAT_EXTENSIBLE: the sub-format GUID at byte 6 of the extra data starts with the plain format tag.
                var samples = (format.Encoding == WaveFormatEncoding.Extensible && format is WaveFormatExtraData extra
                    ? new RawSourceWaveStream(reader, WaveFormat.CreateCustomFormat((WaveFormatEncoding)BitConverter.ToUInt16(extra.ExtraData, 6),
                        format.SampleRate, format.Channels, format.AverageBytesPerSecond, format.BlockAlign, format.BitsPerSample))
                    : reader).ToSampleProvider();
                // Channels and rate come from the converted provider, which is what the loop
                // reads.
                int channels = samples.WaveFormat.Channels;
                rate = samples.WaveFormat.SampleRate;
                // One second of interleaved audio; the length is a whole number of frames, so
                // stepping by channels lands on the first channel of each frame when reads return
                // whole frames.
                var buffer = new float[rate * channels];
                var data = new List<double>();
                int read;
                // Read returns 0 at the end of the stream, which ends the loop; other channels are
                // skipped. For example, stereo at 44100 Hz keeps 44100 of each 88200 values read.
                while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i += channels)
                        data.Add(buffer[i]);
                }
                // The values are the sample provider's floats widened to double, so full scale is
                // about ±1 whatever the file's bit depth.
                return data.ToArray();
            }
        }

        internal void LoadFile(string path, bool reference)
        {
            // Reading happens first, so a file that fails to read leaves every field as it was.
            var data = ReadAudio(path, out int rate);
            if (reference)
            {
                refName = path;
                refRate = rate;
                // The reference is stored as read; no noise or jitter is applied to it.
                refData = data;
            }
            else
            {
                compName = path;
                compRate = rate;
                compLoaded = data;
                // The raw comparison is kept so that Reapply can rebuild compData from it without
                // stacking effects.
                compData = Transform(compLoaded);
            }
            // Clearing result hides the old match rows; refMatched, compMatched and delta stay
            // until the next match.
            result = null;
            // Queued, because FullReport calls this from a task.
            UI(ShowInfo);
        }

        private void OpenFile(bool reference)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "Audio Files (*.wav;*.flac)|*.wav;*.flac|All Files (*.*)|*.*";
            dlg.Title = reference ? "Open Reference" : "Open Comparison";
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;
            try
            {
                LoadFile(dlg.FileName, reference);
            }
            catch (Exception ex)
            {
                // Read errors end in a message box and the loaded signals stay unchanged.
                MessageBox.Show(this, string.Format("Can't read {0}: {1}", dlg.FileName, ex.Message), AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void miOpenReference_Click(object sender, EventArgs e)
        {
            OpenFile(true);
        }

        private void miOpenComparison_Click(object sender, EventArgs e)
        {
            OpenFile(false);
        }
        #endregion

        #region Match
        /// <summary>
        /// Matches the comparison to the reference on a task; SetAbort stops it.
        /// </summary>
        internal Task Match()
        {
            // Reset first, so a Stop pressed after the last run does not abort this one at its
            // first CheckAbort.
            evCancel.Reset();
            SetStatus("Matching...");
            // The task is not awaited here. A failure shows its message in the status bar and is
            // rethrown, which leaves the task faulted and skips ShowInfo.
            matchTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    DoMatch();
                    SetStatus("Matched");
                }
                catch (Exception ex)
                {
                    SetStatus(ex.Message);
                    throw;
                }
                UI(ShowInfo);
            });
            return matchTask;
        }

        private void DoMatch()
        {
            // Works on copies, so refData and compData stay untouched, and nothing is published
            // until the end.
            var r = new Result();
            int freq = refRate;
            var L = (double[])refData.Clone();
            var L1 = (double[])compData.Clone();
            if (compRate != freq)
                analysis.Resample(ref L1, compRate, freq, 0);
            CheckAbort();

            // The whole offset from the correlation of the first stretch of both, as a whole
            // number of samples; the fraction is left to the drift fit below.
            int n = Math.Min(Math.Min(L.Length, L1.Length), 1 << 20);
            // Halving when the power of two overshoots n keeps the correlation window within the
            // first n samples of both signals.
            int size = StatsHelper.powerof2(n);
            if (size > n)
                size /= 2;
            var corr = analysis.CrossCorrelate(L.Take(size).ToArray(), L1.Take(size).ToArray(), size, 0, freq, true);
            // Item3 is negated and rounded. For example, Item3 = -12.4 gives shift 12, which drops
            // the comparison's first 12 samples; Item3 = 7.6 gives -8, which prepends 8 zeros.
            int shift = (int)Math.Round(-corr.Item3);
            L1 = shift >= 0 ? L1.Skip(shift).ToArray() : new double[-shift].Concat(L1).ToArray();
            r.offset = shift;
            // A negative correlation peak means opposite polarity, so the comparison is negated
            // before the drift fit.
            r.inverted = corr.Item1 < 0;
            if (r.inverted)
                L1 = L1.Select(x => -x).ToArray();
            CheckAbort();

            double error = 0, drift = 0;
            IInterpolation smooth = null;
            // With no spline back, no drift is applied, driftPPM stays 0 and the offset keeps only
            // the whole shift and the later fraction.
            var spline = analysis.ComputeDriftSpline(L, L1, freq, Math.Min(L.Length, L1.Length), out int inc, 20, true, ref error, ref drift, true, ref smooth);
            if (spline != null)
            {
                // The fit is a line, so the band-limited VariableDelay applies it in place of
                // VariableResample's linear interpolation, which dulls the highs.
                analysis.VariableDelay(ref L1, spline.Interpolate(0), drift, freq, L1.Length);
                // The spline's value at time 0 is the delay applied at the start and is taken off
                // the reported offset.
                r.offset -= spline.Interpolate(0);
                // Sign flipped and scaled to parts per million; drift = 2e-6 reports -2 ppm.
                r.driftPPM = -drift * 1e6;
            }
            // What is left of the offset after the drift fit, as a fraction of a sample.
            double fraction = analysis.findOffset(L, L1, 0, 0, size, size, freq, 0);
            // The fraction is applied to L1 in place, then subtracted from the reported offset, so
            // offset sums every shift the comparison went through.
            analysis.FixedDelay(L1, fraction, freq);
            r.offset -= fraction;
            CheckAbort();

            double[] R = null, R1 = null;
            int len = Math.Min(L.Length, L1.Length);
            // R and R1 are null because only one channel is matched. findGain may trim both
            // signals, and the trimmed counts go into the Result.
            var vol = analysis.findGain(ref L1, ref L, ref R, ref R1, 0, 0, len, len, freq, out double dcOffset, false, ref r.trimFront, ref r.trimEnd);
            // vol[0] is added and vol[1] scales, so the comparison ends up at the reference's
            // level and DC.
            L1 = L1.Select(x => vol[0] + x * vol[1]).ToArray();
            // vol[1] = 0.5 reports -6.02 dB and 2 reports +6.02 dB.
            r.gain = 20 * Math.Log10(vol[1]);
            // Read at match time; ticking EQ Match does not rematch by itself.
            if (eqMatch)
                analysis.ApplyFreqCalibration(ref L, ref L1, ref R, ref R1, freq, null, settings.SpectrumSize, 0);
            CheckAbort();

            len = Math.Min(L.Length, L1.Length);
            // Both are cut to the shorter length so the difference and the measures compare sample
            // by sample.
            Array.Resize(ref L, len);
            Array.Resize(ref L1, len);
            // The delta is comparison minus reference.
            var d = L1.Zip(L, (x, y) => x - y).ToArray();
            r.rmsDelta = analysis.DB(L, L1);
            r.rmsA = 20 * Math.Log10(analysis.RMSA(ref d, freq));
            r.nullDepth = analysis.CorrelatedNullDepth(L, L1, 0, 0, len);

            // Fields are written only after every step succeeds, so an abort or error leaves the
            // previous match in place; result is set last.
            refMatched = L;
            compMatched = L1;
            delta = d;
            matchRate = freq;
            result = r;
        }

        private void miMatch_Click(object sender, EventArgs e)
        {
            // Match needs both signals, since DoMatch clones and reads both.
            if (refData == null || compData == null)
            {
                MessageBox.Show(this, "Open a reference and a comparison first", AppName);
                return;
            }
            // Errors from the task show only in the status bar.
            Match();
        }

        /// <summary>
        /// Loads both files and matches them; the task ends when the match does.
        /// </summary>
        public Task FullReport(string reportName, string refName, string compareName)
        {
            // Unlike Match, no status is shown; a read or match error faults the returned task for
            // the caller to observe.
            evCancel.Reset();
            return Task.Factory.StartNew(() =>
            {
                LoadFile(refName, true);
                LoadFile(compareName, false);
                DoMatch();
                // LoadFile has already queued ShowInfo twice; this last one shows the match rows.
                UI(ShowInfo);
            });
        }

        private void SetStatus(string text)
        {
            // Queued on the window's thread, because both the match task and the audio thread call
            // this.
            UI(() => lblStatus.Text = text);
        }

        private List<Tuple<string, string>> Figures()
        {
            // Rows are (label, value) pairs that ShowInfo joins as text and generateReport encodes
            // as table rows.
            var f = new List<Tuple<string, string>>();
            if (refData != null)
                f.Add(Tuple.Create("Reference", string.Format("{0}, {1} Hz, {2:F3} s", refName, refRate, refData.Length / (double)refRate)));
            if (compData != null)
                f.Add(Tuple.Create("Comparison", string.Format("{0}, {1} Hz, {2:F3} s", compName, compRate, compData.Length / (double)compRate)));
            // Read once into a local, so every row comes from the same Result even if a match ends
            // meanwhile.
            var r = result;
            if (r != null)
            {
                f.Add(Tuple.Create("Offset", string.Format("{0:F3} samples", r.offset)));
                f.Add(Tuple.Create("Phase", r.inverted ? "inverted" : "not inverted"));
                f.Add(Tuple.Create("Drift", string.Format("{0:F3} ppm", r.driftPPM)));
                f.Add(Tuple.Create("Gain", string.Format("{0:F3} dB", r.gain)));
                f.Add(Tuple.Create("Trimmed", string.Format("{0} samples from the front, {1} from the end", r.trimFront, r.trimEnd)));
                f.Add(Tuple.Create("RMS of delta", string.Format("{0:F2} dB", r.rmsDelta)));
                f.Add(Tuple.Create("A-weighted RMS of delta", string.Format("{0:F2} dB", r.rmsA)));
                f.Add(Tuple.Create("Correlated null depth", string.Format("{0:F2} dB", r.nullDepth)));
            }
            return f;
        }

        private void ShowInfo()
        {
            txtInfo.Text = string.Join(Environment.NewLine, Figures().Select(x => x.Item1 + ": " + x.Item2));
        }
        #endregion

        #region Noise and jitter
        /// <summary>
        /// The comparison with the jitter and then the noise of the two settings windows.
        /// </summary>
        private double[] Transform(double[] x)
        {
            // The output starts as a copy, so samples the jitter step cannot place keep their
            // input value.
            var y = (double[])x.Clone();
            if (jitterSet)
            {
                // Settings are refreshed at the comparison's rate each time this runs.
                jitterForm.setTransform(compRate, ref analysis);
                var tie = jitterForm.TIE;
                if (tie.Length > 0)
                {
                    for (int i = 0; i < x.Length; i++)
                    {
                        double t = i;
                        // Each time-error function adds its displacement to the ideal position i,
                        // so several jitter terms add up.
                        foreach (var f in tie)
                            t += f(i, compRate, x[i], 0, 0);
                        // Linear interpolation between the two neighbours. For example, t = 100.25
                        // gives k = 100 and y = x[100] + 0.25 * (x[101] - x[100]); k outside 0 to
                        // length - 2 keeps x[i].
                        int k = (int)Math.Floor(t);
                        if (k >= 0 && k < x.Length - 1)
                            y[i] = x[k] + (x[k + 1] - x[k]) * (t - k);
                    }
                }
            }
            // Noise is applied after jitter, to the already jittered samples.
            if (noiseSet)
            {
                noiseForm.setTransform(compRate);
                for (int i = 0; i < y.Length; i++)
                    y[i] = noiseForm.transformSample(y[i], i);
            }
            return y;
        }

        internal void OnSetNoise()
        {
            noiseSet = true;
            Reapply();
        }

        internal void OnSetJitter()
        {
            jitterSet = true;
            Reapply();
        }

        private void Reapply()
        {
            // Nothing to rebuild before a comparison is loaded; the flags set by the callers still
            // apply at the next load.
            if (compLoaded == null)
                return;
            compData = Transform(compLoaded);
            if (refData != null)
                Match();
        }

        private void miNoise_Click(object sender, EventArgs e)
        {
            // Created and subscribed once, so the callback is not attached twice when the menu is
            // used again.
            if (noiseForm == null)
            {
                noiseForm = new NoiseForm();
                noiseForm.OnSetNoise += OnSetNoise;
            }
            noiseForm.Show(this);
        }

        private void miJitter_Click(object sender, EventArgs e)
        {
            if (jitterForm == null)
            {
                jitterForm = new JitterForm();
                jitterForm.OnSetJitter += OnSetJitter;
            }
            jitterForm.Show(this);
        }

        private void miMeasurement_Click(object sender, EventArgs e)
        {
            // The item checks itself on click, so this copies its new state. generateReport reads
            // it to add the multitone measurements.
            settings.enableMeasurement = miMeasurement.Checked;
        }

        private void miEQMatch_Click(object sender, EventArgs e)
        {
            // Read by the next DoMatch.
            eqMatch = miEQMatch.Checked;
        }
        #endregion

        #region Report
        private static IInterpolation Identity()
        {
            // The line through (0,0) and (1,1), used below as both the forward and the inverse map
            // of the log axis.
            return LinearSpline.Interpolate(new[] { 0.0, 1.0 }, new[] { 0.0, 1.0 });
        }

        private static PlotModel LogPlot(string title, string yTitle, double maxHz)
        {
            var model = new PlotModel { Title = title };
            // The frequency axis runs from 10 Hz to maxHz, which the callers set to half the
            // sample rate.
            model.Axes.Add(new MyLogAxis { Position = AxisPosition.Bottom, Title = "Hz", Minimum = 10, Maximum = maxHz, Interpolate = Identity(), InverseInterpolate = Identity() });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = yTitle });
            return model;
        }

        private static LineSeries Line(string title, double[] values, double hzPerBin)
        {
            var s = new LineSeries { Title = title };
            // Starts at bin 1, because bin 0 would sit at 0 Hz, below the axis minimum. NaN and
            // infinite values, such as a log of zero power, are skipped rather than plotted.
            for (int i = 1; i < values.Length; i++)
            {
                if (!double.IsNaN(values[i]) && !double.IsInfinity(values[i]))
                    s.Points.Add(new DataPoint(i * hzPerBin, values[i]));
            }
            return s;
        }

        private static PlotModel HeatMap(string title, double[,] data, double x1, string xTitle, double y1, string yTitle)
        {
            var model = new PlotModel { Title = title };
            model.Axes.Add(new LinearColorAxis { Position = AxisPosition.Right, Palette = OxyPalettes.Jet(256) });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = xTitle });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = yTitle });
            // The data grid is spread over 0 to x1 across and 0 to y1 up, whatever its size.
            model.Series.Add(new HeatMapSeries { X0 = 0, X1 = x1, Y0 = 0, Y1 = y1, Data = data });
            return model;
        }

        private static string Svg(PlotModel model)
        {
            // Exported at 800 by 400 and not as a standalone document, so the markup can be placed
            // inside the HTML body.
            return SvgExporter.ExportToString(model, 800, 400, false);
        }

        private static double ToDB(double ratio)
        {
            // A ratio of 0.001 gives -60 dB, and 1 gives 0 dB.
            return 20 * Math.Log10(ratio);
        }

        /// <summary>
        /// Writes the HTML report of the last match.
        /// </summary>
        public void generateReport(string reportName)
        {
            var r = result;
            // The report is built only from the last match's arrays and rate.
            if (r == null)
                throw new Exception("Nothing has been matched yet");
            int freq = matchRate;
            var L = refMatched;
            var L1 = compMatched;
            var rows = Figures();
            var plots = new List<PlotModel>();

            int fft = settings.SpectrumSize;
            var spectra = LogPlot("Spectra", "dB", freq / 2);
            // Bin spacing is rate over FFT size, so the x positions line up with the frequency
            // axis for both spectra.
            spectra.Series.Add(Line("Reference", analysis.Spectrum(L, L.Length, fft, true, false, false, 0, false, null), (double)freq / fft));
            spectra.Series.Add(Line("Comparison", analysis.Spectrum(L1, L1.Length, fft, true, false, false, 1, false, null), (double)freq / fft));
            spectra.Annotations.Add(new CustomTextAnnotation { Text = Path.GetFileName(refName) + "\n" + Path.GetFileName(compName), X = 10, Y = 10, TextColor = OxyColors.Black });
            plots.Add(spectra);

            double seconds = L.Length / (double)freq;
            // The time axis spans the matched length, and the frequency axis spans 0 to half the
            // rate.
            plots.Add(HeatMap("Spectrogram of the delta", analysis.Spectrogram(delta, delta.Length, 1024, 256), seconds, "s", freq / 2, "Hz"));
            plots.Add(HeatMap("Difference spectrogram", analysis.Spectrogram(L, L1, L.Length, 1024, 256), seconds, "s", freq / 2, "Hz"));
            // The quefrency axis spans 256 samples shown in milliseconds: about 5.33 ms at 48000
            // Hz.
            plots.Add(HeatMap("Cepstrogram of the delta", analysis.Cepstrogram(delta, delta.Length, 512), seconds, "s", 256 * 1000.0 / freq, "ms"));

            // Copies, because MeasureLinearity takes its inputs by ref.
            var m32 = (double[])L.Clone();
            var average = (double[])L1.Clone();
            var linearity = analysis.MeasureLinearity(ref m32, ref average, freq);
            var linear = new PlotModel { Title = "Linearity" };
            linear.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "Level" });
            linear.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = "dB" });
            var curve = new LineSeries();
            // The curve is sampled at 201 levels from -1 to 1 in steps of 0.01; NaN and infinite
            // points are left out.
            for (int i = 0; i <= 200; i++)
            {
                double y = linearity(i / 100.0 - 1);
                if (!double.IsNaN(y) && !double.IsInfinity(y))
                    curve.Points.Add(new DataPoint(i / 100.0 - 1, y));
            }
            linear.Series.Add(curve);
            plots.Add(linear);

            if (settings.enableMeasurement)
            {
                // The tones of GenerateMultitone's test signal at this rate.
                int mfft = settings.SpectrumSize;
                // Doubled until at least the rate, so 8192 at 44100 Hz becomes 65536.
                while (mfft < freq)
                    mfft *= 2;
                // Rates that are a multiple of 48000 use their own bin table. The table is cloned
                // because GenerateMultitone takes it by ref.
                var bins = (int[])(freq % 48000 == 0 ? Analysis.bins32_48 : Analysis.bins32).Clone();
                analysis.GenerateMultitone(ref bins, Analysis.phase32, freq, 1, mfft, 0);
                // Each by-ref measurement gets a fresh copy of the comparison, so one cannot alter
                // the input of the next.
                var c = (double[])L1.Clone();
                rows.Add(Tuple.Create("THD+N", string.Format("{0:F2} dB", ToDB(analysis.MeasureTHDN_MultiTone(ref c, freq, bins, mfft)))));
                c = (double[])L1.Clone();
                rows.Add(Tuple.Create("Residual without the tones", string.Format("{0:F2} dB", ToDB(analysis.RemoveMultitone(ref c, freq, bins, mfft)))));
                c = (double[])L1.Clone();
                double slope = analysis.FindFreqOffsetSlope(ref c, freq, bins, mfft, out double binOffset);
                rows.Add(Tuple.Create("Frequency offset", string.Format("{0:F3} ppm, {1:F3} bins", slope * 1e6, binOffset)));
                // These rows go only into the report, not into the text box.
                rows.Add(Tuple.Create("Dynamic range", string.Format("{0:F2} dB", analysis.MeasureDR(L1, freq))));
                c = (double[])L1.Clone();
                var response = LogPlot("Frequency response", "dB", freq / 2);
                response.Series.Add(Line("Comparison", analysis.ExtractFrequencyResponse(ref c, freq, bins, mfft), (double)freq / mfft));
                plots.Add(response);
            }

            var html = new StringBuilder();
            html.AppendFormat("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{0} report</title></head><body>\n<h1>{0} report</h1>\n<table>\n", AppName);
            foreach (var row in rows)
                html.AppendFormat("<tr><th align=\"left\">{0}</th><td>{1}</td></tr>\n", WebUtility.HtmlEncode(row.Item1), WebUtility.HtmlEncode(row.Item2));
            html.Append("</table>\n");
            foreach (var plot in plots)
                html.Append("<div>").Append(Svg(plot)).Append("</div>\n");
            html.Append("</body></html>\n");
            // An existing file at that path is overwritten.
            File.WriteAllText(reportName, html.ToString());
        }

        private void miSaveReport_Click(object sender, EventArgs e)
        {
            if (result == null)
            {
                MessageBox.Show(this, "Match the two files first", AppName);
                return;
            }
            var dlg = new SaveFileDialog { Filter = "HTML Files (*.html)|*.html", DefaultExt = "html" };
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;
            generateReport(dlg.FileName);
            // The written file is shown in an Info window through its absolute file URI.
            new Info { Title = Path.GetFileName(dlg.FileName), URL = new Uri(Path.GetFullPath(dlg.FileName)).AbsoluteUri }.Show(this);
        }

        private void miReportCruncher_Click(object sender, EventArgs e)
        {
            // The cruncher gets this window through fParent.
            new ReportCruncher { fParent = this }.Show(this);
        }
        #endregion

        #region Export
        internal void Export(int option, string fileName)
        {
            var L = refMatched;
            var L1 = compMatched;
            switch (option)
            {
                // Every option writes the matched signals at matchRate with 32 bits; a value
                // outside 0 to 5 writes nothing.
                case 0: AudioWriter.Write(L, matchRate, fileName, 32); break;
                case 1: AudioWriter.Write(L1, matchRate, fileName, 32); break;
                case 2: AudioWriter.Write(delta, matchRate, fileName, 32); break;
                // Options 3 and 4 pass both signals in opposite orders.
                case 3: AudioWriter.Write(L, L1, matchRate, fileName, 32); break;
                case 4: AudioWriter.Write(L1, L, matchRate, fileName, 32); break;
                // Option 5 is the sample-by-sample sum of the two matched signals.
                case 5: AudioWriter.Write(L.Zip(L1, (x, y) => x + y).ToArray(), matchRate, fileName, 32); break;
            }
        }

        private void miExport_Click(object sender, EventArgs e)
        {
            // Export reads the matched arrays, so a match must have completed.
            if (result == null)
            {
                MessageBox.Show(this, "Match the two files first", AppName);
                return;
            }
            if (exportForm == null)
                exportForm = new frmExport { parent = this };
            if (exportForm.ShowDialog(this) != DialogResult.OK)
                return;
            var dlg = new SaveFileDialog { Filter = "WAV Files (*.wav)|*.wav", DefaultExt = "wav" };
            if (dlg.ShowDialog(this) == DialogResult.OK)
                Export(exportForm.resultOption, dlg.FileName);
        }

        /// <summary>
        /// Ten seconds of the multitone test signal at the reference's rate, or 48000 Hz.
        /// </summary>
        internal void GenerateMultitone(string fileName)
        {
            // refRate is 0 until a reference is loaded, which gives the 48000 Hz fallback.
            int rate = refRate > 0 ? refRate : 48000;
            var bins = (int[])(rate % 48000 == 0 ? Analysis.bins32_48 : Analysis.bins32).Clone();
            // Ten seconds is rate * 10 samples, written with 32 bits.
            AudioWriter.Write(analysis.GenerateMultitone(ref bins, Analysis.phase32, rate, 1, rate * 10, 0), rate, fileName, 32);
        }

        private void miMultitone_Click(object sender, EventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = "WAV Files (*.wav)|*.wav", DefaultExt = "wav", FileName = "multitone.wav" };
            if (dlg.ShowDialog(this) == DialogResult.OK)
                GenerateMultitone(dlg.FileName);
        }
        #endregion

        #region Playback
        /// <summary>
        /// Every device the three back-ends report, as (name, driver string for PlayAudio).
        /// </summary>
        internal static List<Tuple<string, string>> Devices()
        {
            var devices = new List<Tuple<string, string>>();
            for (int i = 0; i < WaveOut.DeviceCount; i++)
            {
                var caps = WaveOut.GetCapabilities(i);
                // WaveOut devices are labeled [DS] and identified by product GUID; ASIO by driver
                // name; WASAPI by the ID of each active render endpoint.
                devices.Add(Tuple.Create("[DS] " + caps.ProductName, "[DS]" + caps.ProductGuid));
            }
            foreach (var name in AsioOut.GetDriverNames())
                devices.Add(Tuple.Create("[ASIO] " + name, "[ASIO]" + name));
            foreach (var device in new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                devices.Add(Tuple.Create("[WASAPI] " + device.FriendlyName, "[WASAPI]" + device.ID));
            return devices;
        }

        internal string Driver
        {
            // The first device is taken on first use. With no device at all the indexer throws,
            // which Play reports in its message box.
            get => driver ?? (driver = Devices()[0].Item2);
            set => driver = value;
        }

        private void miDevice_DropDownOpening(object sender, EventArgs e)
        {
            // Rebuilt on each opening, so added or removed devices appear and the current choice
            // is ticked.
            miDevice.DropDownItems.Clear();
            foreach (var device in Devices())
            {
                // Each item's handler keeps its own device, so clicking it selects that driver
                // string.
                var item = new ToolStripMenuItem(device.Item1, null, (s, a) => Driver = device.Item2);
                item.Checked = device.Item2 == Driver;
                miDevice.DropDownItems.Add(item);
            }
        }

        internal void Play(double[] data, int rate)
        {
            // Null data, such as delta before any match, does nothing.
            if (data == null)
                return;
            // Any earlier playback, blind A/B included, is stopped first, so one device is held at
            // a time.
            StopPlayback();
            try
            {
                playRate = rate;
                // Set before PlayAudio, so a state change raised while starting already sees
                // playback as active.
                playing = true;
                // The same signal goes to both inputs of the player.
                player.PlayAudio(ref settings, rate, ref volume, 0, Driver, data, data, BlendType.Right1);
            }
            catch (Exception ex)
            {
                playing = false;
                MessageBox.Show(this, ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Raised on the audio thread. At the end of the signal the player is stopped here, which
        /// releases the device.
        /// </summary>
        private void Player_OnStateChange(object sender, string driver, AudioPlayer.PlayerState newState, bool isPlaying, double vol, long pos, long size)
        {
            // The player still reports Play but isPlaying is false while this window thinks it is
            // playing: the signal has ended, so playback is marked as stopped.
            if (newState == AudioPlayer.PlayerState.Play && !isPlaying && playing)
            {
                playing = false;
                player.Stop();
            }
            // The position and size are converted to seconds with playRate for the status bar.
            playStatus = string.Format("{0} {1:F1} / {2:F1} s", isPlaying ? "Playing" : "Stopped", pos / 4.0 / playRate, size / 4.0 / playRate);
            SetStatus(playStatus);
        }

        internal void StopPlayback()
        {
            // The blind A/B output is stopped and disposed, and the field is cleared so a second
            // call skips it.
            if (blindOut != null)
            {
                blindOut.Stop();
                blindOut.Dispose();
                blindOut = null;
            }
            // The player is stopped only when it holds a device.
            if (playing)
            {
                playing = false;
                player.Stop();
            }
        }

        private void miPlayReference_Click(object sender, EventArgs e)
        {
            Play(refData, refRate);
        }

        private void miPlayComparison_Click(object sender, EventArgs e)
        {
            Play(compData, compRate);
        }

        private void miPlayDelta_Click(object sender, EventArgs e)
        {
            Play(delta, matchRate);
        }

        /// <summary>
        /// Plays the reference and the comparison in turn, swapping every four seconds.
        /// </summary>
        internal void PlayBlind()
        {
            // Matched signals are used when they exist, otherwise the signals as loaded.
            var L = refMatched ?? refData;
            var L1 = compMatched ?? compData;
            if (L == null || L1 == null)
                return;
            StopPlayback();
            // Both are cut to the shorter length so the two sources stay aligned.
            int n = Math.Min(L.Length, L1.Length);
            L = L.Take(n).ToArray();
            L1 = L1.Take(n).ToArray();
            // The rate follows which signals are used: matchRate for matched ones, otherwise
            // refRate.
            var ab = new TwoWaveProvider(refMatched != null ? matchRate : refRate, 1, 0, ref L, ref L1, ref volume, 0, BlendType.Right1);
            // A function callback, so the output does not rely on window messages.
            blindOut = new WaveOut(WaveCallbackInfo.FunctionCallback());
            blindOut.Init(ab);
            blindOut.Play();
            SetStatus("Playing blind A/B");
        }

        private void miPlayBlind_Click(object sender, EventArgs e)
        {
            PlayBlind();
        }

        private void miPause_Click(object sender, EventArgs e)
        {
            // These toggles act only on the main player; blind A/B ignores them.
            if (playing)
                player.pause = !player.pause;
        }

        private void miMute_Click(object sender, EventArgs e)
        {
            if (playing)
                player.mute = !player.mute;
        }

        private void miStop_Click(object sender, EventArgs e)
        {
            StopPlayback();
            SetStatus("Stopped");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Devices are released before the window closes.
            StopPlayback();
            base.OnFormClosing(e);
        }
        #endregion
    }
}
