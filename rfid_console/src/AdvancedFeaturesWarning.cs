/*
 * A fixed-size modal warning dialog built entirely in code. OK and Cancel carry their
 * DialogResult, so either button closes the form when it is shown with ShowDialog and tells the
 * caller which was pressed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace rfid_console
{
    /// <summary>
    /// Warns before the advanced pages open: OK goes on, Cancel goes back.
    /// </summary>
    public class AdvancedFeaturesWarning : Form
    {
        /// <summary>
        /// Public so that the caller can read its Checked state after the dialog has closed.
        /// </summary>
        public CheckBox chkSuppressWarning = new CheckBox { Text = "Don't show this warning again", AutoSize = true, Location = new Point(12, 72) };

        public AdvancedFeaturesWarning()
        {
            Label lblWarning = new Label { Text = "These are advanced features. Changing them can stop the reader from working" + System.Environment.NewLine + "as expected. Continue only if you know what each setting does.", AutoSize = true, Location = new Point(12, 12) };
            Button btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(312, 104) };
            Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(393, 104) };
            Text = "Advanced Features";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(480, 140);
            // Enter acts as OK and Esc as Cancel, so closing from the keyboard gives the same
            // DialogResult as clicking the buttons.
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblWarning, chkSuppressWarning, btnOK, btnCancel });
        }
    }
}
