namespace rfid_console
{
    /// <summary>
    /// The summary of one tag in the tag list: where and when it was read, how often, its last
    /// RSSI and its EPIC sensor status.
    /// </summary>
    public class TagObject
    {
        public ushort readerNumber;
        public int antennaNumber;
        public string EPC;
        public string XPC1;
        public double RSSI;
        public string firstRead;
        public string lastRead;
        public int BitError;
        public int count;
    }
}
