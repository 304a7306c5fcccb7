/*
 * Turns each IDashboardApiClient call into one HTTP request on a path under api/, relative to the
 * HttpClient's base address. Reads go through Get, which deserializes the JSON and throws on a
 * failing status. Bulk actions go through Send, which also throws and then reads a count.
 * Single-message actions go through Act or PutAsJsonAsync and reduce the status to a bool.
 * MessageUrl escapes message ids into the path, and StatusQuery turns an optional status filter
 * into a query term.
 */
using System.Net.Http.Json;
using DotNetWorkQueue.Dashboard.Ui.Models;

namespace DotNetWorkQueue.Dashboard.Ui.Services;

/// <summary>
/// Calls the Dashboard API over HTTP; the base address comes from the Dashboard:ApiBaseUrl setting.
/// </summary>
public class DashboardApiClient(HttpClient http) : IDashboardApiClient
{
    public Task<List<ConnectionResponse>> GetConnectionsAsync() => Get<List<ConnectionResponse>>("api/connections");

    public Task<List<QueueInfoResponse>> GetQueuesAsync(Guid connectionId) => Get<List<QueueInfoResponse>>($"api/connections/{connectionId}/queues");

    public Task<List<JobResponse>> GetJobsAsync(Guid connectionId) => Get<List<JobResponse>>($"api/connections/{connectionId}/jobs");

    public Task<Dictionary<Guid, int>> GetConsumerCountsAsync() => Get<Dictionary<Guid, int>>("api/consumers/counts");

    public Task<List<ConsumerInfoResponse>> GetConsumersAsync(Guid queueId) => Get<List<ConsumerInfoResponse>>($"api/queues/{queueId}/consumers");

    /// <summary>
    /// JSON object keys are strings, and System.Text.Json parses them into the int keys; a status
    /// missing from the answer is missing from the dictionary rather than zero.
    /// </summary>
    public Task<Dictionary<int, long>> GetStatusCountsAsync(Guid queueId) => Get<Dictionary<int, long>>($"api/queues/{queueId}/status");

    public Task<QueueFeaturesResponse> GetQueueFeaturesAsync(Guid queueId) => Get<QueueFeaturesResponse>($"api/queues/{queueId}/features");

    public Task<PagedResponse<MessageResponse>> GetMessagesAsync(Guid queueId, int pageIndex, int pageSize, int? status) =>
        Get<PagedResponse<MessageResponse>>($"api/queues/{queueId}/messages?pageIndex={pageIndex}&pageSize={pageSize}{StatusQuery(status)}");

    public Task<PagedResponse<ErrorMessageResponse>> GetErrorsAsync(Guid queueId, int pageIndex, int pageSize) =>
        Get<PagedResponse<ErrorMessageResponse>>($"api/queues/{queueId}/errors?pageIndex={pageIndex}&pageSize={pageSize}");

    public Task<CountResponse> RequeueAllErrorsAsync(Guid queueId) => Send<CountResponse>(HttpMethod.Post, $"api/queues/{queueId}/errors/requeue");

    public Task<DeletedResponse> DeleteAllErrorsAsync(Guid queueId) => Send<DeletedResponse>(HttpMethod.Delete, $"api/queues/{queueId}/errors");

    public Task<PagedResponse<HistoryResponse>> GetHistoryAsync(Guid queueId, int pageIndex, int pageSize, int? status) =>
        Get<PagedResponse<HistoryResponse>>($"api/queues/{queueId}/history?pageIndex={pageIndex}&pageSize={pageSize}{StatusQuery(status)}");

    public Task<DeletedResponse> PurgeHistoryAsync(Guid queueId, int olderThanDays) =>
        Send<DeletedResponse>(HttpMethod.Delete, $"api/queues/{queueId}/history?olderThanDays={olderThanDays}");

    public Task<PagedResponse<MessageResponse>> GetStaleMessagesAsync(Guid queueId, int thresholdSeconds, int pageIndex, int pageSize) =>
        Get<PagedResponse<MessageResponse>>($"api/queues/{queueId}/stale?thresholdSeconds={thresholdSeconds}&pageIndex={pageIndex}&pageSize={pageSize}");

    public Task<CountResponse> ResetAllStaleAsync(Guid queueId) => Send<CountResponse>(HttpMethod.Post, $"api/queues/{queueId}/stale/reset");

    public Task<MessageResponse> GetMessageDetailAsync(Guid queueId, string messageId) => Get<MessageResponse>(MessageUrl(queueId, messageId));

    public Task<MessageBodyResponse> GetMessageBodyAsync(Guid queueId, string messageId) => Get<MessageBodyResponse>(MessageUrl(queueId, messageId, "/body"));

    public Task<MessageHeadersResponse> GetMessageHeadersAsync(Guid queueId, string messageId) => Get<MessageHeadersResponse>(MessageUrl(queueId, messageId, "/headers"));

    public Task<List<ErrorRetryResponse>> GetMessageRetriesAsync(Guid queueId, string messageId) => Get<List<ErrorRetryResponse>>(MessageUrl(queueId, messageId, "/retries"));

    /// <summary>
    /// Only the status matters and the response body is ignored; a refused edit gives false, while
    /// a failed connection still throws.
    /// </summary>
    public async Task<bool> UpdateMessageBodyAsync(Guid queueId, string messageId, EditMessageBodyRequest request) =>
        (await http.PutAsJsonAsync(MessageUrl(queueId, messageId, "/body"), request)).IsSuccessStatusCode;

    public Task<bool> RequeueMessageAsync(Guid queueId, string messageId) => Act(HttpMethod.Post, MessageUrl(queueId, messageId, "/requeue"));

    public Task<bool> DeleteMessageAsync(Guid queueId, string messageId) => Act(HttpMethod.Delete, MessageUrl(queueId, messageId));

    public Task<bool> ResetMessageAsync(Guid queueId, string messageId) => Act(HttpMethod.Post, MessageUrl(queueId, messageId, "/reset"));

    public Task<bool> CancelMessageAsync(Guid queueId, string messageId) => Act(HttpMethod.Post, MessageUrl(queueId, messageId, "/cancel"));

    /// <summary>
    /// For example, status 2 with page 0 and size 25 gives
    /// messages?pageIndex=0&amp;pageSize=25&amp;status=2, and a null status adds nothing, so every
    /// status is listed.
    /// </summary>
    private static string StatusQuery(int? status) => status.HasValue ? $"&status={status}" : "";

    /// <summary>
    /// EscapeDataString keeps the id a single path segment: the id a/b c becomes a%2Fb%20c. The
    /// action is appended unescaped, so it must start with a slash, as in "/body".
    /// </summary>
    private static string MessageUrl(Guid queueId, string messageId, string action = "") =>
        $"api/queues/{queueId}/messages/{Uri.EscapeDataString(messageId)}{action}";

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on a non-success status; a body of JSON null
    /// reaches the caller as null.
    /// </summary>
    private async Task<T> Get<T>(string url) => (await http.GetFromJsonAsync<T>(url))!;

    /// <summary>
    /// EnsureSuccessStatusCode throws before the body is read, so a refused bulk action surfaces as
    /// an exception rather than as a count of zero.
    /// </summary>
    private async Task<T> Send<T>(HttpMethod method, string url)
    {
        var response = await http.SendAsync(new HttpRequestMessage(method, url));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// A new HttpRequestMessage is built on every call, because a request message can be sent only
    /// once. Any 2xx status gives true, and statuses such as 404 or 409 give false.
    /// </summary>
    private async Task<bool> Act(HttpMethod method, string url) =>
        (await http.SendAsync(new HttpRequestMessage(method, url))).IsSuccessStatusCode;
}
