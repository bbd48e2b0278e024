/*
 * Resolves the IJobStart registered for the job's type at call time and hands it the data and
 * token.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Core.Job
{
    public class JobRun : IJobRun
    {
        private readonly IServiceProvider _services;

        public JobRun(IServiceProvider services)
        {
            _services = services;
        }
        
        public async Task<JobStatus> RunAsync<T>(T data, CancellationToken cancellationToken) where T : IJob
        {
            // GetRequiredService throws when no IJobStart<T> is registered for T.
            return await _services.GetRequiredService<IJobStart<T>>().RunAsync(data, cancellationToken);
        }
    }
}
