namespace Wave
{
    partial class DistortForm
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
            this.menu = new System.Windows.Forms.MenuStrip();
            this.miDevice = new System.Windows.Forms.ToolStripMenuItem("Device");
            this.miMeasurement = new System.Windows.Forms.ToolStripMenuItem("Measurement Mode", null, this.miMeasurement_Click);
            this.miEQMatch = new System.Windows.Forms.ToolStripMenuItem("EQ Match", null, this.miEQMatch_Click);
            this.txtInfo = new System.Windows.Forms.TextBox();
            this.status = new System.Windows.Forms.StatusStrip();
            this.lblStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.menu.SuspendLayout();
            this.status.SuspendLayout();
            this.SuspendLayout();
            // 
            // menu
            // 
            this.menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            new System.Windows.Forms.ToolStripMenuItem("File", null, new System.Windows.Forms.ToolStripItem[] {
                new System.Windows.Forms.ToolStripMenuItem("Open Reference...", null, this.miOpenReference_Click),
                new System.Windows.Forms.ToolStripMenuItem("Open Comparison...", null, this.miOpenComparison_Click),
                new System.Windows.Forms.ToolStripSeparator(),
                new System.Windows.Forms.ToolStripMenuItem("Save Report...", null, this.miSaveReport_Click),
                new System.Windows.Forms.ToolStripMenuItem("Report Cruncher...", null, this.miReportCruncher_Click),
                new System.Windows.Forms.ToolStripMenuItem("Export...", null, this.miExport_Click),
                new System.Windows.Forms.ToolStripMenuItem("Generate Multitone...", null, this.miMultitone_Click),
                new System.Windows.Forms.ToolStripSeparator(),
                new System.Windows.Forms.ToolStripMenuItem("Exit", null, (s, e) => this.Close())}),
            new System.Windows.Forms.ToolStripMenuItem("Match", null, this.miMatch_Click),
            new System.Windows.Forms.ToolStripMenuItem("Stop", null, (s, e) => this.SetAbort()),
            new System.Windows.Forms.ToolStripMenuItem("Play", null, new System.Windows.Forms.ToolStripItem[] {
                new System.Windows.Forms.ToolStripMenuItem("Reference", null, this.miPlayReference_Click),
                new System.Windows.Forms.ToolStripMenuItem("Comparison", null, this.miPlayComparison_Click),
                new System.Windows.Forms.ToolStripMenuItem("Delta", null, this.miPlayDelta_Click),
                new System.Windows.Forms.ToolStripMenuItem("Blind A/B", null, this.miPlayBlind_Click),
                new System.Windows.Forms.ToolStripSeparator(),
                new System.Windows.Forms.ToolStripMenuItem("Pause", null, this.miPause_Click),
                new System.Windows.Forms.ToolStripMenuItem("Mute", null, this.miMute_Click),
                new System.Windows.Forms.ToolStripMenuItem("Stop", null, this.miStop_Click),
                new System.Windows.Forms.ToolStripSeparator(),
                this.miDevice}),
            new System.Windows.Forms.ToolStripMenuItem("Settings", null, new System.Windows.Forms.ToolStripItem[] {
                new System.Windows.Forms.ToolStripMenuItem("Noise...", null, this.miNoise_Click),
                new System.Windows.Forms.ToolStripMenuItem("Jitter...", null, this.miJitter_Click),
                this.miMeasurement,
                this.miEQMatch})});
            this.menu.Location = new System.Drawing.Point(0, 0);
            this.menu.Name = "menu";
            this.menu.Size = new System.Drawing.Size(640, 24);
            this.menu.TabIndex = 0;
            // 
            // miDevice
            // 
            this.miDevice.DropDownOpening += new System.EventHandler(this.miDevice_DropDownOpening);
            this.miDevice.DropDownItems.Add("(none)");
            // 
            // miMeasurement, miEQMatch
            // 
            this.miMeasurement.CheckOnClick = true;
            this.miEQMatch.CheckOnClick = true;
            // 
            // txtInfo
            // 
            this.txtInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtInfo.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F);
            this.txtInfo.Multiline = true;
            this.txtInfo.Name = "txtInfo";
            this.txtInfo.ReadOnly = true;
            this.txtInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtInfo.TabIndex = 1;
            // 
            // status
            // 
            this.status.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.lblStatus });
            this.status.Name = "status";
            this.status.TabIndex = 2;
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Text = "Stopped";
            // 
            // DistortForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(640, 420);
            this.Controls.Add(this.txtInfo);
            this.Controls.Add(this.status);
            this.Controls.Add(this.menu);
            this.MainMenuStrip = this.menu;
            this.Name = "DistortForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = AppName;
            this.menu.ResumeLayout(false);
            this.menu.PerformLayout();
            this.status.ResumeLayout(false);
            this.status.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.MenuStrip menu;
        private System.Windows.Forms.ToolStripMenuItem miDevice;
        private System.Windows.Forms.ToolStripMenuItem miMeasurement;
        private System.Windows.Forms.ToolStripMenuItem miEQMatch;
        private System.Windows.Forms.TextBox txtInfo;
        private System.Windows.Forms.StatusStrip status;
        private System.Windows.Forms.ToolStripStatusLabel lblStatus;
    }
}
