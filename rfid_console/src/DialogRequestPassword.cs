/*
 * Reuses the base dialog's text box under a second name and masks its input with asterisks.
 */
namespace rfid_console
{
    public class DialogRequestPassword : DialogRequestInput
    {
        public System.Windows.Forms.TextBox txtPassword;

        public DialogRequestPassword()
        {
            txtPassword = txtValue;
            txtPassword.PasswordChar = '*';
            lblPrompt.Text = "Enter the password:";
            Text = "Password";
        }
    }
}
