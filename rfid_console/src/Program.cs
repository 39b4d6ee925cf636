using System;
using System.Windows.Forms;

namespace rfid_console
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // An exception that a handler leaves gets the .NET Framework's dialog (continue or quit);
            // Mono would end the program instead.
            Application.ThreadException += (sender, e) =>
            {
                if (new ThreadExceptionDialog(e.Exception).ShowDialog() == DialogResult.Abort)
                    Application.Exit();
            };
            Application.Run(new SensArray());
        }
    }
}
