// Stand-in for the Dashboard API, not the real service: an in-memory replacement serving the
// routes that the dashboard's DashboardApiClient calls. Its state is loaded at start from
// data.json beside it; every read is computed from that state and every action changes it.
using System.Text.Json;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var loadOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new SecondsFromNowConverter() } };
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(builder.Environment.ContentRootPath, "data.json")), loadOptions)!;
var gate = new object();
// Reset All has no threshold of its own in the client: a processing message is stale past this.
const int ResetAllThresholdSeconds = 60;

IResult Locked(Func<IResult> action)
{
    lock (gate) return action();
}

Message? Find(Guid queue, string id) => data.Messages.FirstOrDefault(m => m.Queue == queue && m.QueueId == id);

IEnumerable<Message> Stale(Guid queue, int thresholdSeconds) =>
    data.Messages.Where(m => m.Queue == queue && m.Status == 1 && m.HeartBeat < DateTimeOffset.UtcNow.AddSeconds(-thresholdSeconds));

IResult Page<T>(IEnumerable<T> items, int pageIndex, int pageSize, Func<T, object> view)
{
    var list = items.ToList();
    return Results.Ok(new { Items = list.Skip(pageIndex * pageSize).Take(pageSize).Select(view).ToList(), TotalCount = list.Count });
}

// Changes a message when it exists and is in one of the statuses the action allows.
IResult Act(Guid queue, string id, int[] allowed, Action<Message> change) => Locked(() =>
{
    var message = Find(queue, id);
    if (message == null) return Results.NotFound();
    if (!allowed.Contains(message.Status)) return Results.Conflict();
    change(message);
    return Results.Ok();
});

app.MapGet("/api/connections", () => Locked(() => Results.Ok(data.Connections.Select(c =>
    new { c.Id, c.DisplayName, QueueCount = data.Queues.Count(q => q.ConnectionId == c.Id) }).ToList())));
app.MapGet("/api/connections/{id:guid}/queues", (Guid id) => Locked(() => Results.Ok(data.Queues.Where(q => q.ConnectionId == id).ToList())));
app.MapGet("/api/connections/{id:guid}/jobs", (Guid id) => Locked(() => Results.Ok(data.Jobs.Where(j => j.ConnectionId == id).ToList())));
app.MapGet("/api/consumers/counts", () => Locked(() => Results.Ok(data.Consumers.GroupBy(c => c.Queue).ToDictionary(g => g.Key, g => g.Count()))));

app.MapGet("/api/queues/{queue:guid}/consumers", (Guid queue) => Locked(() => Results.Ok(data.Consumers.Where(c => c.Queue == queue).ToList())));
app.MapGet("/api/queues/{queue:guid}/status", (Guid queue) => Locked(() =>
    Results.Ok(data.Messages.Where(m => m.Queue == queue).GroupBy(m => m.Status).ToDictionary(g => g.Key, g => g.Count()))));
app.MapGet("/api/queues/{queue:guid}/features", (Guid queue) => Locked(() =>
    data.Queues.FirstOrDefault(q => q.Id == queue) is { } q ? Results.Ok(new { q.EnableDelayedProcessing }) : Results.NotFound()));

app.MapGet("/api/queues/{queue:guid}/messages", (Guid queue, int pageIndex, int pageSize, int? status) => Locked(() =>
    Page(data.Messages.Where(m => m.Queue == queue && (status == null || m.Status == status)), pageIndex, pageSize, Message.View)));

app.MapGet("/api/queues/{queue:guid}/errors", (Guid queue, int pageIndex, int pageSize) => Locked(() =>
    Page(data.Messages.Where(m => m.Queue == queue && m.Status == 2).OrderByDescending(m => m.LastExceptionDate), pageIndex, pageSize, Message.View)));
app.MapPost("/api/queues/{queue:guid}/errors/requeue", (Guid queue) => Locked(() =>
{
    var errors = data.Messages.Where(m => m.Queue == queue && m.Status == 2).ToList();
    errors.ForEach(m => m.Status = 0);
    return Results.Ok(new { Count = errors.Count });
}));
app.MapDelete("/api/queues/{queue:guid}/errors", (Guid queue) => Locked(() =>
    Results.Ok(new { Deleted = data.Messages.RemoveAll(m => m.Queue == queue && m.Status == 2) })));

app.MapGet("/api/queues/{queue:guid}/history", (Guid queue, int pageIndex, int pageSize, int? status) => Locked(() =>
    Page(data.History.Where(h => h.Queue == queue && (status == null || h.Status == status)).OrderByDescending(h => h.EnqueuedUtc), pageIndex, pageSize, h => h)));
app.MapDelete("/api/queues/{queue:guid}/history", (Guid queue, int olderThanDays) => Locked(() =>
    Results.Ok(new { Deleted = data.History.RemoveAll(h => h.Queue == queue && h.EnqueuedUtc < DateTimeOffset.UtcNow.AddDays(-olderThanDays)) })));

app.MapGet("/api/queues/{queue:guid}/stale", (Guid queue, int thresholdSeconds, int pageIndex, int pageSize) => Locked(() =>
    Page(Stale(queue, thresholdSeconds).OrderBy(m => m.HeartBeat), pageIndex, pageSize, Message.View)));
app.MapPost("/api/queues/{queue:guid}/stale/reset", (Guid queue) => Locked(() =>
{
    var stale = Stale(queue, ResetAllThresholdSeconds).ToList();
    stale.ForEach(Message.Reset);
    return Results.Ok(new { Count = stale.Count });
}));

app.MapGet("/api/queues/{queue:guid}/messages/{id}", (Guid queue, string id) => Locked(() =>
    Find(queue, id) is { } m ? Results.Ok(Message.View(m)) : Results.NotFound()));
app.MapGet("/api/queues/{queue:guid}/messages/{id}/body", (Guid queue, string id) => Locked(() =>
    Find(queue, id) is { } m ? Results.Ok(m.Body) : Results.NotFound()));
app.MapGet("/api/queues/{queue:guid}/messages/{id}/headers", (Guid queue, string id) => Locked(() =>
    Find(queue, id) is { } m ? Results.Ok(m.Headers) : Results.NotFound()));
app.MapGet("/api/queues/{queue:guid}/messages/{id}/retries", (Guid queue, string id) => Locked(() =>
    Find(queue, id) is { } m ? Results.Ok(m.Retries ?? []) : Results.NotFound()));

app.MapPut("/api/queues/{queue:guid}/messages/{id}/body", (Guid queue, string id, EditBody edit) =>
{
    try
    {
        JsonDocument.Parse(edit.Body ?? "").Dispose();
    }
    catch (JsonException)
    {
        return Results.BadRequest();
    }
    return Act(queue, id, [0, 2], m => m.Body = (m.Body ?? new MessageBody(null, null, null, false, null)) with { Body = edit.Body, DecodingError = null });
});
app.MapPost("/api/queues/{queue:guid}/messages/{id}/requeue", (Guid queue, string id) => Act(queue, id, [2], m => m.Status = 0));
app.MapPost("/api/queues/{queue:guid}/messages/{id}/reset", (Guid queue, string id) => Act(queue, id, [1], Message.Reset));
// Cancelling signals the consumer that is handling the message; nothing in the store changes.
app.MapPost("/api/queues/{queue:guid}/messages/{id}/cancel", (Guid queue, string id) => Act(queue, id, [1], _ => { }));
app.MapDelete("/api/queues/{queue:guid}/messages/{id}", (Guid queue, string id) =>
    Act(queue, id, [0, 1, 2, 3], m => data.Messages.Remove(m)));

app.Run("http://localhost:5100");

record Data(List<Connection> Connections, List<QueueInfo> Queues, List<Job> Jobs, List<Consumer> Consumers, List<Message> Messages, List<History> History);

record Connection(Guid Id, string DisplayName);

record QueueInfo(Guid Id, Guid ConnectionId, string QueueName, bool EnableDelayedProcessing);

record Job(Guid ConnectionId, string JobName, DateTimeOffset? JobEventTime, DateTimeOffset? JobScheduledTime);

record Consumer(Guid Queue, Guid ConsumerId, string? FriendlyName, string MachineName, int ProcessId, long MessagesProcessed,
    long MessagesErrored, long MessagesRolledBack, long PoisonMessages, DateTimeOffset RegisteredAt, DateTimeOffset LastHeartbeat);

record MessageBody(string? Body, string? TypeName, string? DecodingError, bool WasIntercepted, List<string>? InterceptorChain);

record MessageHeaders(Dictionary<string, string>? Headers, string? DecodingError);

record Retry(string ExceptionType, int RetryCount);

record EditBody(string? Body);

/// <summary>A message of a queue; QueueId is the message's own id within its queue.</summary>
class Message
{
    public Guid Queue { get; set; }
    public string QueueId { get; set; } = "";
    public string? CorrelationId { get; set; }
    public int Status { get; set; }
    public int? Priority { get; set; }
    public DateTimeOffset? QueuedDateTime { get; set; }
    public DateTimeOffset? QueueProcessTime { get; set; }
    public DateTimeOffset? HeartBeat { get; set; }
    public DateTimeOffset? ExpirationTime { get; set; }
    public string? Route { get; set; }
    public string? LastException { get; set; }
    public DateTimeOffset? LastExceptionDate { get; set; }
    public MessageBody? Body { get; set; }
    public MessageHeaders? Headers { get; set; }
    public List<Retry>? Retries { get; set; }

    /// <summary>The message as the lists and the detail show it, without body, headers and retries.</summary>
    public static object View(Message m) => new
    {
        m.QueueId, m.CorrelationId, m.Status, m.Priority, m.QueuedDateTime, m.QueueProcessTime, m.HeartBeat,
        m.ExpirationTime, m.Route, m.LastException, m.LastExceptionDate
    };

    /// <summary>Gives a processing message back to the queue as waiting.</summary>
    public static void Reset(Message m)
    {
        m.Status = 0;
        m.HeartBeat = null;
    }
}

record History(Guid Queue, string QueueId, int Status, DateTimeOffset EnqueuedUtc, long? DurationMs, int RetryCount,
    string? MessageType, string? Route, string? ExceptionText)
{
    private static readonly string[] Names = ["Enqueued", "Processing", "Complete", "Error", "Deleted", "Expired"];

    public string StatusName => Names[Status];
}

/// <summary>Reads the data file's times, given as seconds from now, so that the sample stays current.</summary>
class SecondsFromNowConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateTimeOffset.UtcNow.AddSeconds(reader.GetDouble());

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}
