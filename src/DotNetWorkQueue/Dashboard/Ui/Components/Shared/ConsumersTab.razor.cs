/*
 * Shows a queue's consumers in a MudBlazor table, built by hand in BuildRenderTree instead of
 * Razor markup. LoadConsumers fetches the list through Api once on initialization, and again
 * whenever the parent passes a RefreshVersion different from the last one acted on. The _loading,
 * _error and _consumers fields decide which single view renders: a spinner, an error with a Retry
 * button, an empty notice, or the table. Each row turns a consumer's counters and timestamps into
 * display strings, and uptime is computed from the registration time at render time.
 */
using DotNetWorkQueue.Dashboard.Ui.Models;
using DotNetWorkQueue.Dashboard.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Shared;

/// <summary>
/// Consumers for a queue - polled on the same cadence as the summary.
/// </summary>
public class ConsumersTab : ComponentBase
{
    /// <summary>
    /// Applied to the count columns in both header and body so the numbers line up on the right.
    /// </summary>
    private const string AlignRightStyle = "text-align:right";

    /// <summary>
    /// The queue whose consumers are displayed.
    /// </summary>
    [Parameter] public Guid QueueId { get; set; }

    /// <summary>
    /// The dashboard API client.
    /// </summary>
    [Parameter] public IDashboardApiClient? Api { get; set; }

    /// <summary>
    /// Increments when the queue summary refreshes; a change re-polls the consumers list.
    /// </summary>
    [Parameter] public int RefreshVersion { get; set; }

    /// <summary>
    /// Null until a fetch succeeds; null and an empty list both render the "no consumers" notice.
    /// </summary>
    private List<ConsumerInfoResponse>? _consumers;
    /// <summary>
    /// Starts true so the first render, before the fetch completes, shows the spinner rather than
    /// the empty notice.
    /// </summary>
    private bool _loading = true;
    private string? _error;
    /// <summary>
    /// OnParametersSetAsync compares against this so only a real version change triggers a reload,
    /// not every parent re-render.
    /// </summary>
    private int _lastRefreshVersion;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The branches are checked in priority order and each one returns, so exactly one view is
        // emitted per render.
        if (_loading)
        {
            builder.OpenComponent<MudProgressCircular>(0);
            builder.AddComponentParameter(1, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        if (_error != null)
        {
            // Copied into a local so the child-content lambda captures the message text for this
            // render.
            var error = _error;
            builder.OpenComponent<MudAlert>(2);
            builder.AddComponentParameter(3, "Severity", Severity.Error);
            builder.AddComponentParameter(4, "Class", "mb-4");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment) (content => content.AddContent(6, error)));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(7);
            builder.AddComponentParameter(8, "Variant", Variant.Filled);
            builder.AddComponentParameter(9, "Color", Color.Primary);
            // Retry reruns LoadConsumers; because the callback's receiver is this component,
            // Blazor re-renders it after the handler runs.
            builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadConsumers));
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment) (content => content.AddContent(12, "Retry")));
            builder.CloseComponent();
            return;
        }

        if (_consumers == null || _consumers.Count == 0)
        {
            builder.OpenComponent<MudAlert>(13);
            builder.AddComponentParameter(14, "Severity", Severity.Info);
            builder.AddComponentParameter(15, "Class", "pa-4");
            builder.AddComponentParameter(16, "ChildContent", (RenderFragment) (content => content.AddContent(17, "No consumers currently connected to this queue.")));
            builder.CloseComponent();
            return;
        }

        // Sequence numbers 18 to 26 differ from the other branches' numbers, so the diff never
        // confuses a table with an alert.
        builder.OpenComponent<MudTable<ConsumerInfoResponse>>(18);
        builder.AddComponentParameter(19, "Items", _consumers);
        builder.AddComponentParameter(20, "Dense", true);
        builder.AddComponentParameter(21, "Hover", true);
        builder.AddComponentParameter(22, "Elevation", 0);
        builder.AddComponentParameter(23, "Breakpoint", Breakpoint.Sm);
        builder.AddComponentParameter(24, "HeaderContent", (RenderFragment) RenderHeader);
        // For each consumer, this returns a fragment that hands the row builder and item to
        // RenderRow.
        builder.AddComponentParameter(25, "RowTemplate", (RenderFragment<ConsumerInfoResponse>) (consumer => row => RenderRow(row, consumer)));
        builder.AddComponentParameter(26, "NoRecordsContent", (RenderFragment) (content =>
        {
            content.OpenComponent<MudText>(0);
            content.AddComponentParameter(1, "ChildContent", (RenderFragment) (text => text.AddContent(2, "No consumers found.")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // The version is recorded before the first load, so the OnParametersSetAsync call that
        // follows initialization does not fetch a second time.
        _lastRefreshVersion = RefreshVersion;
        await LoadConsumers();
    }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        if (RefreshVersion != _lastRefreshVersion)
        {
            _lastRefreshVersion = RefreshVersion;
            await LoadConsumers();
        }
    }

    private async Task LoadConsumers()
    {
        // Reset before the await, so a render while the request is in flight shows the spinner
        // instead of a stale error.
        _loading = true;
        _error = null;
        try
        {
            // Any exception from the call is caught and shown with Retry; _consumers keeps its
            // earlier value but is hidden while _error is set.
            _consumers = await Api!.GetConsumersAsync(QueueId);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private static void RenderHeader(RenderTreeBuilder builder)
    {
        // Offsets step by 10 because each helper uses sequence+1 to sequence+3 for its parameters.
        // RenderRow uses the same offsets.
        AddHeaderCell(builder, 0, "Name", false);
        AddHeaderCell(builder, 10, "Machine", false);
        AddHeaderCell(builder, 20, "PID", false);
        AddHeaderCell(builder, 30, "Processed", true);
        AddHeaderCell(builder, 40, "Errors", true);
        AddHeaderCell(builder, 50, "Rollbacks", true);
        AddHeaderCell(builder, 60, "Poison", true);
        AddHeaderCell(builder, 70, "Registered", false);
        AddHeaderCell(builder, 80, "Last Heartbeat", false);
        AddHeaderCell(builder, 90, "Uptime", false);
    }

    private static void RenderRow(RenderTreeBuilder builder, ConsumerInfoResponse consumer)
    {
        // Without a friendly name, this shows the first 8 of the 32 hyphen-free hex digits of the
        // consumer id.
        AddCell(builder, 0, "Name", consumer.FriendlyName ?? consumer.ConsumerId.ToString("N").Substring(0, 8), false);
        AddCell(builder, 10, "Machine", consumer.MachineName, false);
        AddCell(builder, 20, "PID", consumer.ProcessId.ToString(), false);
        // "N0" adds group separators and no decimals, so 12345 shows as "12,345" under an en-US
        // culture.
        AddCell(builder, 30, "Processed", consumer.MessagesProcessed.ToString("N0"), true);
        AddCell(builder, 40, "Errors", consumer.MessagesErrored.ToString("N0"), true);
        AddCell(builder, 50, "Rollbacks", consumer.MessagesRolledBack.ToString("N0"), true);
        AddCell(builder, 60, "Poison", consumer.PoisonMessages.ToString("N0"), true);
        // Shown in the server process's local time, using the culture's general date and long time
        // pattern.
        AddCell(builder, 70, "Registered", consumer.RegisteredAt.LocalDateTime.ToString("G"), false);
        AddCell(builder, 80, "Last Heartbeat", consumer.LastHeartbeat.LocalDateTime.ToString("G"), false);
        AddCell(builder, 90, "Uptime", FormatUptime(consumer.RegisteredAt), false);
    }

    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string title, bool alignRight)
    {
        builder.OpenComponent<MudTh>(sequence);
        if (alignRight)
        {
            // Content always uses sequence+2, whether or not Style was added, so sequence numbers
            // stay fixed per cell.
            builder.AddComponentParameter(sequence + 1, "Style", AlignRightStyle);
        }

        builder.AddComponentParameter(sequence + 2, "ChildContent", (RenderFragment) (content => content.AddContent(0, title)));
        builder.CloseComponent();
    }

    private static void AddCell(RenderTreeBuilder builder, int sequence, string dataLabel, string? value, bool alignRight)
    {
        builder.OpenComponent<MudTd>(sequence);
        builder.AddComponentParameter(sequence + 1, "DataLabel", dataLabel);
        if (alignRight)
        {
            builder.AddComponentParameter(sequence + 2, "Style", AlignRightStyle);
        }

        // A null value renders as an empty cell.
        builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment) (content => content.AddContent(0, value)));
        builder.CloseComponent();
    }

    private static string FormatUptime(DateTimeOffset registeredAt)
    {
        // Based on DateTimeOffset.Now at render time, so the shown uptime only advances when the
        // component re-renders.
        var uptime = DateTimeOffset.Now - registeredAt;
        // Whole units come from truncating the totals, and the second unit is the remainder. For
        // example, 1 day 3 h 20 min gives "1d 3h", 2 h 5 min gives "2h 5m", 45 min gives "45m",
        // and under a minute gives "0m".
        if (uptime.TotalDays >= 1)
        {
            return $"{(int) uptime.TotalDays}d {uptime.Hours}h";
        }

        if (uptime.TotalHours >= 1)
        {
            return $"{(int) uptime.TotalHours}h {uptime.Minutes}m";
        }

        return $"{(int) uptime.TotalMinutes}m";
    }
}
