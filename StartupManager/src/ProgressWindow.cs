using System.Drawing;
using System.Windows.Forms;

namespace TM1800SW
{
    // Shows the startup manager's progress, a line a step. The startup manager runs no message loop,
    // so each change is painted at once.
    class ProgressWindow : Form
    {
        private ListBox lines = new ListBox();

        public ProgressWindow(string title)
        {
            Text = title;
            ClientSize = new Size(560, 240);
            StartPosition = FormStartPosition.CenterScreen;
            lines.Dock = DockStyle.Fill;
            Controls.Add(lines);
        }

        public void WriteLine(string text)
        {
            lines.Items.Add(text);
            ShowChange();
        }

        // adds to the last line
        public void AppendText(string text)
        {
            if (lines.Items.Count == 0)
            {
                lines.Items.Add("");
            }
            lines.Items[lines.Items.Count - 1] += text;
            ShowChange();
        }

        public void ClearLast()
        {
            if (lines.Items.Count > 0)
            {
                lines.Items.RemoveAt(lines.Items.Count - 1);
            }
            ShowChange();
        }

        private void ShowChange()
        {
            if (lines.Items.Count > 0)
            {
                lines.TopIndex = lines.Items.Count - 1;
            }
            Refresh();
            Application.DoEvents();
        }
    }
}
