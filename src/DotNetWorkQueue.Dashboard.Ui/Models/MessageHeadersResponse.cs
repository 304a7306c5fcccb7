/*
 * A message's headers, or a decoding error, from GetMessageHeadersAsync.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class MessageHeadersResponse
{
    public Dictionary<string, string?>? Headers { get; set; }
    public string? DecodingError { get; set; }
}
