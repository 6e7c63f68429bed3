namespace Wave
{
    partial class frmExport
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmExport));
            this.pbExport = new System.Windows.Forms.Button();
            this.pbCancel = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.cbExport = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // pbExport
            // 
            this.pbExport.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.pbExport.Location = new System.Drawing.Point(201, 68);
            this.pbExport.Name = "pbExport";
            this.pbExport.Size = new System.Drawing.Size(75, 23);
            this.pbExport.TabIndex = 0;
            this.pbExport.Text = "Export...";
            this.pbExport.UseVisualStyleBackColor = true;
            this.pbExport.Click += new System.EventHandler(this.pbExport_Click);
            // 
            // pbCancel
            // 
            this.pbCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.pbCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.pbCancel.Location = new System.Drawing.Point(293, 68);
            this.pbCancel.Name = "pbCancel";
            this.pbCancel.Size = new System.Drawing.Size(75, 23);
            this.pbCancel.TabIndex = 1;
            this.pbCancel.Text = "Cancel";
            this.pbCancel.UseVisualStyleBackColor = true;
            this.pbCancel.Click += new System.EventHandler(this.pbCancel_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 30);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(40, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Export:";
            // 
            // cbExport
            // 
            this.cbExport.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbExport.FormattingEnabled = true;
            this.cbExport.Items.AddRange(new object[] {
            "Reference (mono, 32-bit fp)",
            "Comparison (mono, 32-bit fp)",
            "Delta (mono, 32-bit fp)",
            "Reference left + Comparison right (stereo, 32-bit fp)",
            "Comparison left + Reference right (stereo, 32-bit fp)",
            "Reference + Comparison (mono, 32 bit fp)"});
            this.cbExport.Location = new System.Drawing.Point(59, 25);
            this.cbExport.Name = "cbExport";
            this.cbExport.Size = new System.Drawing.Size(309, 21);
            this.cbExport.TabIndex = 3;
            // 
            // frmExport
            // 
            this.AcceptButton = this.pbExport;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.pbCancel;
            this.ClientSize = new System.Drawing.Size(380, 103);
            this.Controls.Add(this.cbExport);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.pbCancel);
            this.Controls.Add(this.pbExport);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmExport";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Export WAV File";
            this.Load += new System.EventHandler(this.frmExport_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button pbExport;
        private System.Windows.Forms.Button pbCancel;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cbExport;
    }
}
