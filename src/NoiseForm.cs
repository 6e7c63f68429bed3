/*
 * Collects noise settings (noise type, noise level in dB, optional 50 Hz and 60 Hz mains tones,
 * and a grid of extra sine components) and applies them to audio one sample at a time. SetValues
 * turns the dB entries into linear amplitudes and raises OnSetNoise when Apply is pressed.
 * setTransform then builds the noise source for a given sample rate. After that, transformSample
 * is called once per sample with the sample's position, and it adds noise and the sine sum to the
 * input value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.ComponentModel;

namespace Wave
{
	public class NoiseForm : Form
	{
		private SignalGenerator _provider;
		private OffsetSampleProvider _generator;
		private float[] buff;
		const int readSamples = 4096;
		private int buff_size;
		private long sin_idx;
		/// <summary>
		/// Starting past the end of the buffer makes the first generator-backed call refill it.
		/// </summary>
		private int buff_pos = readSamples;
		private BiQuadFilter _filter;
		/// <summary>
		/// Pairs of frequency in Hz and linear peak amplitude, where amplitude is half of
		/// 10^(dB/20). UpdateTable turns it back with 20*log10(2*amplitude).
		/// </summary>
		public Tuple<double, double>[] _sine;
		private int sampleRate = 48000;
		private Noise noise;
		private Random rand = new Random();

		public NoiseForm()
		{
			InitializeComponent();
			cbNoiseType.SelectedIndex = 0;
			cbNoiseLevel.Text = "-300";
			cbNoise50Level.Text = "-300";
			cbNoise60Level.Text = "-300";
		}
		public double noiseLevel { get; set; } = 0;
		public double mains50Level { get; set; } = 0;
		public double mains60Level { get; set; } = 0;
		public SignalGeneratorType type { get; set; } = SignalGeneratorType.White;
		public void setTransform(int freq)
		{
			_provider = new SignalGenerator(freq, 1);
			_provider.Type = type;
			_provider.Gain = 1.0;
			_generator = new OffsetSampleProvider(_provider);
			noise = null;
			_filter = null;
			// For Brown, transformSample's filter branch is checked before the generator, so
			// filtered random values replace the generator output. Blue and Violet use the Noise
			// object instead.
			if (type == SignalGeneratorType.SawTooth)
			{
				_filter = BiQuadFilter.LowShelf(freq, 1000, 0.6f, 80);
			}
			else if (type == SignalGeneratorType.Square)
			{
				noise = new Noise();
				noise.SetNoiseGenerator(-2.5);
			}
			else if (type == SignalGeneratorType.Triangle)
			{
				noise = new Noise();
				noise.SetNoiseGenerator(-4.0);
			}
			else if (noiseLevel <= Math.Pow(10, (-300 + 4) / 20.0))
				_generator = null;
			buff = new float[readSamples];
			buff_pos = readSamples;
			sampleRate = freq;
			sin_idx = 0;
			// The fixed seed makes the Brown noise sequence repeat each time setTransform runs.
			rand = new Random(12345);
		}
		public double transformSample(double sample, int pos)
		{
			double mains = 0.0;
			// pos is a sample index, so at 48000 Hz, pos 240 is a quarter period of 50 Hz and adds
			// the full mains50Level.
			mains += mains50Level * Math.Sin(2.0 * Math.PI * pos * 50.0 / sampleRate);
			mains += mains60Level * Math.Sin(2.0 * Math.PI * pos * 60.0 / sampleRate);
			if (_sine != null)
			{
				foreach (var s in _sine)
				{
					mains += s.Item2 * Math.Sin(2.0 * Math.PI * pos * s.Item1 / sampleRate);
				}
			}
			// The first non-null source wins, in this order: noise, filter, generator. Each source
			// uses its own scale (20, 0.001 or 1) on noiseLevel.
			if (noise != null)
			{
				return noise.NextSample() * noiseLevel * 20 + sample + mains;
			}
			if (_filter != null)
			{
				double s = rand.NextDouble() * 2.0 - 1.0;
				return _filter.Transform((float)s) * 0.001 * noiseLevel + sample + mains;
			}
			if (_generator == null)
			{
				return sample + mains;
			}
			// Refills once every buffered sample has been used. A short read is padded with zeros.
			if (buff_pos >= buff_size)
			{
				buff_size = _generator.Read(buff, 0, readSamples);
				if (buff_size < readSamples)
					Array.Clear(buff, buff_size, readSamples - buff_size);
				buff_pos = 0;
			}
			return buff[buff_pos++] * noiseLevel + sample + mains;
		}
		/// <summary>
		/// Reverses the type mapping in SetValues. Any type without a case here is reported as
		/// White.
		/// </summary>
		public string GetTypeName()
		{
			switch(type)
			{
				case SignalGeneratorType.Pink:
					return "Pink";
				case SignalGeneratorType.SawTooth:
					return "Brown";
				case SignalGeneratorType.Square:
					return "Blue";
				case SignalGeneratorType.Triangle:
					return "Violet";
			}
			return "White";
		}

		private void pbApply_Click(object sender, EventArgs e)
		{
			SetValues();
		}
		public delegate void SetNoise();
		public event SetNoise OnSetNoise = null;
		private void SetValues(bool notify = true)
		{
			// double.TryParse sets the result to 0 when parsing fails, so unparsable text counts
			// as 0 dB, not -300.
			double noise = -300;
			double.TryParse(cbNoiseLevel.Text, out noise);
			// The +4 dB offset means an entry of 0 dB gives about 1.585.
			noiseLevel = Math.Pow(10, (noise + 4) / 20);
			string val = cbNoiseType.Text;
			switch (val)
			{
				case "White":
					type = SignalGeneratorType.White;
					break;
				case "Pink":
					type = SignalGeneratorType.Pink;
					break;
				case "Brown":
					type = SignalGeneratorType.SawTooth;
					break;
				case "Blue":
					type = SignalGeneratorType.Square;
					break;
				case "Violet":
					type = SignalGeneratorType.Triangle;
					break;
				default:
					type = SignalGeneratorType.White;
					break;
			}
			noise = -300;
			if (ckMains50.Checked)
			{
				double.TryParse(cbNoise50Level.Text, out noise);
			}
			// Unchecked, or -300 dB and below, gives 0. Otherwise 0 dB gives a peak of 0.5.
			mains50Level = noise <= -300 ? 0 : Math.Pow(10, noise / 20) / 2;
			noise = -300;
			if (ckMains60.Checked)
			{
				double.TryParse(cbNoise60Level.Text, out noise);
			}
			mains60Level = noise <= -300 ? 0 : Math.Pow(10, noise / 20) / 2;
			List<Tuple<double, double>> t = new List<Tuple<double, double>>();
			// Rows whose frequency is missing, unparsable or not positive are skipped. An
			// unparsable magnitude becomes 0 dB, which is 0.5.
			foreach (DataGridViewRow row in grid.Rows)
			{
				double freq = 0;
				double mag = 0;
				double.TryParse(row.Cells[0].Value as string, out freq);
				double.TryParse(row.Cells[1].Value as string, out mag);
				if (freq <= 0)
					continue;
				mag = Math.Pow(10, mag / 20) / 2;
				t.Add(new Tuple<double, double>(freq, mag));
			}
			// The whole array is replaced, not edited in place.
			_sine = t.ToArray();
			try
			{
				if (notify)
					OnSetNoise?.Invoke();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Noise Settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void NoiseForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Hiding instead of closing when the user closes it keeps the entered settings for the
			// next time the window is shown; other reasons (exit, owner closing) close it.
			e.Cancel = e.CloseReason == CloseReason.UserClosing;
			// Runs for every close reason, including the ones that really close the form.
			this.Visible = false;
		}

		private void cbNoiseLevel_Validating(object sender, CancelEventArgs e)
		{
			if (!ValidateValue(sender))
				e.Cancel = true;
		}

		private void cbNoise50Level_Validating(object sender, CancelEventArgs e)
		{
			if (!ValidateValue(sender))
				e.Cancel = true;
		}

		private void cbNoise60Level_Validating(object sender, CancelEventArgs e)
		{
			if (!ValidateValue(sender))
				e.Cancel = true;
		}

		private bool ValidateValue(object sender)
		{
			string text = (sender as ComboBox).Text;
			double val = -300;
			// Only parsable values at or below 0 dB pass. Cancelling Validating keeps focus in the
			// box.
			if (!double.TryParse(text, out val) || val > 0)
			{

				MessageBox.Show(this, $"Invalid input or value out of range: {text}", "Custom Harmonics", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			return true;
		}
		internal Tuple<double, double>[] sine
		{
			get
			{
				return _sine;
			}
			set
			{
				// The array is copied before the grid is rebuilt from it.
				_sine = new Tuple<double, double>[value.Length];
				Array.Copy(value, _sine, _sine.Length);
				UpdateTable();
			}
		}
		public void UpdateTable()
		{
			// Rebuilds the columns as well as the rows, replacing the designer's columns. An
			// amplitude of 0.5 shows as 0 dB.
			grid.Rows.Clear();
			grid.Columns.Clear();
			grid.Columns.Add("Frequency (Hz)", "Frequency");
			int n = grid.Columns.Add("Peak", "Amplitude (dB)");
			grid.Columns[n].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
			if (_sine == null)
				return;
			for (int i = 0; i < _sine.Length; i++)
			{
				int index = grid.Rows.Add();
				grid.Rows[index].Cells[0].Value = _sine[i].Item1.ToString();
				double mag = 20 * Math.Log10(_sine[i].Item2 * 2);
				grid.Rows[index].Cells[1].Value = mag.ToString();
			}
		}

		private void pbPlus_Click(object sender, EventArgs e)
		{
			// Syncs _sine from the grid without raising OnSetNoise. The new row gets the highest
			// frequency plus 10 Hz (truncated) and the smallest amplitude in dB, or 50 Hz and -100
			// dB when the list is empty.
			SetValues(false);
			int s = 50;
			double m = -100;
			if (_sine != null && _sine.Length > 0)
			{
				s = (int)_sine.Max(x => x.Item1);
				m = _sine.Min(x => x.Item2);
				m = 20 * Math.Log10(m * 2);
				s += 10;
			}
			int index = grid.Rows.Add();
			grid.Rows[index].Cells[0].Value = s.ToString();
			grid.Rows[index].Cells[1].Value = m.ToString();
		}

		private void pbMinus_Click(object sender, EventArgs e)
		{
			SetValues(false);
			foreach (object o in grid.SelectedCells)
			{
				var cell = o as DataGridViewCell;
				var row = cell.OwningRow;
				// A row with several selected cells is already gone after its first removal, and
				// this check skips it.
				if (row.DataGridView == grid)
					grid.Rows.Remove(row);
			}
		}

		private IContainer components;
		private Label label1;
		private ComboBox cbNoiseType;
		private ComboBox cbNoiseLevel;
		private Label label2;
		private Label label3;
		private CheckBox ckMains50;
		private CheckBox ckMains60;
		private Label label4;
		private ComboBox cbNoise50Level;
		private Label label5;
		private ComboBox cbNoise60Level;
		private Button pbApply;
		private ToolTip toolTip1;
		private Button pbMinus;
		private Button pbPlus;
		private Label label6;
		private DataGridView grid;
		private DataGridViewTextBoxColumn Frequency;
		private DataGridViewTextBoxColumn Magnitude;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Creates and lays out the controls and wires their handlers. The constructor sets its
		/// defaults only after this, because the combo boxes must exist first.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			DataGridViewCellStyle frequencyStyle = new DataGridViewCellStyle();
			DataGridViewCellStyle magnitudeStyle = new DataGridViewCellStyle();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(NoiseForm));
			this.label1 = new Label();
			this.cbNoiseType = new ComboBox();
			this.cbNoiseLevel = new ComboBox();
			this.label2 = new Label();
			this.label3 = new Label();
			this.ckMains50 = new CheckBox();
			this.ckMains60 = new CheckBox();
			this.label4 = new Label();
			this.cbNoise50Level = new ComboBox();
			this.label5 = new Label();
			this.cbNoise60Level = new ComboBox();
			this.pbApply = new Button();
			this.toolTip1 = new ToolTip(this.components);
			this.pbMinus = new Button();
			this.pbPlus = new Button();
			this.grid = new DataGridView();
			this.Frequency = new DataGridViewTextBoxColumn();
			this.Magnitude = new DataGridViewTextBoxColumn();
			this.label6 = new Label();
			((ISupportInitialize)this.grid).BeginInit();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new Point(44, 25);
			this.label1.Name = "label1";
			this.label1.Size = new Size(64, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Noise Type:";
			// 
			// cbNoiseType
			// 
			this.cbNoiseType.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cbNoiseType.FlatStyle = FlatStyle.Flat;
			this.cbNoiseType.FormattingEnabled = true;
			this.cbNoiseType.Items.AddRange(new object[] { "White", "Pink", "Brown", "Blue", "Violet" });
			this.cbNoiseType.Location = new Point(136, 17);
			this.cbNoiseType.Name = "cbNoiseType";
			this.cbNoiseType.Size = new Size(153, 21);
			this.cbNoiseType.TabIndex = 1;
			this.toolTip1.SetToolTip(this.cbNoiseType, "Shape of noise floor");
			// 
			// cbNoiseLevel
			// 
			this.cbNoiseLevel.FlatStyle = FlatStyle.Flat;
			this.cbNoiseLevel.FormattingEnabled = true;
			this.cbNoiseLevel.Items.AddRange(new object[] { "0", "-10", "-20", "-30", "-40", "-50", "-60", "-70", "-80", "-90", "-100", "-110", "-120", "-130", "-140", "-150", "-300" });
			this.cbNoiseLevel.Location = new Point(136, 49);
			this.cbNoiseLevel.Name = "cbNoiseLevel";
			this.cbNoiseLevel.Size = new Size(153, 21);
			this.cbNoiseLevel.TabIndex = 3;
			this.toolTip1.SetToolTip(this.cbNoiseLevel, "Amplitude of noise floor");
			this.cbNoiseLevel.Validating += new CancelEventHandler(this.cbNoiseLevel_Validating);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new Point(42, 52);
			this.label2.Name = "label2";
			this.label2.Size = new Size(66, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "Noise Level:";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new Point(294, 52);
			this.label3.Name = "label3";
			this.label3.Size = new Size(20, 13);
			this.label3.TabIndex = 4;
			this.label3.Text = "dB";
			// 
			// ckMains50
			// 
			this.ckMains50.AutoSize = true;
			this.ckMains50.Location = new Point(17, 84);
			this.ckMains50.Name = "ckMains50";
			this.ckMains50.Size = new Size(93, 17);
			this.ckMains50.TabIndex = 5;
			this.ckMains50.Text = "Mains @50Hz";
			this.toolTip1.SetToolTip(this.ckMains50, "Add 50Hz Mains frequency");
			this.ckMains50.UseVisualStyleBackColor = true;
			// 
			// ckMains60
			// 
			this.ckMains60.AutoSize = true;
			this.ckMains60.Location = new Point(17, 118);
			this.ckMains60.Name = "ckMains60";
			this.ckMains60.Size = new Size(93, 17);
			this.ckMains60.TabIndex = 6;
			this.ckMains60.Text = "Mains @60Hz";
			this.toolTip1.SetToolTip(this.ckMains60, "Add 60Hz Mains frequency");
			this.ckMains60.UseVisualStyleBackColor = true;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new Point(294, 85);
			this.label4.Name = "label4";
			this.label4.Size = new Size(20, 13);
			this.label4.TabIndex = 8;
			this.label4.Text = "dB";
			// 
			// cbNoise50Level
			// 
			this.cbNoise50Level.FlatStyle = FlatStyle.Flat;
			this.cbNoise50Level.FormattingEnabled = true;
			this.cbNoise50Level.Items.AddRange(new object[] { "0", "-10", "-20", "-30", "-40", "-50", "-60", "-70", "-80", "-90", "-100", "-110", "-120", "-130", "-140", "-150", "-300" });
			this.cbNoise50Level.Location = new Point(136, 82);
			this.cbNoise50Level.Name = "cbNoise50Level";
			this.cbNoise50Level.Size = new Size(153, 21);
			this.cbNoise50Level.TabIndex = 7;
			this.toolTip1.SetToolTip(this.cbNoise50Level, "50Hz Mains frequency amplitude");
			this.cbNoise50Level.Validating += new CancelEventHandler(this.cbNoise50Level_Validating);
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new Point(294, 117);
			this.label5.Name = "label5";
			this.label5.Size = new Size(20, 13);
			this.label5.TabIndex = 10;
			this.label5.Text = "dB";
			// 
			// cbNoise60Level
			// 
			this.cbNoise60Level.FlatStyle = FlatStyle.Flat;
			this.cbNoise60Level.FormattingEnabled = true;
			this.cbNoise60Level.Items.AddRange(new object[] { "0", "-10", "-20", "-30", "-40", "-50", "-60", "-70", "-80", "-90", "-100", "-110", "-120", "-130", "-140", "-150", "-300" });
			this.cbNoise60Level.Location = new Point(136, 114);
			this.cbNoise60Level.Name = "cbNoise60Level";
			this.cbNoise60Level.Size = new Size(153, 21);
			this.cbNoise60Level.TabIndex = 9;
			this.toolTip1.SetToolTip(this.cbNoise60Level, "60Hz Mains frequency amplitude");
			this.cbNoise60Level.Validating += new CancelEventHandler(this.cbNoise60Level_Validating);
			// 
			// pbApply
			// 
			this.pbApply.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.pbApply.Location = new Point(249, 377);
			this.pbApply.Name = "pbApply";
			this.pbApply.Size = new Size(75, 23);
			this.pbApply.TabIndex = 11;
			this.pbApply.Text = "Apply";
			this.toolTip1.SetToolTip(this.pbApply, "Update plots with new noise floor settings");
			this.pbApply.UseVisualStyleBackColor = true;
			this.pbApply.Click += new EventHandler(this.pbApply_Click);
			// 
			// pbMinus
			// 
			this.pbMinus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.pbMinus.BackgroundImage = Properties.Resources.minus1;
			this.pbMinus.BackgroundImageLayout = ImageLayout.Zoom;
			this.pbMinus.FlatAppearance.BorderSize = 0;
			this.pbMinus.FlatStyle = FlatStyle.Flat;
			this.pbMinus.Location = new Point(39, 374);
			this.pbMinus.Name = "pbMinus";
			this.pbMinus.Size = new Size(32, 32);
			this.pbMinus.TabIndex = 26;
			this.pbMinus.TextImageRelation = TextImageRelation.ImageAboveText;
			this.toolTip1.SetToolTip(this.pbMinus, "Remove selected frequency component");
			this.pbMinus.UseVisualStyleBackColor = true;
			this.pbMinus.Click += new EventHandler(this.pbMinus_Click);
			// 
			// pbPlus
			// 
			this.pbPlus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.pbPlus.BackgroundImage = Properties.Resources.plus1;
			this.pbPlus.BackgroundImageLayout = ImageLayout.Zoom;
			this.pbPlus.FlatAppearance.BorderSize = 0;
			this.pbPlus.FlatStyle = FlatStyle.Flat;
			this.pbPlus.Location = new Point(4, 374);
			this.pbPlus.Name = "pbPlus";
			this.pbPlus.Size = new Size(32, 32);
			this.pbPlus.TabIndex = 25;
			this.pbPlus.TextImageRelation = TextImageRelation.ImageAboveText;
			this.toolTip1.SetToolTip(this.pbPlus, "Add a new frequency component");
			this.pbPlus.UseVisualStyleBackColor = true;
			this.pbPlus.Click += new EventHandler(this.pbPlus_Click);
			// 
			// grid
			// 
			this.grid.AllowUserToAddRows = false;
			this.grid.AllowUserToDeleteRows = false;
			this.grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.grid.Columns.AddRange(new DataGridViewColumn[] { this.Frequency, this.Magnitude });
			this.grid.EditMode = DataGridViewEditMode.EditOnEnter;
			this.grid.Location = new Point(2, 161);
			this.grid.Name = "grid";
			this.grid.RowHeadersVisible = false;
			this.grid.Size = new Size(335, 210);
			this.grid.TabIndex = 23;
			this.toolTip1.SetToolTip(this.grid, "List of individual sine wave jitter components.\r\nInclude frequency and peak magnitude for each.");
			// 
			// Frequency
			// 
			frequencyStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
			this.Frequency.DefaultCellStyle = frequencyStyle;
			this.Frequency.HeaderText = "Frequency (Hz)";
			this.Frequency.Name = "Frequency";
			this.Frequency.Width = 150;
			// 
			// Magnitude
			// 
			this.Magnitude.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
			magnitudeStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
			this.Magnitude.DefaultCellStyle = magnitudeStyle;
			this.Magnitude.HeaderText = "Amplitude (dB)";
			this.Magnitude.Name = "Magnitude";
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new Point(3, 145);
			this.label6.Name = "label6";
			this.label6.Size = new Size(196, 13);
			this.label6.TabIndex = 24;
			this.label6.Text = "Individual Noise Frequency components";
			// 
			// NoiseForm
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.AutoSize = true;
			this.ClientSize = new Size(336, 407);
			this.Controls.Add(this.pbMinus);
			this.Controls.Add(this.pbPlus);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.grid);
			this.Controls.Add(this.pbApply);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.cbNoise60Level);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.cbNoise50Level);
			this.Controls.Add(this.ckMains60);
			this.Controls.Add(this.ckMains50);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.cbNoiseLevel);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.cbNoiseType);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "NoiseForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.Manual;
			this.Text = "Noise Settings";
			this.FormClosing += new FormClosingEventHandler(this.NoiseForm_FormClosing);
			((ISupportInitialize)this.grid).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
