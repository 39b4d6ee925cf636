using System.Drawing;
using System.Windows.Forms;

namespace rfid_console
{
    /// <summary>
    /// The start-up window, shown on its own thread until the main form has loaded.
    /// </summary>
    public class Splash : Form
    {
        public Splash()
        {
            Label lblStarting = new Label { Text = "RFID Reader Console" + System.Environment.NewLine + "Starting ...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 120);
            Icon = Properties.Resources.elrenex_star;
            Controls.Add(lblStarting);
        }
    }
}
