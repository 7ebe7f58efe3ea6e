/*
 * Modal yes/no dialog of fixed size with no minimize or maximize buttons; shown with ShowDialog,
 * each button's DialogResult closes it and returns Yes or No.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SelviRio.Service
{
    /// <summary>
    /// A small dialog that asks a question and answers DialogResult.Yes or DialogResult.No.
    /// </summary>
    public class YesNoForm : Form
    {
        public YesNoForm(string title, string text)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            // The label and buttons sit at fixed points inside this 420 by 150 client area.
            ClientSize = new Size(420, 150);
            var label = new Label { Text = text, Location = new Point(12, 12), Size = new Size(396, 90) };
            var yes = new Button { Text = "Yes", DialogResult = DialogResult.Yes, Location = new Point(252, 112) };
            var no = new Button { Text = "No", DialogResult = DialogResult.No, Location = new Point(333, 112) };
            Controls.AddRange(new Control[] { label, yes, no });
            // Enter answers Yes and Esc answers No.
            AcceptButton = yes;
            CancelButton = no;
        }
    }
}
