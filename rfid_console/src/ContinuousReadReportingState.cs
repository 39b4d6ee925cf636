/*
 * Lists the reporting states of a continuous read; Started, the first, is 0.
 */
namespace rfid_console
{
    public enum ContinuousReadReportingState
    {
        Started,
        Stopping,
        Stopped,
        ClearingTagQueue,
        TagQueueCleared,
        ReadComplete,
    }
}
