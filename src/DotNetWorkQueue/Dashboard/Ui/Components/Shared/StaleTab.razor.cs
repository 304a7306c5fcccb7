/*
 * Shows one page of stale messages for a queue, with a threshold field, a total count, an optional
 * "reset all" button, an error alert, a table and a pager, all built by hand in the render tree.
 * OnInitializedAsync and OnParametersSetAsync call LoadMessages, which asks Api for one page using
 * the threshold, page index and page size and stores the rows and total in fields that
 * BuildRenderTree reads. The threshold, pager and reset handlers change those fields and then
 * reload. After a successful reset, the component also reports through Snackbar and raises
 * OnDataChanged. The parent forces a refetch by changing RefreshVersion; changing other parameters
 * does not refetch.
 */
using DotNetWorkQueue.Dashboard.Ui.Models;
using DotNetWorkQueue.Dashboard.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Shared;

// Lists messages whose heartbeat is older than the chosen threshold,
// with paging, a per-row reset and a two-click "reset all".
public class StaleTab : ComponentBase
{
    /// <summary>
    /// Both the toolbar's reset-all button and each row's reset button use this icon.
    /// </summary>
    private const string ResetIcon = Icons.Material.Filled.RestartAlt;

    [Parameter] public Guid QueueId { get; set; }
    /// <summary>
    /// Api and Snackbar are marked non-null with null!, so the parent must supply them; nothing
    /// here checks them before use.
    /// </summary>
    [Parameter] public IDashboardApiClient Api { get; set; } = null!;
    [Parameter] public ISnackbar Snackbar { get; set; } = null!;
    [Parameter] public EventCallback<string> OnMessageSelected { get; set; }
    [Parameter] public EventCallback OnDataChanged { get; set; }
    /// <summary>
    /// This is compared for inequality with _lastRefreshVersion, so any new value triggers a
    /// reload, whether it goes up or down.
    /// </summary>
    [Parameter] public int RefreshVersion { get; set; }
    /// <summary>
    /// When true, the reset-all button, the Actions header and every row's action cell are left out
    /// of the render.
    /// </summary>
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>
    /// Stays null until a load succeeds with items. A failed load leaves the previous page in place
    /// next to the error alert.
    /// </summary>
    private List<MessageResponse>? _messages;
    /// <summary>
    /// This is the server's count across all pages. It drives the "Total" text, whether reset-all
    /// is shown and whether the pager appears.
    /// </summary>
    private long _totalCount;
    private int _pageIndex;
    private int _pageSize = 25;
    private int _thresholdSeconds = 60;
    /// <summary>
    /// Starts true so the table shows its loading state before the first fetch finishes.
    /// </summary>
    private bool _loading = true;
    private int _lastRefreshVersion;
    /// <summary>
    /// Only ResetAllStale sets or clears this flag, so once armed it stays armed through reloads
    /// and page changes until the button is clicked again.
    /// </summary>
    private bool _confirmResetAll;
    private string? _error;

    /// <summary>
    /// Rounds up, so 51 messages at 25 per page gives ceil(2.04) = 3 pages.
    /// </summary>
    private int TotalPages => (int)Math.Ceiling(_totalCount / (double)_pageSize);

    /// <summary>
    /// The numbers passed to each Open/Add call are fixed sequence positions that Blazor uses to
    /// diff renders. Each must stay unique and unchanged for its spot, including inside conditional
    /// branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 3);
        builder.AddComponentParameter(4, "Class", "mb-4");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudNumericField<int>>(6);
            toolbar.AddComponentParameter(7, "Label", "Threshold (seconds)");
            toolbar.AddComponentParameter(8, "Value", _thresholdSeconds);
            // The field shows _thresholdSeconds. Edits go through OnThresholdChanged, which stores
            // the value, returns to the first page and refetches.
            toolbar.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<int>(this, OnThresholdChanged));
            toolbar.AddComponentParameter(10, "Variant", Variant.Outlined);
            toolbar.AddComponentParameter(11, "Margin", Margin.Dense);
            toolbar.AddComponentParameter(12, "Min", 1);
            toolbar.AddComponentParameter(13, "Style", "max-width: 200px;");
            toolbar.CloseComponent();
            toolbar.AddMarkupContent(14, "\r\n    ");
            toolbar.OpenComponent<MudText>(15);
            toolbar.AddComponentParameter(16, "Typo", Typo.body2);
            toolbar.AddComponentParameter(17, "Color", Color.Secondary);
            toolbar.AddAttribute(18, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(19, "Total: ");
                text.AddContent(20, _totalCount);
            }));
            toolbar.CloseComponent();
            toolbar.AddMarkupContent(21, "\r\n    ");
            toolbar.OpenComponent<MudSpacer>(22);
            toolbar.CloseComponent();

            // The label switches to a confirmation prompt while _confirmResetAll is armed.
            if (!ReadOnly && _totalCount > 0)
            {
                toolbar.OpenComponent<MudButton>(23);
                toolbar.AddComponentParameter(24, "Variant", Variant.Filled);
                toolbar.AddComponentParameter(25, "Color", Color.Info);
                toolbar.AddComponentParameter(26, "Size", Size.Small);
                toolbar.AddComponentParameter(27, "StartIcon", ResetIcon);
                toolbar.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAllStale));
                toolbar.AddAttribute(29, "ChildContent", (RenderFragment)(label =>
                {
                    label.AddContent(30, _confirmResetAll ? "Click Again to Confirm" : "Reset All");
                }));
                toolbar.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // The table below still renders while the alert is shown.
        if (_error != null)
        {
            builder.OpenComponent<MudAlert>(31);
            builder.AddComponentParameter(32, "Severity", Severity.Error);
            builder.AddComponentParameter(33, "Class", "mb-4");
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(35, _error);
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTable<MessageResponse>>(36);
        // A null or empty list makes the table show NoRecordsContent.
        builder.AddComponentParameter(37, "Items", _messages);
        builder.AddComponentParameter(38, "Loading", _loading);
        builder.AddComponentParameter(39, "Dense", true);
        builder.AddComponentParameter(40, "Hover", true);
        builder.AddComponentParameter(41, "Elevation", 0);
        builder.AddComponentParameter(42, "Breakpoint", Breakpoint.Sm);
        builder.AddAttribute(43, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(44);
            header.AddAttribute(45, "ChildContent", (RenderFragment)(th => th.AddContent(46, "Queue ID")));
            header.CloseComponent();
            header.AddMarkupContent(47, "\r\n        ");
            header.OpenComponent<MudTh>(48);
            header.AddAttribute(49, "ChildContent", (RenderFragment)(th => th.AddContent(50, "Status")));
            header.CloseComponent();
            header.AddMarkupContent(51, "\r\n        ");
            header.OpenComponent<MudTh>(52);
            header.AddAttribute(53, "ChildContent", (RenderFragment)(th => th.AddContent(54, "Queued")));
            header.CloseComponent();
            header.AddMarkupContent(55, "\r\n        ");
            header.OpenComponent<MudTh>(56);
            header.AddAttribute(57, "ChildContent", (RenderFragment)(th => th.AddContent(58, "HeartBeat")));
            header.CloseComponent();
            header.AddMarkupContent(59, "\r\n        ");
            if (!ReadOnly)
            {
                header.OpenComponent<MudTh>(60);
                header.AddAttribute(61, "ChildContent", (RenderFragment)(th => th.AddContent(62, "Actions")));
                header.CloseComponent();
            }
        }));
        // Each row's lambdas capture that row's MessageResponse, so link and button clicks act on
        // the row they belong to.
        builder.AddAttribute(63, "RowTemplate", (RenderFragment<MessageResponse>)(context => row =>
        {
            row.OpenComponent<MudTd>(64);
            row.AddComponentParameter(65, "DataLabel", "Queue ID");
            row.AddAttribute(66, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudLink>(67);
                cell.AddComponentParameter(68, "Typo", Typo.body2);
                cell.AddComponentParameter(69, "Style", "font-family: monospace; cursor: pointer;");
                // The parent receives the full QueueId, not the shortened text shown in the link.
                cell.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMessageSelected.InvokeAsync(context.QueueId)));
                cell.AddAttribute(71, "ChildContent", (RenderFragment)(link =>
                {
                    link.AddContent(72, TruncateId(context.QueueId));
                }));
                cell.CloseComponent();
            }));
            row.CloseComponent();
            row.AddMarkupContent(73, "\r\n        ");
            row.OpenComponent<MudTd>(74);
            row.AddComponentParameter(75, "DataLabel", "Status");
            row.AddAttribute(76, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudChip<string>>(77);
                cell.AddComponentParameter(78, "Size", Size.Small);
                cell.AddComponentParameter(79, "Color", Color.Warning);
                cell.AddComponentParameter(80, "Variant", Variant.Filled);
                cell.AddAttribute(81, "ChildContent", (RenderFragment)(chip =>
                {
                    chip.AddContent(82, GetStatusName(context.Status));
                }));
                cell.CloseComponent();
            }));
            row.CloseComponent();
            row.AddMarkupContent(83, "\r\n        ");
            row.OpenComponent<MudTd>(84);
            row.AddComponentParameter(85, "DataLabel", "Queued");
            row.AddAttribute(86, "ChildContent", (RenderFragment)(cell =>
            {
                cell.AddContent(87, FormatDate(context.QueuedDateTime));
            }));
            row.CloseComponent();
            row.AddMarkupContent(88, "\r\n        ");
            row.OpenComponent<MudTd>(89);
            row.AddComponentParameter(90, "DataLabel", "HeartBeat");
            row.AddAttribute(91, "ChildContent", (RenderFragment)(cell =>
            {
                cell.AddContent(92, FormatDate(context.HeartBeat));
            }));
            row.CloseComponent();

            // In read-only mode the action cell is left out, as is the "Actions" header column.
            if (!ReadOnly)
            {
                row.OpenComponent<MudTd>(93);
                row.AddComponentParameter(94, "DataLabel", "Actions");
                row.AddAttribute(95, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudButton>(96);
                    cell.AddComponentParameter(97, "Size", Size.Small);
                    cell.AddComponentParameter(98, "Variant", Variant.Outlined);
                    cell.AddComponentParameter(99, "Color", Color.Info);
                    cell.AddComponentParameter(100, "StartIcon", ResetIcon);
                    cell.AddComponentParameter(101, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResetMessage(context.QueueId)));
                    cell.AddAttribute(102, "ChildContent", (RenderFragment)(label =>
                    {
                        label.AddContent(103, "Reset");
                    }));
                    cell.CloseComponent();
                }));
                row.CloseComponent();
            }
        }));
        builder.AddAttribute(104, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(105);
            empty.AddAttribute(106, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(107, "No stale messages found.");
            }));
            empty.CloseComponent();
        }));
        builder.CloseComponent();

        // The pager appears only when there is more than one page. Exactly 25 messages at page
        // size 25 shows no pager.
        if (_totalCount > _pageSize)
        {
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "d-flex justify-center mt-4");
            builder.OpenComponent<MudPagination>(110);
            builder.AddComponentParameter(111, "Count", TotalPages);
            // Converts the zero-based index to MudPagination's one-based page, so index 0 shows as
            // page 1.
            builder.AddComponentParameter(112, "Selected", _pageIndex + 1);
            builder.AddComponentParameter(113, "SelectedChanged", EventCallback.Factory.Create<int>(this, OnPageChanged));
            builder.AddComponentParameter(114, "Color", Color.Primary);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Records the starting version so that OnParametersSetAsync, which runs right after
        // initialization, does not fetch a second time.
        _lastRefreshVersion = RefreshVersion;
        await LoadMessages();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (RefreshVersion != _lastRefreshVersion)
        {
            _lastRefreshVersion = RefreshVersion;
            await LoadMessages();
        }
    }

    /// <summary>
    /// Clears any earlier error and sets the loading state, then fetches. On failure it keeps the
    /// previous _messages and _totalCount and shows only the exception message. The finally block
    /// ends the loading state either way.
    /// </summary>
    private async Task LoadMessages()
    {
        _loading = true;
        _error = null;

        try
        {
            var page = await Api.GetStaleMessagesAsync(QueueId, _thresholdSeconds, _pageIndex, _pageSize);
            // If the response has no Items, _messages becomes null and the table shows its empty
            // text.
            _messages = page.Items?.ToList();
            _totalCount = page.TotalCount;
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

    private async Task OnThresholdChanged(int value)
    {
        _thresholdSeconds = value;
        // Returns to the first page because the new threshold can change the total, and the old
        // page index may no longer exist.
        _pageIndex = 0;
        await LoadMessages();
    }

    private async Task OnPageChanged(int page)
    {
        // The pager reports one-based pages, so page 3 becomes index 2.
        _pageIndex = page - 1;
        await LoadMessages();
    }

    /// <summary>
    /// The first click only arms the confirmation. The second click calls the API, reports the
    /// count, reloads from page 0 and notifies the parent. Errors end up in the snackbar, not in
    /// _error.
    /// </summary>
    private async Task ResetAllStale()
    {
        if (!_confirmResetAll)
        {
            _confirmResetAll = true;
            // The button label turns into a confirmation prompt; the
            // reset happens on the second click.
            return;
        }

        // Disarms before the API call, so the label returns to "Reset All" even if the call
        // throws.
        _confirmResetAll = false;

        try
        {
            // Only the queue id is passed here; _thresholdSeconds is not sent with this call.
            var result = await Api.ResetAllStaleAsync(QueueId);
            Snackbar.Add($"Reset {result.Count} stale message(s).", Severity.Success);
            // Reloads from the first page before notifying the parent so this tab's list and count
            // are current when the parent reacts.
            _pageIndex = 0;
            await LoadMessages();
            await OnDataChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Resets one message by its full id. A null id returns without a call or a message. A false
    /// result shows an error snackbar and skips the reload and the parent notification.
    /// </summary>
    private async Task ResetMessage(string id)
    {
        if (id == null)
        {
            return;
        }

        try
        {
            var success = await Api.ResetMessageAsync(QueueId, id);
            if (success)
            {
                Snackbar.Add("Message reset.", Severity.Success);
                // Unlike reset-all, this keeps the current page index when reloading.
                await LoadMessages();
                await OnDataChanged.InvokeAsync();
            }
            else
            {
                Snackbar.Add("Failed to reset.", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Ids longer than 12 characters keep their first 12 and gain "...", so a 20-character id shows
    /// as 15 characters. Shorter ids are unchanged, and null or empty ids show "-".
    /// </summary>
    private static string TruncateId(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return "-";
        }

        return id.Length > 12 ? id[..12] + "..." : id;
    }

    /// <summary>
    /// Null and DateTimeOffset.MinValue both show as "-". Other values are converted to the local
    /// time zone of the process running the component and formatted with the current culture's "G"
    /// pattern.
    /// </summary>
    private static string FormatDate(DateTimeOffset? dt)
    {
        if (dt == null || dt.Value == DateTimeOffset.MinValue)
        {
            return "-";
        }

        return dt.Value.LocalDateTime.ToString("G");
    }

    /// <summary>
    /// Maps status codes 0 to 3 to names. Null and any other value show "Unknown".
    /// </summary>
    private static string GetStatusName(int? s)
    {
        return s switch
        {
            0 => "Waiting",
            1 => "Processing",
            2 => "Error",
            3 => "Processed",
            _ => "Unknown"
        };
    }
}
