using System.Drawing;
using System.Windows.Forms;

namespace rfid_console
{
    public class DialogRequestPassword : Form
    {
        public Label lblPrompt = new Label { Text = "Enter the password:", AutoSize = true, Location = new Point(12, 12) };
        public TextBox txtPassword = new TextBox { PasswordChar = '*', Location = new Point(12, 36), Width = 336 };

        public DialogRequestPassword()
        {
            Button btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 72) };
            Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 72) };
            Text = "Password";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 108);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblPrompt, txtPassword, btnOK, btnCancel });
        }
    }
}
