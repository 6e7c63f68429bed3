/*
 * Generates audio comparison reports from a grid of file pairs, and supplies two OxyPlot helpers:
 * a log axis that places ticks in a remapped value space, and a text annotation placed in pixels.
 * In the form, Start builds a map from "ref|compare" keys to output paths with GetAllPermutations
 * and stores it in the reports field. A one-second WinForms timer then removes one entry per idle
 * tick, starts fParent.FullReport and polls the returned task on later ticks. When the task
 * finishes, it calls fParent.generateReport with the saved output path. The fields reports,
 * lastTask and lastReport carry this state between ticks, and Stop clears the queue and calls
 * fParent.SetAbort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Interpolation;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Series;
using System.Windows.Forms;
using System.Threading;

namespace Wave
{
	/// <summary>
	/// Decades are counted on values passed through Interpolate, and major tick positions are
	/// mapped back through InverseInterpolate, so both properties must be set before ticks are
	/// requested. Minor tick values are added in the mapped space as computed.
	/// </summary>
	public class MyLogAxis : OxyPlot.Axes.LogarithmicAxis
	{
		public IInterpolation Interpolate { get; set; }
		public IInterpolation InverseInterpolate { get; set; }

		public override bool IsLogarithmic()
		{
			return true;
		}

		public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
		{
			majorTickValues = new List<double>();
			minorTickValues = new List<double>();

			double axisLength;
			if (IsHorizontal())
				axisLength = ScreenMax.X - ScreenMin.X;
			else
				axisLength = ScreenMax.Y - ScreenMin.Y;

			// Counts how many powers of Base lie between the mapped ends. For example, with Base
			// 10 and mapped ends 20 and 20000, range is 3; on a 600 px axis labelStep is then 200
			// px per decade.
			var range = Math.Log(Interpolate.Interpolate(ActualMaximum), Base) - Math.Log(Interpolate.Interpolate(ActualMinimum), Base);
			double labelStep = axisLength / range;

			// Spans under one full power are left to the stock logarithmic tick logic.
			if (range < 1)
			{
				// fall back to the default behavior
				base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);
			}
			else if (labelStep < IntervalLength)
			{
				// Calculate the minor step, skip certain steps so that the Actual label step is <= LabelStep
				var actualMinorStep = (int)Math.Ceiling(IntervalLength / labelStep);

				// Decades are too narrow to label each one, so a tick goes at every whole exponent
				// strictly inside the range. Only every actualMinorStep-th exponent gets a label;
				// for example, IntervalLength 60 and labelStep 25 give Ceiling(2.4) = 3, so
				// exponents divisible by 3 are labeled.
				for (var e = Math.Ceiling(Math.Log(Interpolate.Interpolate(ActualMinimum), Base)); e < Math.Floor(Math.Log(Interpolate.Interpolate(ActualMaximum), Base)); e++)
				{
					minorTickValues.Add(Math.Round(Math.Pow(Base, e), 10));
					if (e % actualMinorStep == 0)
						majorTickValues.Add(Math.Round(InverseInterpolate.Interpolate(Math.Pow(Base, e)), 10));
				}
			}
			else
			{
				// Starts one decade at or below the minimum and runs through the decade holding
				// the maximum, so partial decades at both ends get their in-between ticks.
				for (var e = Math.Floor(Math.Log(Interpolate.Interpolate(ActualMinimum), Base)); e < Math.Ceiling(Math.Log(Interpolate.Interpolate(ActualMaximum), Base)) + 1; e++)
				{
					var major = Math.Pow(Base, e);
					if (major >= Interpolate.Interpolate(ActualMinimum) && major <= Interpolate.Interpolate(ActualMaximum))
						majorTickValues.Add(Math.Round(InverseInterpolate.Interpolate(major), 10));
					// Position of the last labeled tick in this decade, starting at the decade
					// start, used to keep labels apart.
					var lastMajor = e;
					for (var k = 1; k < Base; k++)
					{
						// Base^idx equals k·Base^e; for example, e = 2 and k = 3 gives 300.
						var idx = e + Math.Log(k, Base);
						major = Math.Pow(Base, idx);
						// The 1E-05 slack keeps ticks that land on an end despite floating-point
						// rounding.
						if (major + 1E-05 >= Interpolate.Interpolate(ActualMinimum) && major <= Interpolate.Interpolate(ActualMaximum) + 1E-05)
						{
							minorTickValues.Add(Math.Round(Math.Pow(Base, idx), 10));
							// An in-between value gets a label only if it is more than
							// IntervalLength pixels from both the previous label and the next
							// decade. With 200 px per decade and IntervalLength 60, k=2 passes
							// (60.2 and 139.8 px) and k=4 passes (60.2 and 79.6 px). Every other k
							// fails, so the labels land at 1, 2 and 4.
							if (labelStep * Math.Min(idx - lastMajor, e + 1 - idx) > IntervalLength)
							{
								majorTickValues.Add(Math.Round(InverseInterpolate.Interpolate(major), 10));
								lastMajor = idx;
							}
						}
					}
				}
			}

			// Every major tick carries a label.
			majorLabelValues = majorTickValues;
		}
	}

	#region Custom Annotation
	/// <summary>
	/// Represents an annotation for drawing text based on a screen offset.
	/// </summary>
	public class CustomTextAnnotation : Annotation
	{
		/// <summary>
		/// Initializes a new instance of the <see cref = "CustomTextAnnotation" /> class.
		/// </summary>
		public CustomTextAnnotation()
		{
		}

		/// <summary>
		/// Gets or sets the text.
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// Gets or sets the X.
		/// </summary>
		public double X { get; set; }

		/// <summary>
		/// Gets or sets the Y.
		/// </summary>
		public double Y { get; set; }


		/// <summary>
		/// Renders this instance.
		/// </summary>
		/// <param name="rc">The render context.</param>
		public override void Render(IRenderContext rc)
		{
			base.Render(rc);

			// Calculate the screen X and Y from the offset
			double screenX = PlotModel.PlotArea.Left + X;
			// X and Y are pixel offsets from the plot area's top-left corner, not data values, so
			// the text keeps its screen place when axes pan or zoom.
			double screenY = PlotModel.PlotArea.Top + Y;

			// The last argument is OxyPlot's spacing between lines of multiline text.
			rc.DrawMultilineText(
				new ScreenPoint(screenX, screenY),
				Text,
				TextColor,
				Font,
				FontSize,
				FontWeight,
				15);
		}

	}
	#endregion

	public partial class ReportCruncher : Form
	{
		/// <summary>
		/// Replaced with a new instance on each Start; the Tick handler does all the report work.
		/// </summary>
		System.Windows.Forms.Timer tmrReport = new System.Windows.Forms.Timer();
		/// <summary>
		/// Must be assigned by the creator before Start; it supplies the default folder, the report
		/// task, and the abort and final generation steps.
		/// </summary>
		public DistortForm fParent;
		/// <summary>
		/// Pending reports keyed "ref|compare" with the output path as value; entries are removed
		/// as each report starts.
		/// </summary>
		Dictionary<string, object> reports;
		/// <summary>
		/// Output path of the report whose task is in lastTask.
		/// </summary>
		string lastReport = "";
		int totalReports;
		TransparentLabel lblStatus;
		/// <summary>
		/// Null when no report is in progress; the next tick then starts another one.
		/// </summary>
		Task lastTask = null;
		public ReportCruncher()
		{
			InitializeComponent();

			lblStatus = new TransparentLabel();
			
			this.lblStatus.Location = new System.Drawing.Point(59, 746);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(41, 13);
			this.lblStatus.TabIndex = 0;
			// The label takes the progress bar's size and is added as its child, so the status
			// text is drawn over the bar.
			this.lblStatus.Bounds = new System.Drawing.Rectangle(0, 0, this.progress.Width, this.progress.Height);
			this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.lblStatus.ForeColor = System.Drawing.Color.Black;
			this.lblStatus.Visible = true;

			progress.Controls.Add(lblStatus);
		}

		/// <summary>
		/// Wired to CellDoubleClick. It fills the chosen column with the picked files, starting at
		/// the clicked row and moving down. Empty cells are reused; an occupied cell or the end of
		/// the grid causes a new row to be added.
		/// </summary>
		private void grid_CellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			DataGridViewCell cell = null;
			string folderDescription = "";
			// Header cells report negative indexes and are ignored.
			if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
			if (e.ColumnIndex == 0)
			{
				cell = grid.Rows[e.RowIndex].Cells[0];
				folderDescription = "Reference";
			}
			else if (e.ColumnIndex == 1)
			{
				cell = grid.Rows[e.RowIndex].Cells[1];
				folderDescription = "Comparison";
			}
			else return;

			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Filter = "Audio Files (*.wav;*.dsd;*.dsf;*.flac)|*.wav;*.dsd;*.dsf;*.flac|All Files (*.*)|*.*";
			dlg.FilterIndex = 0;
			dlg.CheckFileExists = true;
			dlg.Title = String.Format("Select {0} File", folderDescription);
			dlg.Multiselect = true;

			string fn = cell.Value as string;

			if (fn == null) fn = "";

			// Opens the dialog in the folder of the path already in the cell, if any.
			dlg.InitialDirectory = fn != "" ? Path.GetDirectoryName(fn) : null;
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				var row = cell.RowIndex;
				var column = cell.ColumnIndex;
				foreach (var fName in dlg.FileNames)
				{
					if (row < grid.Rows.Count && String.IsNullOrEmpty(grid.Rows[row].Cells[column].Value as string))
						grid.Rows[row].Cells[column].Value = fName;
					else
					{
						row = grid.Rows.Add();
						grid.Rows[row].Cells[column].Value = fName;
					}
					row++;
				}
			}
		}

	    /// <summary>
	    /// Inserts a blank row below the first selected row; with no selection rowIndex goes from
	    /// -1 to 0, so it goes at the top.
	    /// </summary>
	    private void pbAdd_Click(object sender, EventArgs e)
	    {
			
			var rowEnum = grid.SelectedRows.GetEnumerator();
			int rowIndex = -1;
			if (rowEnum.MoveNext())
			{
				var row = rowEnum.Current as DataGridViewRow;
				rowIndex = row.Index;
			}
			rowIndex++;
			grid.Rows.Insert(rowIndex, 1);

		}

	    private void pbRemove_Click(object sender, EventArgs e)
	    {
			foreach (var r in grid.SelectedRows)
			{
				// The grid's placeholder row for new entries cannot be removed and is skipped.
				if (!(r as DataGridViewRow).IsNewRow)
					grid.Rows.Remove(r as DataGridViewRow);
			}

		}

		private void ReportCruncher_Load(object sender, EventArgs e)
		{
			// Strange behavior - we need to cancel editing the row - so it gets treated as modified, and then the new row gets inserted
			grid.CancelEdit();

			// Add a starting row to the table.
			pbAdd_Click(null, null);
		}

		/// <summary>
		/// The button doubles as Stop, chosen by its current caption.
		/// </summary>
		private void pbStart_Click(object sender, EventArgs e)
		{
			if (pbStart.Text == "Stop!")
			{
				tmrReport.Stop();
				this.reports.Clear();
				fParent.SetAbort();
				pbStart.Text = "Start!";
				lblStatus.Text = "Stopped";
				progress.Value = 0;
				return;
			}
			// Get a target folder
			var fbdlg = new FolderBrowserDialog();
			fbdlg.SelectedPath = fParent.appFolder;
			string destFolder = "";
			fbdlg.Description = "Select destination folder for reports";
			if (fbdlg.ShowDialog() != DialogResult.OK)
				return;
			else
				destFolder = fbdlg.SelectedPath;

			// Kept local until the user confirms, so a cancelled prompt leaves the field
			// untouched.
			var reports = GetAllPermutations(destFolder);

			if (reports == null || reports.Count == 0)
				{ MessageBox.Show(this, "No reports selected", DistortForm.AppName); return; }

			if (MessageBox.Show(string.Format("Generate {0} reports in {1} folder?", reports.Count, destFolder), DistortForm.AppName, MessageBoxButtons.OKCancel) != DialogResult.OK)
				return;

			this.reports = reports;

			totalReports = reports.Count();
			lblStatus.Text = string.Format("Generating {0} reports", totalReports);
			progress.Minimum = 0;
			progress.Maximum = totalReports;
			progress.Value = 0;

			tmrReport = new System.Windows.Forms.Timer();
			tmrReport.Interval = 1000;
			tmrReport.Tick += TmrReport_Tick;
			tmrReport.Start();

		}

		private void TmrReport_Tick(object sender, EventArgs e)
	    {
			// Stopped first so no tick can re-enter while the message box below pumps messages.
			tmrReport.Stop();
			if (lastTask != null)
			{

				try
				{
					// A faulted task and an exception from CheckAbort both lead to the prompt; any
					// answer but Yes ends the run.
					if (lastTask.Status == TaskStatus.Faulted) throw new Exception();
					fParent.CheckAbort();
				}
				catch
				{
					if (MessageBox.Show("Do you want to continue generating reports?", DistortForm.AppName, MessageBoxButtons.YesNoCancel) != DialogResult.Yes)
					{
						pbStart.Text = "Start!";
						tmrReport.Stop();
						lblStatus.Text = "Stopped";
						progress.Value = 0;
						return;
					}
				}
				tmrReport.Start();
				// Still running: wait for the next tick.
				if (lastTask.Status == TaskStatus.Running)
					return;

				// A faulted task that the user chose to skip is cleared without generating output,
				// and the next tick starts the following report.
				if (lastTask.Status == TaskStatus.RanToCompletion)
					fParent.Invoke((Action)(() => { fParent.generateReport(lastReport); }));
				lastTask = null;
				lastReport = "";
				return;
			}

			if (reports.Count == 0)
			{
				tmrReport.Stop();
				pbStart.Text = "Start!";
				lblStatus.Text = "All done!";
				return;
			}

			// Dictionary enumeration order is unspecified, so reports do not necessarily run in
			// numbered order.
			var kv = reports.FirstOrDefault();
			reports.Remove(kv.Key);
			var names = kv.Key.Split('|');
			string refName = names[0];
			string compareName = names[1];

			// Remove the reverse permutation so the same pair isn't processed twice

			reports.Remove(compareName + "|" + refName);

			string reportName = kv.Value as string;
			// For example, with 3 reports, after the first removal Count is 2, so this shows "1 /
			// 3".
			lblStatus.Text = string.Format("Generating report {0} / {1}", totalReports - reports.Count, totalReports);
			progress.Value = totalReports - reports.Count;
			lastReport = reportName;
			// The returned task is not awaited; its status is polled on later ticks.
			lastTask = fParent.FullReport(reportName, refName, compareName);
			pbStart.Text = "Stop!";
			tmrReport.Start();

		}

		/// <summary>
		/// Builds a map from the key "ref|compare" to an output file numbered from 1. Keys compare
		/// without regard to case, so a pair with the same file on both sides is skipped, and a
		/// pair is counted once in either order. For example, refs A,B with comparisons A,C yield
		/// A|C, B|A and B|C as reports 1 to 3. The paths as written are what FullReport receives.
		/// </summary>
		private Dictionary<string, object> GetAllPermutations(string outputDir)
	    {
			// With case-insensitive keys, the duplicate checks below treat paths that differ only
			// in case as the same file.
			var reports = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

			int reportIndex = 1;
			// When checked, every non-empty reference cell is paired with every comparison cell;
			// otherwise each row's two cells form one pair.
			if (ckAllPermutations.Checked)
			{
				foreach (var rv1 in grid.Rows)
				{
					var v1 = (rv1 as DataGridViewRow).Cells[0].Value as string;
					if (String.IsNullOrEmpty(v1)) continue;
					foreach (var v2 in GetColumnCellValues(grid, 1))
					{
						if (String.IsNullOrEmpty(v2)) continue;
						if (string.Equals(v1, v2, StringComparison.OrdinalIgnoreCase)) continue;
						if (reports.ContainsKey(v1 + "|" + v2)) continue;
						if (reports.ContainsKey(v2 + "|" + v1)) continue;
						// reportIndex advances only for accepted pairs, so file numbers have no
						// gaps.
						string reportName = Path.Combine(outputDir, string.Format("DeltaWave-Report-{0}.html", reportIndex++));
						reports[v1 + "|" + v2] = reportName;
					}
				}
			}
			else //only add non-empty reports
			{
				foreach (DataGridViewRow row in grid.Rows)
				{
					var v1 = (row.Cells[0].Value as string);
					var v2 = (row.Cells[1].Value as string);
					if (String.IsNullOrEmpty(v1)) continue;
					if (String.IsNullOrEmpty(v2)) continue;
					if (string.Equals(v1, v2, StringComparison.OrdinalIgnoreCase)) continue;
					if (reports.ContainsKey(v1 + "|" + v2)) continue;
					if (reports.ContainsKey(v2 + "|" + v1)) continue;
					string reportName = Path.Combine(outputDir, string.Format("DeltaWave-Report-{0}.html", reportIndex++));
					reports[v1 + "|" + v2] = reportName;
				}
			}
			return reports;
		}

		/// <summary>
		/// Null cells are skipped; non-string values become null through "as" and are dropped by
		/// the caller's empty check.
		/// </summary>
		private IEnumerable<string> GetColumnCellValues(DataGridView grid, int c)
	    {
			var names = new List<string>();
			foreach (DataGridViewRow row in grid.Rows)
			{
				if (row.Cells[c].Value != null)
					names.Add(row.Cells[c].Value as string);
			}
			return names;
		}
	}
}
