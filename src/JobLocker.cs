/*
 * Wraps the lock manager so both job start and the event consumer take and release the same
 * prefixed key, with a fixed two-hour lease.
 */
using Core.Locking;

namespace Core.Job
{
    internal sealed class JobLocker
    {
        private readonly ILockManager _lockManager;

        public JobLocker(ILockManager lockManager)
        {
            _lockManager = lockManager;
        }
        
        public Task TryUnlock(string lockKey)
        {
            return _lockManager.TryRelease(GetKey(lockKey));
        }
        
        public Task TryLock(string lockKey)
        {
            return _lockManager.TryAcquireNonDisposable(GetKey(lockKey), 
                lockFor: TimeSpan.FromHours(2));
        }
        
        private string GetKey(string lockKey)
        {
            // Example: key ReportJob becomes core.job.lock.ReportJob.
            return "core.job.lock." + lockKey;
        }
    }

}
