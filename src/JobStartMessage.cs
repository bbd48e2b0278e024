/*
 * Payload published on job start: the job data, its creation time and its lock key.
 */
namespace Core.Job;

public record JobStartMessage<T>(T Data, DateTimeOffset CreateDate, string LockKey);
