/*
 * One entry of the list that GetMessageRetriesAsync reads.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class ErrorRetryResponse
{
    public string? ExceptionType { get; set; }
    public int RetryCount { get; set; }
}
