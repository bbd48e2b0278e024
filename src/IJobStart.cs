/*
 * Per-type start contract: the shown implementation locks, publishes and returns a status.
 */
namespace Core.Job
{
    
    public interface IJobStart<T> where T : IJob
    {
        Task<JobStatus> RunAsync(T data, CancellationToken cancellationToken);
    }
}
