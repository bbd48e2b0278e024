namespace Core.Job;

/// <summary>
/// Marks the data of a job type. Its type name is the job name.
/// </summary>
public interface IJob
{
}
