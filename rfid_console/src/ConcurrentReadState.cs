/*
 * Lists the states of a concurrent read; none has a value set, so Started is 0.
 */
namespace rfid_console
{
    public enum ConcurrentReadState
    {
        Started,
        Stopping,
        Stopped,
        ClearingTagQueue,
        TagQueueCleared,
        ReadComplete,
    }
}
