/*
 * Starts a job of any IJob type and reports its JobStatus.
 */
namespace Core.Job;

public interface IJobRun
{
    Task<JobStatus> RunAsync<T>(T data, CancellationToken cancellationToken) where T : IJob;
}
