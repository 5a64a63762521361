using System.Drawing;
using System.Windows.Forms;

namespace TM1800SW
{
    // Asks whether to install the new version over the installed one: OK goes on, Cancel stops.
    class ConfirmInstallationForm : Form
    {
        public ConfirmInstallationForm(string installedVersion, string newVersion)
        {
            Text = "TM1800 software update";
            ClientSize = new Size(380, 140);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            Label question = new Label();
            question.Text = "Installed version: " + installedVersion + "\nNew version: " + newVersion + "\n\nInstall the new version?";
            question.SetBounds(12, 12, 356, 80);

            Button install = new Button();
            install.Text = "Install";
            install.DialogResult = DialogResult.OK;
            install.SetBounds(200, 100, 80, 28);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(288, 100, 80, 28);

            Controls.AddRange(new Control[] { question, install, cancel });
            AcceptButton = install;
            CancelButton = cancel;
        }
    }
}
