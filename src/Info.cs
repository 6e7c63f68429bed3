/*
 * Shows a web page in its own window; callers set Title and URL before showing it, because the
 * Load handler reads both.
 */
using System;
using System.Windows.Forms;

namespace Wave
{
    public partial class Info : Form
    {
        public Info()
        {
            InitializeComponent();
        }

        public string Title { get; internal set; }
        public string URL { get; internal set; }

        private void Info_Load(object sender, EventArgs e)
        {
            // A null or malformed URL makes the Uri constructor throw during Load.
            webCtrl.Url = new Uri(URL);
            Text = Title;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
