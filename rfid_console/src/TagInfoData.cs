/*
 * Event arguments carrying a total read count and a unique tag count, both readonly and fixed at
 * construction.
 */
using System;

namespace rfid_console
{
    public class TagInfoData : EventArgs
    {
        public readonly int totalReadCount;
        public readonly int totalUniqueCount;

        public TagInfoData(int totalReadCount, int totalUniqueCount)
        {
            this.totalReadCount = totalReadCount;
            this.totalUniqueCount = totalUniqueCount;
        }
    }
}
