/*
 * Starts a job by locking its key and then publishing a start message with the data, the current
 * time and that key, so the consumer can release the same lock when done. A
 * LockNotAcquiredException becomes AlreadyStarted. Any other failure is logged, releases the lock
 * if it was taken, and yields ThrownException instead of being thrown.
 */
using Core.Locking.Abstractions;
using Core.RabbitMqTransport;
using Microsoft.Extensions.Logging;

namespace Core.Job;

internal sealed class JobStart<T> : IJobStart<T> where T : IJob
{
    private readonly JobLocker _locker;
    private readonly IBusPublisher<JobStartMessage<T>> _publisher;
    private readonly ILogger _logger;

    public JobStart(JobLocker locker, IBusPublisher<JobStartMessage<T>> publisher, ILogger<T> logger)
    {
        _locker = locker;
        _publisher = publisher;
        _logger = logger;
    }
    
    public async Task<JobStatus> RunAsync(T data, CancellationToken cancellationToken)
    {
        var jobName = typeof(T).Name;
        // The catch block below releases the key only once TryLock has taken it here.
        var lockKey = jobName;
        var locked = false;

        try
        {
            // Computed inside the try so that an exception from GetLockKey is reported as
            // ThrownException too, with no lock to release.
            lockKey = GetLockKey(data, jobName);
            await _locker.TryLock(lockKey);
            locked = true;
            _logger.LogTrace("Create " + jobName);
        
            var message = new JobStartMessage<T>(data, DateTimeOffset.Now, lockKey);
            await _publisher.Publish(message, cancellationToken: cancellationToken);

            return JobStatus.Started;
        }
        catch (LockNotAcquiredException)
        {
            _logger.LogTrace(jobName + " AlreadyStarted");
            return JobStatus.AlreadyStarted;
        }
        catch (Exception e)
        {
            if (locked)
                await _locker.TryUnlock(lockKey);
            _logger.LogError(e, "Exception occured on create " + jobName);
            return JobStatus.ThrownException;
        }
    }

    private string GetLockKey(T data, string jobName)
    {
        // Falls back to the type name when data has no key or a blank one; for example, a key of
        // only spaces gives the type name.
        if (data is not ILockKey lockKeyable) 
            return jobName;
        var lockKey = lockKeyable.GetLockKey();
        return !string.IsNullOrWhiteSpace(lockKey) 
            ? lockKey
            : jobName;
    }
}
