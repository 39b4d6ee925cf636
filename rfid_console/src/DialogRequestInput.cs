/*
 * A small modal dialog for entering a single line of text, built in code. The label and text box
 * are public so callers can set the prompt before showing it and read the value afterwards. OK and
 * Cancel close it with their DialogResult, and Enter and Esc trigger them as well.
 */
using System.Drawing;
using System.Windows.Forms;

namespace rfid_console
{
    public class DialogRequestInput : Form
    {
        public Label lblPrompt = new Label { Text = "Enter a value:", AutoSize = true, Location = new Point(12, 12) };
        public TextBox txtValue = new TextBox { Location = new Point(12, 36), Width = 336 };

        public DialogRequestInput()
        {
            Button btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 72) };
            Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 72) };
            Text = "Input";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 108);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblPrompt, txtValue, btnOK, btnCancel });
        }
    }
}
