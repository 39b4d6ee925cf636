/*
 * Pairs a mode number byte with its display name, both held in public, mutable fields.
 */
namespace rfid_console
{
    public class ModeMap
    {
        public byte modeNumber;
        public string modeName;

        public ModeMap(byte modeNumber, string modeName)
        {
            this.modeNumber = modeNumber;
            this.modeName = modeName;
        }
    }
}
