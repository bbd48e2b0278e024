/*
 * Handles a job-start event by resolving the job's handler, running it, and then releasing the
 * lock named by the event's key. If the handler cannot be resolved, the lock is released and the
 * message goes to the error queue. Handler exceptions are only logged, so the message is committed
 * either way.
 */
using Core.RabbitMqTransport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Core.Job
{

    internal sealed class JobStartEventConsumer<T, TH> : IBusConsumer<JobStartEvent<T>> where T : IJob
        where TH : class, IJobHandler<T>
    {
        private readonly JobLocker _locker;
        private readonly IServiceProvider _services;
        private readonly ILogger<T> _logger;

        public JobStartEventConsumer(JobLocker locker, 
            IServiceProvider services, 
            ILogger<T> logger)
        {
            _locker = locker;
            _services = services;
            _logger = logger;
        }

        public async Task<BusConsumingResult> Consume(JobStartEvent<T> message)
        {
            var jobName = typeof(T).Name;

            TH service;
            try
            {
                // GetRequiredService throws InvalidOperationException when TH is not registered,
                // and the catch below handles that case.
                service = _services.GetRequiredService<TH>();
            }
            catch (InvalidOperationException e)
            {
                _logger.LogError(e, "Exception occured on processing " + jobName + ".");
                await _locker.TryUnlock(message.LockKey);
                return BusConsumingResult.MoveToErrorQueue;
            }

            try
            {
                var cts = new CancellationTokenSource();
                await service.Handle(message, cts.Token);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Exception occured on processing " + jobName + ".");
            }
            
            // Runs after success or a logged failure, so the key is free for the next start.
            await _locker.TryUnlock(message.LockKey);

            return BusConsumingResult.Commit;
        }
    }

}
