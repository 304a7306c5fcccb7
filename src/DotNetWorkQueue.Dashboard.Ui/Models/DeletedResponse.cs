namespace DotNetWorkQueue.Dashboard.Ui.Models;

/// <summary>Result of a bulk delete: how many records it removed.</summary>
public class DeletedResponse
{
    public int Deleted { get; set; }
}
