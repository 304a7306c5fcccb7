/*
 * What GetMessageBodyAsync reads: the body text, its type, any decoding error and the interceptor
 * details.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class MessageBodyResponse
{
    public string? Body { get; set; }
    public string? TypeName { get; set; }
    public string? DecodingError { get; set; }
    public bool WasIntercepted { get; set; }
    public List<string>? InterceptorChain { get; set; }
}
