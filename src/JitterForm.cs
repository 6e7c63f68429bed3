/*
 * A settings window for timing jitter. It holds three magnitudes (random, correlated and close-in)
 * and a list of sine components, each a frequency with a peak time. UpdateTable copies the stored
 * values into the controls, showing each time in a readable unit. SetValues reads the controls
 * back into seconds and raises OnSetJitter. setTransform turns the stored values into the TIE
 * delegate array, which calls into the Analysis object. While UpdateTable runs, bUpdate is false
 * and blocks the sine setter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NAudio.Wave.SampleProviders;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using NAudio.Dsp;

namespace Wave
{
    public class JitterForm : Form
    {
        public double noiseLevel { get; set; } = 0.07;
        public double mains50Level { get; set; } = 0.24;
        public double mains60Level { get; set; } = 0.3;
        public SignalGeneratorType type { get; set; } = SignalGeneratorType.White;
        /// <summary>
        /// Magnitudes in seconds, as written by SetValues through GetTimeValue; a zero disables
        /// that source in setTransform.
        /// </summary>
        public double random { get; set; } = 0;
        public double correlated { get; set; } = 0;
        public double closeIn { get; set; } = 0;
        /// <summary>
        /// Each tuple is (frequency, peak time in seconds); setTransform skips tuples where either
        /// value is zero.
        /// </summary>
        public Tuple<double, double>[] _sine;
        /// <summary>
        /// The delegates built by setTransform use only pos, sampFreq and, for the correlated
        /// source, sample; amp and sigFreq are ignored.
        /// </summary>
        public Func<double, int, double, double, double, double>[] TIE { get; set; }

        private SignalGenerator _provider;
        private OffsetSampleProvider _generator;
        private float[] buff;
        private const int readSamples = 4096;
        private int buff_size;
        private long sin_idx = 0;
        private int buff_pos = readSamples;
        private int sampleRate = 48000;
        private BiQuadFilter _filter;
        private Analysis an;
        /// <summary>
        /// Cleared while UpdateTable rewrites the controls; any sine assignment made during that
        /// time is dropped.
        /// </summary>
        private bool bUpdate = true;
        private Random rand = new Random();
        /// <summary>
        /// Read through the field each time a close-in delegate runs, so replacing it also changes
        /// delegates from an earlier TIE array.
        /// </summary>
        private Noise close_in_noise;

        private System.ComponentModel.IContainer components;
        private Label label1;
        private ComboBox cbRandom;
        private Button pbApply;
        private ToolTip toolTip1;
        private ComboBox cbRandomUnit;
        private ComboBox cbCorrelatedUnit;
        private ComboBox cbCorrelated;
        private Label label2;
        private ComboBox cbCloseInUnit;
        private ComboBox cbCloseIn;
        private Label label3;
        private DataGridView grid;
        private Label label4;
        private Button pbPlus;
        private Button pbMinus;
        private DataGridViewTextBoxColumn Frequency;
        private DataGridViewTextBoxColumn Magnitude;
        private DataGridViewTextBoxColumn Column1;

        /// <summary>
        /// Rebuilds TIE from the current settings, one delegate per non-zero source, and stores
        /// analysis for those delegates to use. Each magnitude is divided by two sample periods:
        /// 1 ns at 48000 Hz gives 1e-9 / (2 / 48000) = 2.4e-5.
        /// </summary>
        public void setTransform(int freq, ref Analysis analysis, int size=65536)
        {
            // The delegates read the field an when invoked, not when built, so a later call with
            // another Analysis redirects older delegates too.
            an = analysis;
            List<Func<double, int, double, double, double, double>> j = new List<Func<double, int, double, double, double, double>>();
            sampleRate = freq;
            // The fixed seed makes draws from rand repeat the same sequence after every rebuild.
            rand = new Random(12345);
            if (random != 0)
            {
                double t = random / (2.0 / freq);
                Func<double, int, double, double, double, double> f = delegate (double pos, int sampFreq, double sample, double amp, double sigFreq) { return an.TIE_WHITE(pos, sampFreq, 0, t, 0); };
                j.Add(f);
            }
            if (correlated != 0)
            {
                double t = correlated / (2.0 / freq);
                Func<double, int, double, double, double, double> f = delegate (double pos, int sampFreq, double sample, double amp, double sigFreq) { return an.TIE_CORRELATED(pos, sampFreq, sample, t, 0); };
                j.Add(f);
            }
            if (closeIn != 0)
            {
                double t = closeIn / (2.0 / freq);
                close_in_noise = new Noise();
                close_in_noise.SetNoiseGenerator(2.9);
                Func<double, int, double, double, double, double> f = delegate (double pos, int sampFreq, double sample, double amp, double sigFreq) { return an.TIE_CLOSE_IN50Hz(pos, sampFreq, 0, t, 0, close_in_noise); };
                j.Add(f);
            }

            // The foreach variable is fresh on each pass, so each delegate keeps its own tuple's
            // frequency and magnitude.
            if(_sine!=null)
            foreach(var s in _sine)
            {
                if (s.Item1 == 0 || s.Item2 == 0) continue;
                double t = s.Item2 / (2.0 / freq);
                Func<double, int, double, double, double, double> f = delegate (double pos, int sampFreq, double sample, double amp, double sigFreq) { return an.TIE_SIN1K(pos, sampFreq, 0, t, s.Item1); };
                j.Add(f);
            }
            // Order is random, correlated, close-in, then the sine components in table order.
            TIE = j.ToArray();

        }

        public delegate void SetJitter();
        public event SetJitter OnSetJitter;
        /// <summary>
        /// The setter stores a copy of the array, so later changes to the caller's array do not
        /// reach _sine; the getter returns the stored array itself.
        /// </summary>
        internal Tuple<double, double>[] sine
        {
            get => _sine;
            set
            {
                if(!bUpdate) return;
                _sine=new Tuple<double,double>[value.Length];
                Array.Copy(value, _sine, _sine.Length);
                UpdateTable();
            }
        }


        /// <summary>
        /// Overwrites all controls from the fields, discarding unapplied edits. The designer's grid
        /// columns are replaced by new Frequency/Peak/Units columns, and each row's third cell
        /// becomes a unit drop-down.
        /// </summary>
        public void UpdateTable()
        {
            bUpdate = false;
            double v;
            string s;
            SetTimeUnits(random, out v, out s);
            // The unit strings from SetTimeUnits all appear in the unit lists, so FindStringExact
            // finds a match.
            cbRandom.Text = v.ToString();cbRandomUnit.SelectedIndex= cbRandomUnit.FindStringExact(s);
            SetTimeUnits(closeIn, out v, out s);
            cbCloseIn.Text = v.ToString(); cbCloseInUnit.SelectedIndex = cbCloseInUnit.FindStringExact(s);
            SetTimeUnits(correlated , out v, out s);
            cbCorrelated.Text = v.ToString(); cbCorrelatedUnit.SelectedIndex = cbCorrelatedUnit.FindStringExact(s);

            grid.Rows.Clear();
            grid.Columns.Clear();
            grid.Columns.Add("Frequency", "Frequency");
            int i=grid.Columns.Add("Peak", "Peak");
            grid.Columns.Add("Units", "Units");
            grid.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // With no components, the grid keeps its headers only, and bUpdate must be restored
            // before returning.
            if (_sine == null) { bUpdate = true; return; }
            for (int c=0;c< _sine.Length;c++)
            {
                int n=grid.Rows.Add();
                DataGridViewComboBoxCell cb = new DataGridViewComboBoxCell();
                cb.Items.AddRange(new object[] { "fs", "ps", "ns", "μs", "ms", "sec" });
                cb.FlatStyle = FlatStyle.Flat;
                grid.Rows[n].Cells[0].Value = _sine[c].Item1.ToString();
                SetTimeUnits(_sine[c].Item2, out v, out s);
                grid.Rows[n].Cells[1].Value = v.ToString();
                grid.Rows[n].Cells[2] = cb;
                cb.Value = s;
            }
            bUpdate = true;
        }

        /// <summary>
        /// Picks the largest unit in which the value is below 1000. For example, 2.5e-9 fails the
        /// test below 1e-9 but passes the one below 1e-6, giving 2.5 "ns", while 5e-10 gives 500
        /// "ps". Zero shows as 0 ns, and negative values fall into the fs branch.
        /// </summary>
        private void SetTimeUnits(double v, out double R, out string s)
        {
            if (v == 0) { R=0; s= "ns"; return; }
            if (v<1.0e-12) {R = v * 1e15; s = "fs"; return; }
            if (v<1.0e-9) { R = v * 1e12; s = "ps"; return; }
            if (v<1.0e-6) { R = v * 1e9; s = "ns"; return; }
            if (v<1.0e-3) { R = v * 1e6; s = "μs"; return; }
            if (v<1.0) { R = v * 1e3; s = "ms"; return; }
            R = v; s = "sec";
        }

        /// <summary>
        /// SawTooth maps to "Brown"; every other type, including White, gives "White".
        /// </summary>
        public string GetTypeName()
        {
            if(type== SignalGeneratorType.Pink) return "Pink";
            if(type == SignalGeneratorType.SawTooth) return "Brown";
            return "White";
        }
        public JitterForm()
        {
            InitializeComponent();
            // Selects the first list entry, "0"; the other boxes are filled by UpdateTable on
            // Load.
            cbRandom.SelectedIndex = 0;
        }

        private void pbApply_Click(object sender, EventArgs e)
        {
            // Get controls values
            SetValues();
        }

        /// <summary>
        /// Assigns _sine directly, bypassing the sine setter, so no table refresh follows. Plus and
        /// minus pass false so the fields match the grid without raising OnSetJitter.
        /// </summary>
        private void SetValues(bool bNotify=true)
        {
            random = GetTimeValue(cbRandom, cbRandomUnit);
            closeIn = GetTimeValue(cbCloseIn, cbCloseInUnit);
            correlated = GetTimeValue(cbCorrelated, cbCorrelatedUnit);
            List<Tuple<double, double>> l = new List<Tuple<double, double>>();

            foreach(DataGridViewRow n in grid.Rows)
            {
                double f=0;
                // A non-string or unparsable cell gives frequency 0; the row is kept but skipped
                // later by setTransform.
                double.TryParse(n.Cells[0].Value as String, out f);
                double v= GetTimeValue(n.Cells[1].Value as String, n.Cells[2].Value as string);
                l.Add(new Tuple<double, double>(f,v));

            }
            _sine=l.ToArray();

            if (bNotify)
            {
                try
                {
                    // With no subscribers nothing is applied; an exception from a handler is shown.
                    OnSetJitter?.Invoke();
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(this, ex.Message, "Jitter",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                }
            }

        }

        /// <summary>
        /// Text that does not parse yields 0; "sec" or any unknown unit returns the number as
        /// seconds. For example, "5" with "ps" gives 5e-12.
        /// </summary>
        double GetTimeValue(ComboBox cbM, ComboBox cbU)
        {
            double m = 0;
            if (!double.TryParse(cbM.Text, out m)) return 0;
            switch (cbU.Text)
            {
                case "fs": return m * 1.0e-15;
                case "ps": return m * 1.0e-12;
                case "ns": return m * 1.0e-9;
                case "μs": return m * 1.0e-6;
                case "ms": return m * 1.0e-3;
                default: return m;
            }

        }

        /// <summary>
        /// Same conversion from raw strings; a null unit falls to the default and counts as
        /// seconds.
        /// </summary>
        double GetTimeValue(String M, string U)
        {
            double m = 0;
            if (!double.TryParse(M, out m)) return 0;
            switch (U)
            {
                case "fs": return m * 1.0e-15;
                case "ps": return m * 1.0e-12;
                case "ns": return m * 1.0e-9;
                case "μs": return m * 1.0e-6;
                case "ms": return m * 1.0e-3;
                default: return m;
            }

        }
        private void JitterForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Hides instead of closing when the user closes it, so the form and its settings stay
            // alive for the next time it is shown; other reasons (exit, owner closing) close it.
            e.Cancel = e.CloseReason == CloseReason.UserClosing;
            // Runs for every close reason, including ones that are not cancelled.
            Visible = false;
        }

        /// <summary>
        /// Cancelling Validating keeps focus in the combo box until its text is a valid number.
        /// </summary>
        private void cbJitterLevel_Validating(object sender, CancelEventArgs e)
        {
            if(!ValidateValue(sender)) e.Cancel = true;
        }

        private void cbJitter50Level_Validating(object sender, CancelEventArgs e)
        {
            if (!ValidateValue(sender)) e.Cancel = true;
        }

        private void cbJitter60Level_Validating(object sender, CancelEventArgs e)
        {
            if (!ValidateValue(sender)) e.Cancel = true;
        }

        bool ValidateValue(object sender)
        {
            String s = (sender as ComboBox).Text;
            Double v = 0;
            // Only the number is checked, in the current culture, against 0 to 999.9999 inclusive;
            // the unit is not considered.
            if (!Double.TryParse(s, out v) || v < 0.0 || v > 999.9999)
            {
                System.Windows.Forms.MessageBox.Show(this, String.Format("Invalid input or value out of range 0..999: {0}", s), "Jitter",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return false;
            }
            return true;
        }

        private void JitterForm_Load(object sender, EventArgs e)
        {
            UpdateTable();
        }

        /// <summary>
        /// Syncs _sine with the grid, then proposes a new row 10 above the highest frequency and
        /// equal to the smallest magnitude. For example, rows at 50 and 120.7 give (int)120.7 + 10
        /// = 130. An empty table gives 50 and "0 ns". The new row reaches _sine only at the next
        /// SetValues.
        /// </summary>
        private void pbPlus_Click(object sender, EventArgs e)
        {
            SetValues(false);
            int f = 50;
            double v = 0;
            if(_sine!=null && _sine.Length>0)
            {
                f = (int)_sine.Max(x => x.Item1)+10;
                v = _sine.Min(x => x.Item2);
            }
            double v1;
            string s;
            SetTimeUnits(v, out v1, out s);
            int n = grid.Rows.Add();
            DataGridViewComboBoxCell cb = new DataGridViewComboBoxCell();
            cb.Items.AddRange(new object[] { "fs", "ps", "ns", "μs", "ms", "sec" });
            cb.FlatStyle = FlatStyle.Flat;
            grid.Rows[n].Cells[0].Value = f.ToString();
            grid.Rows[n].Cells[1].Value = v1.ToString();
            grid.Rows[n].Cells[2] = cb;
            cb.Value = s;
        }

        private void pbMinus_Click(object sender, EventArgs e)
        {
            // Several selected cells may share a row; after the first removal that row's
            // DataGridView is null, so the check skips it.
            foreach (var o in grid.SelectedCells)
            {
                DataGridViewRow row = (o as DataGridViewCell).OwningRow;
                if (row != null && row.DataGridView == grid)
                    grid.Rows.Remove(row);
            }
            // Rebuilds _sine from the remaining rows without notifying.
            SetValues(false);

        }

        private void JitterForm_VisibleChanged(object sender, EventArgs e)
        {
            // Refreshing each time the form is shown makes values set by code while hidden appear,
            // and drops edits that were never applied.
            if (Visible) UpdateTable();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// All three magnitude boxes share cbJitterLevel_Validating. The designer-made grid columns
        /// last only until the first UpdateTable replaces them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(JitterForm));
            this.label1 = new Label();
            this.cbRandom = new ComboBox();
            this.pbApply = new Button();
            this.toolTip1 = new ToolTip(this.components);
            this.cbRandomUnit = new ComboBox();
            this.cbCorrelatedUnit = new ComboBox();
            this.cbCorrelated = new ComboBox();
            this.cbCloseInUnit = new ComboBox();
            this.cbCloseIn = new ComboBox();
            this.grid = new DataGridView();
            this.Frequency = new DataGridViewTextBoxColumn();
            this.Magnitude = new DataGridViewTextBoxColumn();
            this.Column1 = new DataGridViewTextBoxColumn();
            this.pbMinus = new Button();
            this.pbPlus = new Button();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(71, 20);
            this.label1.Name = "label1";
            this.label1.Size = new Size(50, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Random:";
            // 
            // cbRandom
            // 
            this.cbRandom.FlatStyle = FlatStyle.Flat;
            this.cbRandom.FormattingEnabled = true;
            this.cbRandom.Items.AddRange(new object[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "20", "30", "40", "50", "100", "200", "300", "400", "500", "600", "700", "800", "900" });
            this.cbRandom.Location = new Point(136, 17);
            this.cbRandom.Name = "cbRandom";
            this.cbRandom.Size = new Size(56, 21);
            this.cbRandom.TabIndex = 1;
            this.toolTip1.SetToolTip(this.cbRandom, "Jitter peak magnitude (time)");
            this.cbRandom.Validating += new CancelEventHandler(this.cbJitterLevel_Validating);
            // 
            // pbApply
            // 
            this.pbApply.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.pbApply.Location = new Point(262, 398);
            this.pbApply.Name = "pbApply";
            this.pbApply.Size = new Size(75, 23);
            this.pbApply.TabIndex = 11;
            this.pbApply.Text = "Apply";
            this.toolTip1.SetToolTip(this.pbApply, "Update plots with new jitter settings");
            this.pbApply.UseVisualStyleBackColor = true;
            this.pbApply.Click += new EventHandler(this.pbApply_Click);
            // 
            // cbRandomUnit
            // 
            this.cbRandomUnit.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbRandomUnit.FlatStyle = FlatStyle.Flat;
            this.cbRandomUnit.FormattingEnabled = true;
            this.cbRandomUnit.Items.AddRange(new object[] { "fs", "ps", "ns", "μs", "ms", "sec" });
            this.cbRandomUnit.Location = new Point(198, 17);
            this.cbRandomUnit.Name = "cbRandomUnit";
            this.cbRandomUnit.Size = new Size(46, 21);
            this.cbRandomUnit.TabIndex = 12;
            this.toolTip1.SetToolTip(this.cbRandomUnit, "Jitter units of time");
            // 
            // cbCorrelatedUnit
            // 
            this.cbCorrelatedUnit.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbCorrelatedUnit.FlatStyle = FlatStyle.Flat;
            this.cbCorrelatedUnit.FormattingEnabled = true;
            this.cbCorrelatedUnit.Items.AddRange(new object[] { "fs", "ps", "ns", "μs", "ms", "sec" });
            this.cbCorrelatedUnit.Location = new Point(198, 44);
            this.cbCorrelatedUnit.Name = "cbCorrelatedUnit";
            this.cbCorrelatedUnit.Size = new Size(46, 21);
            this.cbCorrelatedUnit.TabIndex = 15;
            this.toolTip1.SetToolTip(this.cbCorrelatedUnit, "Jitter units of time");
            // 
            // cbCorrelated
            // 
            this.cbCorrelated.FlatStyle = FlatStyle.Flat;
            this.cbCorrelated.FormattingEnabled = true;
            this.cbCorrelated.Items.AddRange(new object[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "20", "30", "40", "50", "100", "200", "300", "400", "500", "600", "700", "800", "900" });
            this.cbCorrelated.Location = new Point(136, 44);
            this.cbCorrelated.Name = "cbCorrelated";
            this.cbCorrelated.Size = new Size(56, 21);
            this.cbCorrelated.TabIndex = 14;
            this.toolTip1.SetToolTip(this.cbCorrelated, "Jitter peak magnitude (time)");
            this.cbCorrelated.Validating += new CancelEventHandler(this.cbJitterLevel_Validating);
            // 
            // cbCloseInUnit
            // 
            this.cbCloseInUnit.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbCloseInUnit.FlatStyle = FlatStyle.Flat;
            this.cbCloseInUnit.FormattingEnabled = true;
            this.cbCloseInUnit.Items.AddRange(new object[] { "fs", "ps", "ns", "μs", "ms", "sec" });
            this.cbCloseInUnit.Location = new Point(198, 71);
            this.cbCloseInUnit.Name = "cbCloseInUnit";
            this.cbCloseInUnit.Size = new Size(46, 21);
            this.cbCloseInUnit.TabIndex = 18;
            this.toolTip1.SetToolTip(this.cbCloseInUnit, "Jitter units of time");
            // 
            // cbCloseIn
            // 
            this.cbCloseIn.FlatStyle = FlatStyle.Flat;
            this.cbCloseIn.FormattingEnabled = true;
            this.cbCloseIn.Items.AddRange(new object[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "20", "30", "40", "50", "100", "200", "300", "400", "500", "600", "700", "800", "900" });
            this.cbCloseIn.Location = new Point(136, 71);
            this.cbCloseIn.Name = "cbCloseIn";
            this.cbCloseIn.Size = new Size(56, 21);
            this.cbCloseIn.TabIndex = 17;
            this.toolTip1.SetToolTip(this.cbCloseIn, "Jitter peak magnitude (time)");
            this.cbCloseIn.Validating += new CancelEventHandler(this.cbJitterLevel_Validating);
            // 
            // grid
            // 
            this.grid.AllowUserToAddRows = false;
            this.grid.AllowUserToDeleteRows = false;
            this.grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grid.Columns.AddRange(new DataGridViewColumn[] { this.Frequency, this.Magnitude, this.Column1 });
            this.grid.EditMode = DataGridViewEditMode.EditOnEnter;
            this.grid.Location = new Point(2, 126);
            this.grid.Name = "grid";
            this.grid.RowHeadersVisible = false;
            this.grid.Size = new Size(335, 265);
            this.grid.TabIndex = 19;
            this.toolTip1.SetToolTip(this.grid, "List of individual sine wave jitter components.\r\nInclude frequency and peak magnitude for each.");
            // 
            // Frequency
            // 
            dataGridViewCellStyle1.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.Frequency.DefaultCellStyle = dataGridViewCellStyle1;
            this.Frequency.HeaderText = "Frequency";
            this.Frequency.Name = "Frequency";
            // 
            // Magnitude
            // 
            this.Magnitude.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.Magnitude.DefaultCellStyle = dataGridViewCellStyle2;
            this.Magnitude.HeaderText = "Magnitude";
            this.Magnitude.Name = "Magnitude";
            // 
            // Column1
            // 
            dataGridViewCellStyle3.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.Column1.DefaultCellStyle = dataGridViewCellStyle3;
            this.Column1.HeaderText = "Units";
            this.Column1.Name = "Column1";
            // 
            // pbMinus
            // 
            this.pbMinus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.pbMinus.BackgroundImage = global::Wave.Properties.Resources.minus1;
            this.pbMinus.BackgroundImageLayout = ImageLayout.Zoom;
            this.pbMinus.FlatAppearance.BorderSize = 0;
            this.pbMinus.FlatStyle = FlatStyle.Flat;
            this.pbMinus.Location = new Point(37, 393);
            this.pbMinus.Name = "pbMinus";
            this.pbMinus.Size = new Size(32, 32);
            this.pbMinus.TabIndex = 22;
            this.pbMinus.TextImageRelation = TextImageRelation.ImageAboveText;
            this.toolTip1.SetToolTip(this.pbMinus, "Remove selected frequency component");
            this.pbMinus.UseVisualStyleBackColor = true;
            this.pbMinus.Click += new EventHandler(this.pbMinus_Click);
            // 
            // pbPlus
            // 
            this.pbPlus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.pbPlus.BackgroundImage = global::Wave.Properties.Resources.plus1;
            this.pbPlus.BackgroundImageLayout = ImageLayout.Zoom;
            this.pbPlus.FlatAppearance.BorderSize = 0;
            this.pbPlus.FlatStyle = FlatStyle.Flat;
            this.pbPlus.Location = new Point(2, 393);
            this.pbPlus.Name = "pbPlus";
            this.pbPlus.Size = new Size(32, 32);
            this.pbPlus.TabIndex = 21;
            this.pbPlus.TextImageRelation = TextImageRelation.ImageAboveText;
            this.toolTip1.SetToolTip(this.pbPlus, "Add a new frequency component");
            this.pbPlus.UseVisualStyleBackColor = true;
            this.pbPlus.Click += new EventHandler(this.pbPlus_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(63, 47);
            this.label2.Name = "label2";
            this.label2.Size = new Size(58, 13);
            this.label2.TabIndex = 13;
            this.label2.Text = "Correlated:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(74, 74);
            this.label3.Name = "label3";
            this.label3.Size = new Size(47, 13);
            this.label3.TabIndex = 16;
            this.label3.Text = "Close-in:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(3, 110);
            this.label4.Name = "label4";
            this.label4.Size = new Size(166, 13);
            this.label4.TabIndex = 20;
            this.label4.Text = "Individual Frequency components";
            // 
            // JitterForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new Size(339, 427);
            this.Controls.Add(this.pbMinus);
            this.Controls.Add(this.pbPlus);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.cbCloseInUnit);
            this.Controls.Add(this.cbCloseIn);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cbCorrelatedUnit);
            this.Controls.Add(this.cbCorrelated);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cbRandomUnit);
            this.Controls.Add(this.pbApply);
            this.Controls.Add(this.cbRandom);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "JitterForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Jitter Settings";
            this.FormClosing += new FormClosingEventHandler(this.JitterForm_FormClosing);
            this.Load += new EventHandler(this.JitterForm_Load);
            this.VisibleChanged += new EventHandler(this.JitterForm_VisibleChanged);
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
