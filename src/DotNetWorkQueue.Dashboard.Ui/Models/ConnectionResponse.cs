/*
 * Holds one connection as DashboardApiClient.GetConnectionsAsync reads it from JSON.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class ConnectionResponse
{
    public Guid Id { get; set; }
    public string? DisplayName { get; set; }
    public int QueueCount { get; set; }
}
