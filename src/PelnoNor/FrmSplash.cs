/*
 * A borderless splash form shows a fixed message above a status line and a progress bar, and every
 * status change or progress-bar repaint pumps pending window messages so it shows at once.
 */
using System.Windows.Forms;

namespace ObvoZa
{
    public partial class FrmSplash : Form
    {
        public FrmSplash(string message)
        {
            InitializeComponent();
            lblMessage.Text = message;
            progressBar1.Invalidated += (sender, e) => Application.DoEvents(); // no message loop runs: paint each step at once
        }

        public void UpdateStatus(string status)
        {
            lblStatus.Text = status;
            Application.DoEvents();
        }
    }
}
