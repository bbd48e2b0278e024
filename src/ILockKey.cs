/*
 * Lets job data supply its own lock key instead of the type name.
 */
namespace Core.Job;

public interface ILockKey
{
    string GetLockKey();
}
