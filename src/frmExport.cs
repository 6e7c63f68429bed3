/*
 * Modal dialog that lets the user pick one of the export options and returns its index in
 * resultOption with DialogResult OK.
 */
using System;
using System.Windows.Forms;

namespace Wave
{
    public partial class frmExport : Form
    {
        public int resultOption = 0;
        public DistortForm parent;

        public frmExport()
        {
            InitializeComponent();
        }

        private void frmExport_Load(object sender, EventArgs e)
        {
            cbExport.SelectedIndex = resultOption;
            // parent must be set before showing, since its Font is copied here.
            Font = parent.Font;
        }

        private void pbExport_Click(object sender, EventArgs e)
        {
            resultOption = cbExport.SelectedIndex;
            DialogResult = DialogResult.OK;
        }

        private void pbCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }
    }
}
