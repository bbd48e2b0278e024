/*
 * Consumed form of the start message, with the same data, date and key.
 */
namespace Core.Job;

public record JobStartEvent<T> : JobStartMessage<T>
{
    public JobStartEvent(T data, DateTimeOffset createDate, string lockKey) : base(data, createDate, lockKey)
    {
    }
}
