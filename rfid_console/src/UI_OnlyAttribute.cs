using System;

namespace rfid_console
{
    public class UI_OnlyAttribute : Attribute // Attribute that marks a function that only changes the user interface and sends nothing to a reader.
    {
    }
}
