/*
 * One job of a connection as GetJobsAsync reads it; both times are nullable.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class JobResponse
{
    public string? JobName { get; set; }
    public DateTimeOffset? JobEventTime { get; set; }
    public DateTimeOffset? JobScheduledTime { get; set; }
}
