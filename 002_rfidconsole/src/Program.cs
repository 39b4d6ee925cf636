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
            Application.Run(new SensArray());
        }
    }
}
