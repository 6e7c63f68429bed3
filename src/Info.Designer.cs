namespace Wave
{
    partial class Info
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.WebBrowser webCtrl;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Info));
            this.webCtrl = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // webCtrl
            // 
            this.webCtrl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webCtrl.Location = new System.Drawing.Point(0, 0);
            this.webCtrl.MinimumSize = new System.Drawing.Size(20, 20);
            this.webCtrl.Name = "webCtrl";
            this.webCtrl.Size = new System.Drawing.Size(631, 602);
            this.webCtrl.TabIndex = 0;
            // 
            // Info
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(631, 602);
            this.Controls.Add(this.webCtrl);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Info";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Info";
            this.Load += new System.EventHandler(this.Info_Load);
            this.ResumeLayout(false);
        }
    }
}
