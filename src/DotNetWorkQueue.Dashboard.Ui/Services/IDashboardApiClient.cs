using DotNetWorkQueue.Dashboard.Ui.Models;

namespace DotNetWorkQueue.Dashboard.Ui.Services;

/// <summary>
/// The Dashboard API as the pages and tabs use it. Reads throw when the API fails; a bool action
/// answers false when the API refused it.
/// </summary>
public interface IDashboardApiClient
{
    Task<List<ConnectionResponse>> GetConnectionsAsync();
    Task<List<QueueInfoResponse>> GetQueuesAsync(Guid connectionId);
    Task<List<JobResponse>> GetJobsAsync(Guid connectionId);
    /// <summary>Consumer count of every queue that has consumers, by queue id.</summary>
    Task<Dictionary<Guid, int>> GetConsumerCountsAsync();
    Task<List<ConsumerInfoResponse>> GetConsumersAsync(Guid queueId);
    /// <summary>The queue's message count for each status (0 waiting to 3 processed).</summary>
    Task<Dictionary<int, long>> GetStatusCountsAsync(Guid queueId);
    Task<QueueFeaturesResponse> GetQueueFeaturesAsync(Guid queueId);

    Task<PagedResponse<MessageResponse>> GetMessagesAsync(Guid queueId, int pageIndex, int pageSize, int? status);
    Task<PagedResponse<ErrorMessageResponse>> GetErrorsAsync(Guid queueId, int pageIndex, int pageSize);
    Task<CountResponse> RequeueAllErrorsAsync(Guid queueId);
    Task<DeletedResponse> DeleteAllErrorsAsync(Guid queueId);
    Task<PagedResponse<HistoryResponse>> GetHistoryAsync(Guid queueId, int pageIndex, int pageSize, int? status);
    Task<DeletedResponse> PurgeHistoryAsync(Guid queueId, int olderThanDays);
    Task<PagedResponse<MessageResponse>> GetStaleMessagesAsync(Guid queueId, int thresholdSeconds, int pageIndex, int pageSize);
    Task<CountResponse> ResetAllStaleAsync(Guid queueId);

    Task<MessageResponse> GetMessageDetailAsync(Guid queueId, string messageId);
    Task<MessageBodyResponse> GetMessageBodyAsync(Guid queueId, string messageId);
    Task<MessageHeadersResponse> GetMessageHeadersAsync(Guid queueId, string messageId);
    Task<List<ErrorRetryResponse>> GetMessageRetriesAsync(Guid queueId, string messageId);
    Task<bool> UpdateMessageBodyAsync(Guid queueId, string messageId, EditMessageBodyRequest request);
    Task<bool> RequeueMessageAsync(Guid queueId, string messageId);
    Task<bool> DeleteMessageAsync(Guid queueId, string messageId);
    Task<bool> ResetMessageAsync(Guid queueId, string messageId);
    Task<bool> CancelMessageAsync(Guid queueId, string messageId);
}
