/*
 * Tells which inventory mode is running; SEQUENTIAL_READING is 0, the default.
 */
namespace rfid_console
{
    public enum WhichInventoryActive
    {
        SEQUENTIAL_READING,
        CONCURRENT_READING,
    }
}
