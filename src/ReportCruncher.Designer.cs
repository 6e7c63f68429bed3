using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Wave
{
	partial class ReportCruncher
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private IContainer components = null;
	
		private DataGridView grid;
		private Button pbStart;
		private Button pbAdd;
		private Button pbRemove;
		private CheckBox ckAllPermutations;
		private System.Windows.Forms.ProgressBar progress;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReportCruncher));
			this.grid = new System.Windows.Forms.DataGridView();
			this.Ref = new System.Windows.Forms.DataGridViewLinkColumn();
			this.Compare = new System.Windows.Forms.DataGridViewLinkColumn();
			this.pbStart = new System.Windows.Forms.Button();
			this.pbAdd = new System.Windows.Forms.Button();
			this.pbRemove = new System.Windows.Forms.Button();
			this.ckAllPermutations = new System.Windows.Forms.CheckBox();
			this.progress = new System.Windows.Forms.ProgressBar();
			((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
			this.SuspendLayout();
			// 
			// grid
			// 
			this.grid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.ActiveCaption;
			dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
			dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
			dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
			dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
			this.grid.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
			this.grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.grid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Ref,
            this.Compare});
			this.grid.Location = new System.Drawing.Point(3, 12);
			this.grid.Name = "grid";
			dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.ActiveCaption;
			dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.WindowText;
			dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
			dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
			dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
			this.grid.RowHeadersDefaultCellStyle = dataGridViewCellStyle2;
			this.grid.ShowEditingIcon = false;
			this.grid.Size = new System.Drawing.Size(747, 370);
			this.grid.TabIndex = 0;
			this.grid.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.grid_CellContentClick);
			// 
			// Ref
			// 
			this.Ref.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.Ref.HeaderText = "Reference";
			this.Ref.Name = "Ref";
			this.Ref.Resizable = System.Windows.Forms.DataGridViewTriState.True;
			this.Ref.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
			// 
			// Compare
			// 
			this.Compare.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.Compare.HeaderText = "Compare";
			this.Compare.Name = "Compare";
			this.Compare.Resizable = System.Windows.Forms.DataGridViewTriState.True;
			// 
			// pbStart
			// 
			this.pbStart.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.pbStart.Location = new System.Drawing.Point(671, 397);
			this.pbStart.Name = "pbStart";
			this.pbStart.Size = new System.Drawing.Size(79, 23);
			this.pbStart.TabIndex = 1;
			this.pbStart.Text = "Start!";
			this.pbStart.UseVisualStyleBackColor = true;
			this.pbStart.Click += new System.EventHandler(this.pbStart_Click);
			// 
			// pbAdd
			// 
			this.pbAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.pbAdd.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.pbAdd.Location = new System.Drawing.Point(3, 388);
			this.pbAdd.Name = "pbAdd";
			this.pbAdd.Size = new System.Drawing.Size(31, 31);
			this.pbAdd.TabIndex = 2;
			this.pbAdd.Text = "+";
			this.pbAdd.UseVisualStyleBackColor = true;
			this.pbAdd.Click += new System.EventHandler(this.pbAdd_Click);
			// 
			// pbRemove
			// 
			this.pbRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.pbRemove.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.pbRemove.Location = new System.Drawing.Point(40, 389);
			this.pbRemove.Name = "pbRemove";
			this.pbRemove.Size = new System.Drawing.Size(31, 31);
			this.pbRemove.TabIndex = 3;
			this.pbRemove.Text = "-";
			this.pbRemove.UseVisualStyleBackColor = true;
			this.pbRemove.Click += new System.EventHandler(this.pbRemove_Click);
			// 
			// ckAllPermutations
			// 
			this.ckAllPermutations.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.ckAllPermutations.AutoSize = true;
			this.ckAllPermutations.Location = new System.Drawing.Point(90, 397);
			this.ckAllPermutations.Name = "ckAllPermutations";
			this.ckAllPermutations.Size = new System.Drawing.Size(259, 17);
			this.ckAllPermutations.TabIndex = 4;
			this.ckAllPermutations.Text = "Compare every reference to every comparison file";
			this.ckAllPermutations.UseVisualStyleBackColor = true;
			// 
			// progress
			// 
			this.progress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.progress.BackColor = System.Drawing.SystemColors.ControlDark;
			this.progress.Location = new System.Drawing.Point(3, 429);
			this.progress.Name = "progress";
			this.progress.Size = new System.Drawing.Size(747, 23);
			this.progress.TabIndex = 30;
			// 
			// ReportCruncher
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(752, 451);
			this.Controls.Add(this.progress);
			this.Controls.Add(this.ckAllPermutations);
			this.Controls.Add(this.pbRemove);
			this.Controls.Add(this.pbAdd);
			this.Controls.Add(this.pbStart);
			this.Controls.Add(this.grid);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ReportCruncher";
			this.Text = "Report Cruncher";
			this.Load += new System.EventHandler(this.ReportCruncher_Load);
			((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private DataGridViewLinkColumn Ref;
		private DataGridViewLinkColumn Compare;
    }
}
