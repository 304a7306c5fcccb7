namespace DotNetWorkQueue.Dashboard.Ui.Models;

/// <summary>Result of a bulk action that changes messages: how many it changed.</summary>
public class CountResponse
{
    public int Count { get; set; }
}
