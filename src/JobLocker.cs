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
        
        public Task TryUnlock(string jobName)
        {
            return _lockManager.TryRelease(GetKey(jobName));
        }
        
        /// <summary>
        /// Takes the lock for two hours, so a job whose release never happens stays blocked until
        /// it expires. JobStart treats LockNotAcquiredException from here as "already started".
        /// </summary>
        public Task TryLock(string jobName)
        {
            return _lockManager.TryAcquireNonDisposable(GetKey(jobName), 
                lockFor: TimeSpan.FromHours(2));
        }
        
        /// <summary>
        /// The prefix keeps job locks in their own key space. For example, "Export" becomes
        /// "core.job.lock.Export".
        /// </summary>
        private string GetKey(string jobName)
        {
            return "core.job.lock." + jobName;
        }
    }

}
