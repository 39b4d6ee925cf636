using RFID.Notifications;
using RFID.Reader;

namespace rfid_console
{
    /// <summary>
    /// One listed reader: the properties of its latest heartbeat, the antenna sequence set from
    /// this console, and the heartbeat count seen at the last timeout check (-1 before the first).
    /// </summary>
    public class SensArrayProperties : HeartbeatProperties
    {
        public byte[] antennaSequence = new byte[18];
        public int previousHeartbeatCount = -1;

        public SensArrayProperties()
        {
        }

        public SensArrayProperties(HeartbeatProperties properties)
        {
            foreach (var item in properties)
            {
                this[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// The model from ReaderType, e.g. "SE24370" from "SensArray Enterprise, Model SE24370" or
        /// from the reply form "SE24370 SensArray Enterprise (72 )"; "" when the type is unknown.
        /// </summary>
        public string GetModelName()
        {
            string readerType = FindItem("ReaderType");
            int index = readerType.LastIndexOf("Model ");
            if (index >= 0)
            {
                readerType = readerType.Substring(index + 6);
            }
            return readerType.Trim().Split(' ', ',')[0];
        }

        /// <summary>
        /// The module type from the first letter of ReaderVersion, as SetupCommunications sets it.
        /// </summary>
        public MODULE_TYPE GetModuleType()
        {
            switch (FindItem("ReaderVersion").PadRight(1).Substring(0, 1))
            {
                case "A":
                    return MODULE_TYPE.Type_SensArraySeB31Seq;
                case "B":
                    return MODULE_TYPE.Type_SensArraySeB61Mux;
                case "C":
                    return MODULE_TYPE.Type_SensArraySeN65StateC;
                default:
                    return default(MODULE_TYPE);
            }
        }
    }
}
