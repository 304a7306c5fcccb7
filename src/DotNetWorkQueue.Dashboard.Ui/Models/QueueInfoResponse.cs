/*
 * One queue of a connection as GetQueuesAsync lists it.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class QueueInfoResponse
{
    public Guid Id { get; set; }
    public string? QueueName { get; set; }
}
