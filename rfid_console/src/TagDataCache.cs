namespace rfid_console
{
    /// <summary>
    /// The running average RSSI of one tag and the number of reads it is taken over.
    /// </summary>
    public class TagDataCache
    {
        public double rssi;
        public int count;

        public TagDataCache(double rssi)
        {
            this.rssi = rssi;
            count = 1;
        }

        public void Update(double rssi)
        {
            count++;
            this.rssi += (rssi - this.rssi) / count;
        }
    }
}
