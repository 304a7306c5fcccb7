/*
 * Shows one queue's messages as a paged table with a status filter, and loads each page through
 * the `Api` client supplied by the parent. The parent seeds the filter and triggers reloads by
 * bumping two version counters, which the lifecycle methods compare against the last values they
 * saw. The filter select and the pagination control change the local filter and page, then call
 * `LoadMessages`. `LoadMessages` fills the fields that `BuildRenderTree` reads. Clicking a row
 * passes the message's id back to the parent. The markup is built by hand, so every node carries a
 * fixed sequence number.
 */
using DotNetWorkQueue.Dashboard.Ui.Services;
using DotNetWorkQueue.Dashboard.Ui.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Shared;

public class MessagesTab : ComponentBase
{
    /// <summary>
    /// Icon for the chip that replaces the normal status chip when `IsDelayed` holds.
    /// </summary>
    private const string DelayedIcon = Icons.Material.Filled.Schedule;

    [Parameter]
    public Guid QueueId { get; set; }

    [Parameter]
    public IDashboardApiClient Api { get; set; } = default!;

    [Parameter]
    public EventCallback<string> OnMessageSelected { get; set; }

    [Parameter]
    public QueueFeaturesResponse? Features { get; set; }

    [Parameter]
    public int? StatusFilter { get; set; }

    /// <summary>
    /// The parent's `StatusFilter` is copied in only when this counter changes. Other parameter
    /// updates therefore never overwrite a filter the user picked locally.
    /// </summary>
    [Parameter]
    public int StatusFilterVersion { get; set; }

    /// <summary>
    /// A change to this counter reloads the current page with the current filter, without resetting
    /// either.
    /// </summary>
    [Parameter]
    public int RefreshVersion { get; set; }

    private List<MessageResponse>? _messages;
    private long _totalCount;
    /// <summary>
    /// Zero-based, while `MudPagination` is one-based. `OnPageChanged` and the `Selected` parameter
    /// convert between the two.
    /// </summary>
    private int _pageIndex;
    private int _pageSize = 25;
    /// <summary>
    /// The cast to double avoids integer division before rounding up. For example, 51 messages at
    /// 25 per page gives 2.04, which becomes 3 pages.
    /// </summary>
    private int TotalPages => (int)Math.Ceiling((double)_totalCount / _pageSize);
    /// <summary>Status filter applied to this table. null = All.</summary>
    private int? _statusFilter;
    /// <summary>
    /// Starts true so the table shows its loading state until the first fetch finishes.
    /// </summary>
    private bool _loading = true;
    private int _lastFilterVersion;
    private int _lastRefreshVersion;
    /// <summary>
    /// Message of the last failed load. `LoadMessages` clears it at the start of each attempt.
    /// </summary>
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 3);
        builder.AddComponentParameter(4, "Class", "mb-4");
        // Sequence numbers are literal constants per source position, so the renderer's diff can
        // match nodes between renders.
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudSelect<int?>>(6);
            stack.AddComponentParameter(7, "Label", "Status Filter");
            stack.AddComponentParameter(8, "Value", _statusFilter);
            // Routed to `OnStatusFilterChanged` rather than plain binding, so picking a status
            // also resets the page and reloads.
            stack.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<int?>(this, OnStatusFilterChanged));
            stack.AddComponentParameter(10, "Variant", Variant.Outlined);
            stack.AddComponentParameter(11, "Margin", Margin.Dense);
            stack.AddComponentParameter(12, "Style", "max-width: 200px;");
            stack.AddAttribute(13, "ChildContent", (RenderFragment)(select =>
            {
                // Each item uses four sequence numbers, from `sequence` to `sequence+3`. Starting
                // values step by five so the ranges never overlap.
                AddStatusItem(select, 14, null, "All");
                AddStatusItem(select, 19, 0, "Waiting");
                AddStatusItem(select, 24, 1, "Processing");
                AddStatusItem(select, 29, 2, "Error");
                AddStatusItem(select, 34, 3, "Processed");
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudText>(39);
            stack.AddComponentParameter(40, "Typo", Typo.body2);
            stack.AddComponentParameter(41, "Color", Color.Secondary);
            stack.AddAttribute(42, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(43, "Total: ");
                text.AddContent(44, _totalCount);
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();

        // A failed load leaves `_messages` and `_totalCount` as they were, so the table below
        // keeps showing the previous page's rows under this alert.
        if (_error != null)
        {
            builder.OpenComponent<MudAlert>(45);
            builder.AddComponentParameter(46, "Severity", Severity.Error);
            builder.AddComponentParameter(47, "Class", "mb-4");
            builder.AddAttribute(48, "ChildContent", (RenderFragment)(alert => alert.AddContent(49, _error)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTable<MessageResponse>>(50);
        builder.AddComponentParameter(51, "Items", _messages);
        builder.AddComponentParameter(52, "Loading", _loading);
        builder.AddComponentParameter(53, "Dense", true);
        builder.AddComponentParameter(54, "Hover", true);
        builder.AddComponentParameter(55, "Elevation", 0);
        builder.AddComponentParameter(56, "Breakpoint", Breakpoint.Sm);
        builder.AddComponentParameter(57, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<MessageResponse>>(this, OnRowClick));
        builder.AddComponentParameter(58, "RowClass", "cursor-pointer");
        builder.AddAttribute(59, "HeaderContent", (RenderFragment)(header =>
        {
            AddHeader(header, 60, "Queue ID");
            AddHeader(header, 64, "Status");
            AddHeader(header, 68, "Queued");
            // The header row and the row template test the same condition, so the Scheduled
            // column's header and cells appear together. Null `Features` hides the column.
            if (Features?.EnableDelayedProcessing ?? false)
            {
                AddHeader(header, 71, "Scheduled");
            }
            AddHeader(header, 74, "Priority");
            AddHeader(header, 78, "HeartBeat");
            AddHeader(header, 82, "Route");
        }));
        builder.AddAttribute(85, "RowTemplate", (RenderFragment<MessageResponse>)(context => row =>
        {
            row.OpenComponent<MudTd>(86);
            row.AddComponentParameter(87, "DataLabel", "Queue ID");
            row.AddAttribute(88, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudText>(89);
                cell.AddComponentParameter(90, "Typo", Typo.body2);
                cell.AddComponentParameter(91, "Style", "font-family: monospace;");
                cell.AddAttribute(92, "ChildContent", (RenderFragment)(text => text.AddContent(93, TruncateId(context.QueueId))));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(95);
            row.AddComponentParameter(96, "DataLabel", "Status");
            row.AddAttribute(97, "ChildContent", (RenderFragment)(cell =>
            {
                // A delayed message gets only the Delayed chip. The `return` skips the normal
                // status chip.
                if (IsDelayed(context))
                {
                    cell.OpenComponent<MudChip<string>>(98);
                    cell.AddComponentParameter(99, "Size", Size.Small);
                    cell.AddComponentParameter(100, "Color", Color.Secondary);
                    cell.AddComponentParameter(101, "Variant", Variant.Filled);
                    cell.AddComponentParameter(102, "Icon", DelayedIcon);
                    cell.AddAttribute(103, "ChildContent", (RenderFragment)(chip => chip.AddMarkupContent(104, "Delayed")));
                    cell.CloseComponent();
                    return;
                }
                cell.OpenComponent<MudChip<string>>(105);
                cell.AddComponentParameter(106, "Size", Size.Small);
                cell.AddComponentParameter(107, "Color", GetStatusColor(context.Status));
                cell.AddComponentParameter(108, "Variant", Variant.Filled);
                cell.AddAttribute(109, "ChildContent", (RenderFragment)(chip => chip.AddContent(110, GetStatusName(context.Status))));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(112);
            row.AddComponentParameter(113, "DataLabel", "Queued");
            row.AddAttribute(114, "ChildContent", (RenderFragment)(cell => cell.AddContent(115, FormatDate(context.QueuedDateTime))));
            row.CloseComponent();

            if (Features?.EnableDelayedProcessing ?? false)
            {
                row.OpenComponent<MudTd>(116);
                row.AddComponentParameter(117, "DataLabel", "Scheduled");
                row.AddAttribute(118, "ChildContent", (RenderFragment)(cell => cell.AddContent(119, FormatDate(context.QueueProcessTime))));
                row.CloseComponent();
            }

            row.OpenComponent<MudTd>(120);
            row.AddComponentParameter(121, "DataLabel", "Priority");
            // Null priority renders as "-".
            row.AddAttribute(122, "ChildContent", (RenderFragment)(cell => cell.AddContent(123, context.Priority?.ToString() ?? "-")));
            row.CloseComponent();

            row.OpenComponent<MudTd>(125);
            row.AddComponentParameter(126, "DataLabel", "HeartBeat");
            row.AddAttribute(127, "ChildContent", (RenderFragment)(cell => cell.AddContent(128, FormatDate(context.HeartBeat))));
            row.CloseComponent();

            row.OpenComponent<MudTd>(130);
            row.AddComponentParameter(131, "DataLabel", "Route");
            row.AddAttribute(132, "ChildContent", (RenderFragment)(cell => cell.AddContent(133, context.Route ?? "-")));
            row.CloseComponent();
        }));
        builder.AddAttribute(134, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(135);
            empty.AddAttribute(136, "ChildContent", (RenderFragment)(text => text.AddContent(137, "No messages found.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();

        // Pagination appears only when there is more than one page. 25 messages at size 25 shows
        // none, while 26 shows two pages.
        if (_totalCount > _pageSize)
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "d-flex justify-center mt-4");
            builder.OpenComponent<MudPagination>(140);
            builder.AddComponentParameter(141, "Count", TotalPages);
            builder.AddComponentParameter(142, "Selected", _pageIndex + 1);
            builder.AddComponentParameter(143, "SelectedChanged", EventCallback.Factory.Create<int>(this, OnPageChanged));
            builder.AddComponentParameter(144, "Color", Color.Primary);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Emits one select option and uses sequence numbers `sequence` through `sequence+3`. The null
    /// value is the "All" option, meaning no status filter.
    /// </summary>
    private static void AddStatusItem(RenderTreeBuilder builder, int sequence, int? value, string text)
    {
        builder.OpenComponent<MudSelectItem<int?>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(item => item.AddContent(sequence + 3, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses three sequence numbers, `sequence` through `sequence+2`. Callers space their starting
    /// values at least three apart.
    /// </summary>
    private static void AddHeader(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenComponent<MudTh>(sequence);
        builder.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(th => th.AddContent(sequence + 2, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Blazor calls `OnParametersSetAsync` right after this method. Recording the current versions
    /// here makes that first call see no change, so the queue is not loaded twice on startup.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _statusFilter = StatusFilter;
        _lastFilterVersion = StatusFilterVersion;
        _lastRefreshVersion = RefreshVersion;
        await LoadMessages();
    }

    protected override async Task OnParametersSetAsync()
    {
        // The filter check comes first. A filter change already reloads, so the refresh branch is
        // skipped in the same pass.
        if (StatusFilterVersion != _lastFilterVersion)
        {
            _lastFilterVersion = StatusFilterVersion;
            // Also sync refresh version so we don't double-load
            _lastRefreshVersion = RefreshVersion;
            _statusFilter = StatusFilter;
            _pageIndex = 0;
            // Starts again at page zero, because the old page index may lie beyond the newly
            // filtered total.
            await LoadMessages();
        }
        else if (RefreshVersion != _lastRefreshVersion)
        {
            _lastRefreshVersion = RefreshVersion;
            await LoadMessages();
        }
    }

    /// <summary>
    /// Sets `_loading` before awaiting the API. When the call yields, the framework's render shows
    /// the loading state, and a second render after completion shows the results or the error.
    /// </summary>
    private async Task LoadMessages()
    {
        _loading = true;
        _error = null;
        try
        {
            var response = await Api.GetMessagesAsync(QueueId, _pageIndex, _pageSize, _statusFilter);
            // A null `Items` leaves `_messages` null, while the total is still taken from the
            // response.
            _messages = response.Items?.ToList();
            _totalCount = response.TotalCount;
        }
        catch (Exception ex)
        {
            // Only the exception text is kept for the alert. The page index and filter stay as
            // they were, so a later refresh retries the same query.
            _error = ex.Message;
        }
        finally
        {
            // Runs on both success and failure, so the table never stays in its loading state.
            _loading = false;
        }
    }

    private async Task OnStatusFilterChanged(int? value)
    {
        _statusFilter = value;
        // The previous page number may not exist under the new filter, so loading restarts from
        // the first page.
        _pageIndex = 0;
        await LoadMessages();
    }

    private async Task OnPageChanged(int page)
    {
        // `MudPagination` reports pages from one, so page 3 becomes index 2.
        _pageIndex = page - 1;
        await LoadMessages();
    }

    private async Task OnRowClick(TableRowClickEventArgs<MessageResponse> args)
    {
        // The parent is notified only when the clicked row and its `QueueId` are both non-null.
        if (args.Item?.QueueId != null)
        {
            await OnMessageSelected.InvokeAsync(args.Item.QueueId);
        }
    }

    /// <summary>
    /// Determines whether a message is in the "delayed" state: Status == Waiting (0)
    /// and QueueProcessTime is a future timestamp (not MinValue, not past).
    /// </summary>
    private static bool IsDelayed(MessageResponse msg)
        => msg.Status == 0
           && msg.QueueProcessTime.HasValue
           && msg.QueueProcessTime.Value != DateTimeOffset.MinValue
           && msg.QueueProcessTime.Value > DateTimeOffset.Now;

    /// <summary>
    /// Shortens long ids for the monospace column. A 20-character id becomes its first 12
    /// characters plus "...", while ids of 12 or fewer characters are shown whole.
    /// </summary>
    private static string TruncateId(string id)
    {
        if (string.IsNullOrEmpty(id)) return "-";
        return id.Length > 12 ? id[..12] + "..." : id;
    }

    /// <summary>
    /// Uses the same codes as the filter options. Null or any code outside 0 to 3 shows "Unknown".
    /// </summary>
    private static string GetStatusName(int? s) => s switch
    {
        0 => "Waiting",
        1 => "Processing",
        2 => "Error",
        3 => "Processed",
        _ => "Unknown",
    };

    /// <summary>
    /// `MinValue` counts as unset, like null, and shows "-". Other values are converted to local
    /// time and printed with the "G" pattern, the current culture's short date plus long time.
    /// </summary>
    private static string FormatDate(DateTimeOffset? dt) =>
        dt.HasValue && dt.Value != DateTimeOffset.MinValue
            ? dt.Value.LocalDateTime.ToString("G")
            : "-";

    /// <summary>
    /// Chip colour for each status code, in step with `GetStatusName`. Unrecognised codes fall back
    /// to the default colour.
    /// </summary>
    private static Color GetStatusColor(int? s) => s switch
    {
        0 => Color.Info,
        1 => Color.Warning,
        2 => Color.Error,
        3 => Color.Success,
        _ => Color.Default,
    };
}
