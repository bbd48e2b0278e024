/*
 * Outcome values that job start reports to callers.
 */
namespace Core.Job
{

    public enum JobStatus
    {
        NoData,
        Started,
        AlreadyStarted,
        ThrownException
    }
}
