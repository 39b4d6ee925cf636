/*
 * Lists the codec choices; EPIC_CODEC_NONE is 0, the default.
 */
namespace rfid_console
{
    public enum EPIC_CODEC_TYPE
    {
        EPIC_CODEC_NONE,
        EPIC_CODEC_BCH_128,
        EPIC_CODEC_RS_128,
    }
}
