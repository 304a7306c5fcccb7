/*
 * One row of a GetErrorsAsync page; QueueId is empty when the JSON omits it.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class ErrorMessageResponse
{
    public string QueueId { get; set; } = "";
    public string? LastException { get; set; }
    public DateTimeOffset? LastExceptionDate { get; set; }
}
