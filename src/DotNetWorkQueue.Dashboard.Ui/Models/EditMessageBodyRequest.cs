/*
 * The JSON payload that UpdateMessageBodyAsync sends with its PUT.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class EditMessageBodyRequest
{
    public string? Body { get; set; }
}
