/*
 * Contract for the work a consumer runs when a job-start event arrives.
 */
namespace Core.Job
{
    
    public interface IJobHandler<T>
    {
        Task Handle(JobStartEvent<T> @event, CancellationToken cancellationToken);
    }
}
