/*
 * Four states: Waiting, Running, Finished and Error.
 */
namespace CrmToOnline
{
    public enum ProcessStatus
    {
        Waiting,
        Running,
        Finished,
        Error,
    }
}
