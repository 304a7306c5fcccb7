/*
 * One message, read by GetMessageDetailAsync or as an item of a GetMessagesAsync or
 * GetStaleMessagesAsync page; every field but QueueId is nullable, and QueueId is empty when
 * absent.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class MessageResponse
{
    public string QueueId { get; set; } = "";
    public string? CorrelationId { get; set; }
    public int? Status { get; set; }
    public int? Priority { get; set; }
    public DateTimeOffset? QueuedDateTime { get; set; }
    public DateTimeOffset? QueueProcessTime { get; set; }
    public DateTimeOffset? HeartBeat { get; set; }
    public DateTimeOffset? ExpirationTime { get; set; }
    public string? Route { get; set; }
}
