/*
 * Drives the main window through its loading, matching, report, export, noise, jitter and playback
 * code, using mono wav files written into a temporary folder. xUnit builds a new instance for each
 * test, so each test gets its own folder from the constructor, and Dispose deletes it. Signal
 * builds one fixed sum of sines, so the reference and comparison copies differ only in the delay,
 * drift and gain a test asks for. Write stores these copies and ReadBack reads exported files
 * back. Most tests load a reference and a comparison, wait on the task Match returns, then read
 * the form's result or change a setting and wait on matchTask.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MathNet.Numerics.Interpolation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using OxyPlot;
using Xunit;

namespace Wave.Tests
{
    /// <summary>
    /// The main window's jobs, run through its own code on files written here.
    /// </summary>
    public class DistortFormTests : IDisposable
    {
        /// <summary>
        /// Default sample rate for written files and for the time base of Signal.
        /// </summary>
        const int Rate = 48000;
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets a distinct
        /// folder name.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "wave-tests-" + Guid.NewGuid().ToString("N"));

        public DistortFormTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Recursive delete, since tests leave wav, flac and html files behind.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A sum of sines with slow envelopes, read at time (i - delay - drift * i) / rate, so a
        /// delayed and drifted copy is exact.
        /// </summary>
        static double[] Signal(int length, double delay = 0, double drift = 0, double gain = 1, int rate = Rate)
        {
            // A fixed seed gives every call the same 40 tones, so two calls with different delay,
            // drift or gain give exact shifted copies of one signal.
            var rnd = new Random(1);
            // Each tone holds a frequency from 50 to 9050 Hz, a phase, an envelope rate from 0.2
            // to 3.2 Hz and an envelope phase; 6.28 is close to 2π. All frequencies stay below the
            // 24 kHz Nyquist limit of 48 kHz.
            var tones = Enumerable.Range(0, 40).Select(k => new[] { 50 + rnd.NextDouble() * 9000, rnd.NextDouble() * 6.28, 0.2 + rnd.NextDouble() * 3, rnd.NextDouble() * 6.28 }).ToArray();
            var y = new double[length];
            for (int i = 0; i < length; i++)
            {
                // Delay and drift both pull the read time back. With delay 100.3 and drift 10e-6,
                // sample 48000 reads time (48000 - 100.3 - 0.48) / 48000, so it lags by 100.78
                // samples.
                double t = (i - delay - drift * i) / rate;
                foreach (var f in tones)
                    y[i] += Math.Sin(2 * Math.PI * f[0] * t + f[1]) * (1 + Math.Sin(2 * Math.PI * f[2] * t + f[3])) * 0.01;
            }
            // Gain is applied last, so -1 inverts the signal and 0.5 lowers it by about 6.02 dB.
            return y.Select(x => x * gain).ToArray();
        }

        string Write(string name, double[] data, int rate = Rate, int bits = 32)
        {
            string path = Path.Combine(dir, name);
            // 32 bits selects IEEE float; any other depth is written as integer PCM of that width.
            var format = bits == 32 ? WaveFormat.CreateIeeeFloatWaveFormat(rate, 1) : new WaveFormat(rate, bits, 1);
            using (var writer = new WaveFileWriter(path, format))
                foreach (var x in data)
                    writer.WriteSample((float)x);
            return path;
        }

        static float[] ReadBack(string path, out WaveFormat format)
        {
            using (var reader = new WaveFileReader(path))
            {
                format = reader.WaveFormat;
                // Four bytes per float sample, so this length fits a 32-bit float file exactly;
                // the read count n trims any shortfall.
                var buffer = new float[reader.Length / 4];
                int n = reader.ToSampleProvider().Read(buffer, 0, buffer.Length);
                return buffer.Take(n).ToArray();
            }
        }

        /// <summary>
        /// A reference and a comparison delayed by 100.3 samples, 6 dB lower and 10 ppm slow.
        /// </summary>
        DistortForm Matched(bool measurement = false)
        {
            var form = new DistortForm();
            form.settings.enableMeasurement = measurement;
            form.LoadFile(Write("ref.wav", Signal(5 * Rate)), true);
            form.LoadFile(Write("comp.wav", Signal(5 * Rate, 100.3, 10e-6, 0.5)), false);
            // Match returns a task, and the result and matched arrays are read only after Wait
            // returns.
            form.Match().Wait();
            return form;
        }

        [Fact]
        public void StartsWithTheAppName()
        {
            using (var form = new DistortForm())
                Assert.Equal(DistortForm.AppName, form.Text);
        }

        [Fact]
        public void MatchFindsOffsetDriftAndGain()
        {
            var r = Matched().result;
            // The 100.3-sample delay must come back as the offset to within 0.1 sample.
            Assert.InRange(r.offset, 100.2, 100.4);
            Assert.InRange(r.driftPPM, 9, 11);
            // Gain is checked as about 6 dB, the amount the 0.5-scaled comparison lies below the
            // reference.
            Assert.InRange(r.gain, 5.9, 6.1);
            Assert.False(r.inverted);
            // Null depth and RMS delta are in dB, so a good match means a deep null and a delta
            // far below zero.
            Assert.True(r.nullDepth > 40, "null depth " + r.nullDepth);
            Assert.True(r.rmsDelta < -60, "delta " + r.rmsDelta);
        }

        [Fact]
        public void MatchResamplesAndFindsInversion()
        {
            var form = new DistortForm();
            form.LoadFile(Write("ref.wav", Signal(5 * Rate)), true);
            // A 96 kHz comparison that is inverted and delayed by 40 of its own samples. That is
            // 20 samples at 48 kHz, which is the offset checked below.
            var comp = Signal(5 * Rate * 2, 40, 0, -1, Rate * 2);
            form.LoadFile(Write("comp96.wav", comp, Rate * 2), false);
            form.Match().Wait();
            Assert.True(form.result.inverted);
            Assert.InRange(form.result.offset, 19.5, 20.5);
            // After resampling to the reference rate, both matched arrays must be the same length.
            Assert.Equal(form.refMatched.Length, form.compMatched.Length);
        }

        [Fact]
        public void LoadsFlacAndRefusesWhatItCannotRead()
        {
            var wav = Write("ref16.wav", Signal(Rate), Rate, 16);
            var flac = Path.ChangeExtension(wav, ".flac");
            // Runs the external flac encoder from the path; -s keeps it silent and -o names the
            // output. FLAC is lossless, so the decoded data must equal the 16-bit wav exactly.
            Process.Start(new ProcessStartInfo("flac", $"-s -o \"{flac}\" \"{wav}\"") { UseShellExecute = false }).WaitForExit();
            var form = new DistortForm();
            form.LoadFile(wav, true);
            form.LoadFile(flac, false);
            Assert.Equal(form.refData, form.compData);
            Assert.Equal(Rate, form.compRate);

            var ext = Path.Combine(dir, "ref24.wav");
            var tone = Signal(Rate / 10);
            // A WaveFormatExtensible header at 24 bits checks the loader on the extensible form
            // rather than plain PCM.
            using (var writer = new WaveFileWriter(ext, new WaveFormatExtensible(Rate, 24, 1)))
                foreach (var x in tone)
                    writer.WriteSample((float)x);
            form.LoadFile(ext, true);
            Assert.Equal(Rate, form.refRate);
            Assert.Equal(tone.Length, form.refData.Length);
            // One 24-bit step is 1/8388608, about 1.2e-7, so reading back within 1e-6 means no
            // depth was lost.
            Assert.True(tone.Zip(form.refData, (a, b) => Math.Abs(a - b)).Max() < 1e-6);

            var bad = Path.Combine(dir, "bad.wav");
            File.WriteAllText(bad, "not audio");
            // A text file named .wav must throw; the next assertion shows the failed load left the
            // comparison name unchanged.
            Assert.ThrowsAny<Exception>(() => form.LoadFile(bad, false));
            Assert.Equal(flac, form.compName);
        }

        [Fact]
        public void ReportHoldsFiguresAndPlots()
        {
            var form = Matched();
            var report = Path.Combine(dir, "report.html");
            form.generateReport(report);
            var html = File.ReadAllText(report);
            Assert.Contains("Correlated null depth", html);
            // Splitting on "<svg" gives one more piece than there are matches, so this counts five
            // plots. Measurement mode gives six.
            Assert.Equal(5, html.Split(new[] { "<svg" }, StringSplitOptions.None).Length - 1);
            // THD+N appears only when measurement mode is on.
            Assert.DoesNotContain("THD+N", html);
        }

        [Fact]
        public void LogAxisPutsMajorTicksWhereTheMappedValueIsAPower()
        {
            var model = new PlotModel();
            // The interpolation doubles mapped values, so a major tick is expected where twice its
            // value is a power of ten; for example, 50 maps to 100.
            var axis = new MyLogAxis { Position = OxyPlot.Axes.AxisPosition.Bottom, Minimum = 10, Maximum = 1e6,
                Interpolate = LinearSpline.Interpolate(new[] { 0.0, 1.0 }, new[] { 0.0, 2.0 }),
                InverseInterpolate = LinearSpline.Interpolate(new[] { 0.0, 2.0 }, new[] { 0.0, 1.0 }) };
            model.Axes.Add(axis);
            // Exporting to SVG renders the model, and that render lays out the axis so tick values
            // exist to read.
            SvgExporter.ExportToString(model, 250, 100, false);
            axis.GetTickValues(out _, out var major, out _);
            Assert.NotEmpty(major);
            Assert.All(major, t => Assert.Equal(Math.Round(Math.Log10(2 * t)), Math.Log10(2 * t), 6));
        }

        [Fact]
        public void MeasurementModeReportsTheMultitoneFigures()
        {
            var form = new DistortForm();
            var tone = Path.Combine(dir, "tone.wav");
            // The same generated multitone is loaded on both sides, so the match is an identity
            // and the report's figures come from the tone itself.
            form.GenerateMultitone(tone);
            form.settings.enableMeasurement = true;
            form.LoadFile(tone, true);
            form.LoadFile(tone, false);
            form.Match().Wait();
            var report = Path.Combine(dir, "report.html");
            form.generateReport(report);
            var html = File.ReadAllText(report);
            Assert.Contains("THD+N", html);
            Assert.Contains("Dynamic range", html);
            Assert.Equal(6, html.Split(new[] { "<svg" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void BatchReportRunsOnATaskThatEndsWithTheMatch()
        {
            var form = new DistortForm();
            var refPath = Write("Ref.wav", Signal(5 * Rate));
            var compPath = Write("Comp.wav", Signal(5 * Rate, 12));
            // FullReport takes both paths and returns a task; the 12-sample offset read after Wait
            // shows the task covered the match.
            var task = form.FullReport(Path.Combine(dir, "r.html"), refPath, compPath);
            task.Wait();
            Assert.InRange(form.result.offset, 11.9, 12.1);

            // After SetAbort, CheckAbort must throw.
            form.SetAbort();
            Assert.ThrowsAny<Exception>(() => form.CheckAbort());
            var aborted = form.FullReport(Path.Combine(dir, "r.html"), refPath, compPath);
            // An abort set after a batch report starts must make its task fail, so Wait throws.
            form.SetAbort();
            Assert.ThrowsAny<Exception>(() => aborted.Wait());
        }

        [Fact]
        public void ExportWritesTheChosenOption()
        {
            var form = Matched();
            var stereo = Path.Combine(dir, "stereo.wav");
            // Option 4 writes interleaved stereo. Sample 2000 is the left channel of frame 1000
            // and holds the comparison; sample 2001 is the right channel and holds the reference.
            form.Export(4, stereo);
            var samples = ReadBack(stereo, out var format);
            Assert.Equal(2, format.Channels);
            Assert.Equal(WaveFormatEncoding.IeeeFloat, format.Encoding);
            Assert.Equal((float)form.compMatched[1000], samples[2000]);
            Assert.Equal((float)form.refMatched[1000], samples[2001]);

            var delta = Path.Combine(dir, "delta.wav");
            // Option 2 writes the delta as mono, so frame 1000 is sample 1000.
            form.Export(2, delta);
            Assert.Equal((float)form.delta[1000], ReadBack(delta, out format)[1000]);
        }

        [Fact]
        public void MultitonePeaksAtMostTwoDBBelowFullScale()
        {
            var path = Path.Combine(dir, "multitone.wav");
            new DistortForm().GenerateMultitone(path);
            var samples = ReadBack(path, out var format);
            // Ten seconds at 48 kHz gives 480000 mono samples.
            Assert.Equal(10 * Rate, samples.Length);
            // -2 dBFS is 10^(-0.1), about 0.794, and the peak must also stay above 0.5.
            Assert.InRange(samples.Max(x => Math.Abs(x)), 0.5, Math.Pow(10, -2 / 20.0));
        }

        [Fact]
        public void EQMatchImprovesTheNullOfAFilteredCopy()
        {
            var L = Signal(5 * Rate);
            // A two-tap filter, 0.8 of the sample plus 0.2 of the one before, rolls off the top
            // end. Delay and gain alone cannot undo it, so EQ Match must win more than 3 dB of
            // null depth.
            var L1 = L.Select((x, i) => i == 0 ? x : 0.8 * x + 0.2 * L[i - 1]).ToArray();
            var form = new DistortForm();
            form.LoadFile(Write("ref.wav", L), true);
            form.LoadFile(Write("comp.wav", L1), false);
            form.Match().Wait();
            double plain = form.result.nullDepth;
            // Turning on eqMatch and calling Match again rematches the files already loaded.
            form.eqMatch = true;
            form.Match().Wait();
            Assert.True(form.result.nullDepth > plain + 3, $"{form.result.nullDepth} vs {plain}");

            // A two-point average of broadband noise has no top band left; EQ Match must not
            // lift it from the comparison's floor.
            var rnd = new Random(2);
            // Uniform noise from -0.5 to 0.5, seeded so runs repeat.
            var noise = Enumerable.Range(0, 5 * Rate).Select(i => rnd.NextDouble() - 0.5).ToArray();
            form = new DistortForm();
            form.LoadFile(Write("noise.wav", noise), true);
            form.LoadFile(Write("average.wav", noise.Select((x, i) => i == 0 ? x / 2 : (x + noise[i - 1]) / 2).ToArray()), false);
            form.Match().Wait();
            plain = form.result.nullDepth;
            form.eqMatch = true;
            form.Match().Wait();
            // With EQ Match on, the null depth must not fall below the plain match.
            Assert.True(form.result.nullDepth >= plain, $"{form.result.nullDepth} vs {plain}");
        }

        [Fact]
        public void NoiseAndHumShowInTheDeltaAndCanBeTakenAway()
        {
            var form = Matched();
            double clean = form.result.rmsDelta;
            // -60 dB is 0.001. OnSetNoise starts a new match in matchTask, and the delta must land
            // near that level.
            form.noiseForm = new NoiseForm { noiseLevel = Math.Pow(10, -60 / 20.0) };
            form.OnSetNoise();
            form.matchTask.Wait();
            Assert.InRange(form.result.rmsDelta, -70, -50);

            form.noiseForm.noiseLevel = 0;
            // 0.01 is -40 dB of 50 Hz hum, so the delta must rise into -50 to -35 dB.
            form.noiseForm.mains50Level = 0.01;
            form.OnSetNoise();
            form.matchTask.Wait();
            Assert.InRange(form.result.rmsDelta, -50, -35);

            form.noiseForm.mains50Level = 0;
            form.OnSetNoise();
            form.matchTask.Wait();
            // With both levels at zero, the delta must return to within 1 dB of the clean match.
            Assert.InRange(form.result.rmsDelta, clean - 1, clean + 1);

            // Brown noise is shaped for the rate given, not the one before it.
            var first = new NoiseForm { type = SignalGeneratorType.SawTooth, noiseLevel = 1 };
            var again = new NoiseForm { type = SignalGeneratorType.SawTooth, noiseLevel = 1 };
            first.setTransform(96000);
            again.setTransform(96000);
            // A second setTransform call at the same rate must give the same samples as a single
            // call, so repeating it must not stack the shaping.
            again.setTransform(96000);
            for (int i = 0; i < 100; i++)
                Assert.Equal(again.transformSample(0, i), first.transformSample(0, i));
        }

        [Fact]
        public void SettingsWindowsHideOnlyWhenTheUserClosesThem()
        {
            // OnFormClosing is protected, so it is called through reflection to raise closing
            // without showing the window.
            var onFormClosing = typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (Form settings in new Form[] { new NoiseForm(), new JitterForm() })
            {
                var user = new FormClosingEventArgs(CloseReason.UserClosing, false);
                var exit = new FormClosingEventArgs(CloseReason.ApplicationExitCall, false);
                onFormClosing.Invoke(settings, new object[] { user });
                onFormClosing.Invoke(settings, new object[] { exit });
                // A user close must be cancelled, and an application exit must not be, or shutdown
                // would be held up.
                Assert.True(user.Cancel);
                Assert.False(exit.Cancel, settings.Text);
            }
        }

        [Fact]
        public void JitterLowersTheNullDepth()
        {
            var form = new DistortForm();
            var path = Write("ref.wav", Signal(5 * Rate));
            form.LoadFile(path, true);
            // The same file is loaded on both sides, so the clean null is as deep as the match can
            // reach.
            form.LoadFile(path, false);
            form.Match().Wait();
            double clean = form.result.nullDepth;
            // One nanosecond of random jitter must cost more than 3 dB of null depth.
            form.jitterForm = new JitterForm { random = 1e-9 };
            form.OnSetJitter();
            form.matchTask.Wait();
            double random = form.result.nullDepth;
            Assert.True(random < clean - 3, $"{random} vs {clean}");

            form.jitterForm.random = 0;
            // A single sine entry replaces the random jitter and must also cost more than 3 dB.
            form.jitterForm._sine = new[] { Tuple.Create(1000.0, 1e-9) };
            form.OnSetJitter();
            form.matchTask.Wait();
            Assert.True(form.result.nullDepth < clean - 3, $"{form.result.nullDepth} vs {clean}");

            form.jitterForm._sine = null;
            form.OnSetJitter();
            form.matchTask.Wait();
            // With no jitter set, the null must come back to within 10 dB of the clean value.
            Assert.InRange(form.result.nullDepth, clean - 10, clean + 10);
        }

        [Fact]
        public void PlaysToTheEndOnEveryBackEndAndReleasesTheDevice()
        {
            var form = new DistortForm();
            form.LoadFile(Write("short.wav", Signal(Rate / 4)), true);
            // The player is stopped before the handler is attached, so counting starts from a
            // stopped player.
            form.player.Stop();
            int unnamed = 0;
            // Counts state changes that report no driver; the last assertion needs this count to
            // stay at zero.
            form.player.OnStateChange += (p, driver, state, isPlaying, vol, pos, size) => { if (driver == null) Interlocked.Increment(ref unnamed); };
            // Devices yields name and driver pairs. The name labels failures and the driver is
            // selected for playback.
            foreach (var device in DistortForm.Devices())
            {
                form.Driver = device.Item2;
                form.Play(form.refData, form.refRate);
                Assert.True(form.playing);
                var watch = Stopwatch.StartNew();
                // Polls every 20 ms for up to 5 s until playback ends and the status reads
                // Stopped.
                while ((form.playing || !form.playStatus.StartsWith("Stopped")) && watch.ElapsedMilliseconds < 5000)
                    Thread.Sleep(20);
                Assert.False(form.playing, device.Item1);
                // The clip is Rate / 4 samples, which is 250 ms, so under 150 ms would mean it
                // played faster than real time.
                Assert.True(watch.ElapsedMilliseconds >= 150, device.Item1 + " played faster than real time");
                Assert.StartsWith("Stopped", form.playStatus);
                Assert.True(form.player.IsStopped);
            }
            Assert.Equal(0, unnamed);
        }
    }
}
