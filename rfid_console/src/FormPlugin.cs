using System.Windows.Forms;

namespace rfid_console
{
    /// <summary>
    /// The form of the optional tag read plug-in (SimpleTagReadPlugin.dll), loaded if present.
    /// </summary>
    public abstract class FormPlugin : Form
    {
        public abstract void AddToInterface();
    }
}
