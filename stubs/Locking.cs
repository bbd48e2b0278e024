// Stand-in for Core.Locking: an in-process lock manager, so nothing here needs a lock server.

namespace Core.Locking.Abstractions
{
    public class LockNotAcquiredException : Exception
    {
        public LockNotAcquiredException(string key) : base("Lock " + key + " is held.")
        {
        }
    }
}

namespace Core.Locking
{
    public interface ILockManager
    {
        /// <summary>
        /// Throws LockNotAcquiredException while the key is held and not expired.
        /// </summary>
        Task TryAcquireNonDisposable(string key, TimeSpan lockFor);

        Task TryRelease(string key);
    }

    /// <summary>
    /// Holds each key until TryRelease or until lockFor has passed. Register it as a singleton.
    /// </summary>
    public sealed class InMemoryLockManager : ILockManager
    {
        private readonly Dictionary<string, DateTimeOffset> _expiries = new();

        public Task TryAcquireNonDisposable(string key, TimeSpan lockFor)
        {
            lock (_expiries)
            {
                if (_expiries.TryGetValue(key, out var expiry) && expiry > DateTimeOffset.UtcNow)
                    return Task.FromException(new Abstractions.LockNotAcquiredException(key));
                _expiries[key] = DateTimeOffset.UtcNow + lockFor;
            }
            return Task.CompletedTask;
        }

        public Task TryRelease(string key)
        {
            lock (_expiries)
            {
                _expiries.Remove(key);
            }
            return Task.CompletedTask;
        }
    }
}
