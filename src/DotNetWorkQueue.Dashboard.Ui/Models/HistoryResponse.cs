/*
 * One row of a GetHistoryAsync page, with the status as both a number and a name; EnqueuedUtc is a
 * DateTime, not a DateTimeOffset.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class HistoryResponse
{
    public string? QueueId { get; set; }
    public int Status { get; set; }
    public string? StatusName { get; set; }
    public DateTime EnqueuedUtc { get; set; }
    public long? DurationMs { get; set; }
    public int RetryCount { get; set; }
    public string? MessageType { get; set; }
    public string? Route { get; set; }
    public string? ExceptionText { get; set; }
}
