using System.Drawing;
using System.Windows.Forms;

namespace TM1800SW
{
    // Asks for the administrator password.
    class PwdInputForm : Form
    {
        public TextBox pwdTextBox = new TextBox();

        public PwdInputForm()
        {
            Text = "Administrator password";
            ClientSize = new Size(300, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;

            pwdTextBox.UseSystemPasswordChar = true;
            pwdTextBox.SetBounds(12, 12, 276, 24);

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(208, 44, 80, 28);

            Controls.AddRange(new Control[] { pwdTextBox, ok });
            AcceptButton = ok;
        }
    }
}
