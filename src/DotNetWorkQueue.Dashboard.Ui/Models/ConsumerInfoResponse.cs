/*
 * Holds one consumer of a queue as GetConsumersAsync reads it from JSON, with its processed,
 * errored, rolled-back and poison counters as longs and its registration and last heartbeat as
 * offsets.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class ConsumerInfoResponse
{
    public Guid ConsumerId { get; set; }
    public string? FriendlyName { get; set; }
    public string? MachineName { get; set; }
    public int ProcessId { get; set; }
    public long MessagesProcessed { get; set; }
    public long MessagesErrored { get; set; }
    public long MessagesRolledBack { get; set; }
    public long PoisonMessages { get; set; }
    public DateTimeOffset RegisteredAt { get; set; }
    public DateTimeOffset LastHeartbeat { get; set; }
}
