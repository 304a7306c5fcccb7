/*
 * Shows a paged, status-filterable table of a queue's message history, fetched through the
 * supplied API client, with an optional two-click purge. The render tree reads private state
 * fields, and every user action (page change, filter change, purge) updates those fields and then
 * goes through LoadHistory. LoadHistory is the single path that sets the records, the total count,
 * the loading flag and the error text. A parent forces a reload by raising RefreshVersion; the
 * component remembers the last version it loaded so that ordinary re-renders do not refetch.
 */
using DotNetWorkQueue.Dashboard.Ui.Models;
using DotNetWorkQueue.Dashboard.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Shared;

/// <summary>
/// Builds its markup in code through BuildRenderTree rather than a template. The integer passed to
/// each Open/Add call is a fixed sequence number that Blazor uses to diff renders, so each call
/// site keeps its own unique constant.
/// </summary>
public class HistoryTab : ComponentBase
{
    [Parameter] public Guid QueueId { get; set; }
    [Parameter] public IDashboardApiClient Api { get; set; } = null!;
    [Parameter] public ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Compared against _lastRefreshVersion on every parameter set, and a difference triggers a
    /// reload. A change to QueueId alone does not reload here.
    /// </summary>
    [Parameter] public int RefreshVersion { get; set; }
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>
    /// Null until the first successful load, and also null if the API returns no Items collection.
    /// A failed load leaves the previous page's records in place.
    /// </summary>
    private List<HistoryResponse>? _records;
    private long _totalCount;
    /// <summary>
    /// Zero-based page sent to the API. The pagination control is one-based, so the value is
    /// shifted by one in both directions.
    /// </summary>
    private int _pageIndex;
    private int _pageSize = 25;
    private int? _statusFilter;
    private bool _loading = true;
    private int _lastRefreshVersion;
    /// <summary>
    /// Arms the purge button: the first click sets it and the second performs the purge. Only the
    /// second click clears it.
    /// </summary>
    private bool _confirmPurge;
    private string? _error;

    /// <summary>
    /// Rounds up so a partial last page counts. With 51 records and a page size of 25, 51/25 =
    /// 2.04, which rounds to 3 pages.
    /// </summary>
    private int TotalPages => (int)Math.Ceiling((double)_totalCount / _pageSize);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 3);
        builder.AddComponentParameter(4, "Class", "mb-4");
        // The toolbar holds the total count, a spacer that pushes the remaining controls right,
        // the status filter and, when allowed, the purge button.
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudText>(6);
            toolbar.AddComponentParameter(7, "Typo", Typo.body2);
            toolbar.AddComponentParameter(8, "Color", Color.Secondary);
            toolbar.AddAttribute(9, "ChildContent", (RenderFragment)(total =>
            {
                total.AddContent(10, "Total: ");
                total.AddContent(11, _totalCount);
            }));
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudSpacer>(12);
            toolbar.CloseComponent();

            // Nullable int so that the "All" item can carry null, which is passed on to the API as
            // "no status filter". The item values 0–5 are the same codes that StatusColor maps.
            toolbar.OpenComponent<MudSelect<int?>>(13);
            toolbar.AddComponentParameter(14, "Label", "Status");
            toolbar.AddComponentParameter(15, "Value", _statusFilter);
            toolbar.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<int?>(this, OnStatusFilterChanged));
            toolbar.AddComponentParameter(17, "Dense", true);
            toolbar.AddComponentParameter(18, "Margin", Margin.Dense);
            toolbar.AddComponentParameter(19, "Style", "max-width: 180px;");
            toolbar.AddAttribute(20, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<MudSelectItem<int?>>(21);
                select.AddComponentParameter(22, "Value", null);
                select.AddAttribute(23, "ChildContent", (RenderFragment)(item => item.AddContent(24, "All")));
                select.CloseComponent();

                select.OpenComponent<MudSelectItem<int?>>(25);
                select.AddComponentParameter(26, "Value", 0);
                select.AddAttribute(27, "ChildContent", (RenderFragment)(item => item.AddContent(28, "Enqueued")));
                select.CloseComponent();

                select.OpenComponent<MudSelectItem<int?>>(29);
                select.AddComponentParameter(30, "Value", 1);
                select.AddAttribute(31, "ChildContent", (RenderFragment)(item => item.AddContent(32, "Processing")));
                select.CloseComponent();

                select.OpenComponent<MudSelectItem<int?>>(33);
                select.AddComponentParameter(34, "Value", 2);
                select.AddAttribute(35, "ChildContent", (RenderFragment)(item => item.AddContent(36, "Complete")));
                select.CloseComponent();

                select.OpenComponent<MudSelectItem<int?>>(37);
                select.AddComponentParameter(38, "Value", 3);
                select.AddAttribute(39, "ChildContent", (RenderFragment)(item => item.AddContent(40, "Error")));
                select.CloseComponent();

                select.OpenComponent<MudSelectItem<int?>>(41);
                select.AddComponentParameter(42, "Value", 4);
                select.AddAttribute(43, "ChildContent", (RenderFragment)(item => item.AddContent(44, "Deleted")));
                select.CloseComponent();

                select.OpenComponent<MudSelectItem<int?>>(45);
                select.AddComponentParameter(46, "Value", 5);
                select.AddAttribute(47, "ChildContent", (RenderFragment)(item => item.AddContent(48, "Expired")));
                select.CloseComponent();
            }));
            toolbar.CloseComponent();

            // The purge button is hidden in read-only mode and when the current total, under the
            // active filter, is zero. Its caption changes to prompt for the confirming second
            // click.
            if (!ReadOnly && _totalCount > 0)
            {
                toolbar.OpenComponent<MudButton>(49);
                toolbar.AddComponentParameter(50, "Variant", Variant.Filled);
                toolbar.AddComponentParameter(51, "Color", Color.Error);
                toolbar.AddComponentParameter(52, "Size", Size.Small);
                toolbar.AddComponentParameter(53, "StartIcon", Icons.Material.Filled.DeleteSweep);
                toolbar.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PurgeHistory));
                toolbar.AddAttribute(55, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(56, _confirmPurge ? "Click Again to Confirm" : "Purge History")));
                toolbar.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Shown only after a failed load. It sits above the table, which keeps showing whatever
        // records were loaded before.
        if (_error != null)
        {
            builder.OpenComponent<MudAlert>(57);
            builder.AddComponentParameter(58, "Severity", Severity.Error);
            builder.AddComponentParameter(59, "Class", "mb-4");
            builder.AddAttribute(60, "ChildContent", (RenderFragment)(alert => alert.AddContent(61, _error)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTable<HistoryResponse>>(62);
        builder.AddComponentParameter(63, "Items", _records);
        builder.AddComponentParameter(64, "Loading", _loading);
        builder.AddComponentParameter(65, "Dense", true);
        builder.AddComponentParameter(66, "Hover", true);
        builder.AddComponentParameter(67, "Elevation", 0);
        builder.AddComponentParameter(68, "Breakpoint", Breakpoint.Sm);
        builder.AddAttribute(69, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(70);
            header.AddAttribute(71, "ChildContent", (RenderFragment)(th => th.AddContent(72, "Queue ID")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(73);
            header.AddAttribute(74, "ChildContent", (RenderFragment)(th => th.AddContent(75, "Status")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(76);
            header.AddAttribute(77, "ChildContent", (RenderFragment)(th => th.AddContent(78, "Enqueued")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(79);
            header.AddAttribute(80, "ChildContent", (RenderFragment)(th => th.AddContent(81, "Duration")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(82);
            header.AddAttribute(83, "ChildContent", (RenderFragment)(th => th.AddContent(84, "Retries")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(85);
            header.AddAttribute(86, "ChildContent", (RenderFragment)(th => th.AddContent(87, "Type")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(88);
            header.AddAttribute(89, "ChildContent", (RenderFragment)(th => th.AddContent(90, "Route")));
            header.CloseComponent();
        }));
        // Builds one row per record. The Queue ID cell shows a shortened id, the Status cell is a
        // chip coloured by StatusColor, and null type or route values display as "-".
        builder.AddAttribute(91, "RowTemplate", (RenderFragment<HistoryResponse>)(context => row =>
        {
            row.OpenComponent<MudTd>(92);
            row.AddComponentParameter(93, "DataLabel", "Queue ID");
            row.AddAttribute(94, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudText>(95);
                cell.AddComponentParameter(96, "Typo", Typo.body2);
                cell.AddComponentParameter(97, "Style", "font-family: monospace;");
                cell.AddAttribute(98, "ChildContent", (RenderFragment)(text => text.AddContent(99, TruncateId(context.QueueId))));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(100);
            row.AddComponentParameter(101, "DataLabel", "Status");
            row.AddAttribute(102, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudChip<string>>(103);
                cell.AddComponentParameter(104, "Color", StatusColor(context.Status));
                cell.AddComponentParameter(105, "Size", Size.Small);
                cell.AddComponentParameter(106, "Variant", Variant.Filled);
                cell.AddAttribute(107, "ChildContent", (RenderFragment)(chip => chip.AddContent(108, context.StatusName)));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(109);
            row.AddComponentParameter(110, "DataLabel", "Enqueued");
            // Converts the UTC enqueue time to the server process's local time zone and uses the
            // general date/time pattern of the current culture.
            row.AddAttribute(111, "ChildContent", (RenderFragment)(cell =>
                cell.AddContent(112, context.EnqueuedUtc.ToLocalTime().ToString("G"))));
            row.CloseComponent();

            row.OpenComponent<MudTd>(113);
            row.AddComponentParameter(114, "DataLabel", "Duration");
            row.AddAttribute(115, "ChildContent", (RenderFragment)(cell =>
                cell.AddContent(116, FormatDuration(context.DurationMs))));
            row.CloseComponent();

            row.OpenComponent<MudTd>(117);
            row.AddComponentParameter(118, "DataLabel", "Retries");
            // A retry count of zero or less shows "-" rather than a number.
            row.AddAttribute(119, "ChildContent", (RenderFragment)(cell =>
                cell.AddContent(120, context.RetryCount > 0 ? context.RetryCount.ToString() : "-")));
            row.CloseComponent();

            row.OpenComponent<MudTd>(121);
            row.AddComponentParameter(122, "DataLabel", "Type");
            row.AddAttribute(123, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudText>(124);
                cell.AddComponentParameter(125, "Typo", Typo.body2);
                cell.AddComponentParameter(126, "Style", "max-width: 200px; overflow: hidden; text-overflow: ellipsis; white-space: nowrap;");
                cell.AddAttribute(127, "ChildContent", (RenderFragment)(text => text.AddContent(128, context.MessageType ?? "-")));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(129);
            row.AddComponentParameter(130, "DataLabel", "Route");
            row.AddAttribute(131, "ChildContent", (RenderFragment)(cell =>
                cell.AddContent(132, context.Route ?? "-")));
            row.CloseComponent();
        }));
        // Adds a second row under a record only when it carries exception text. The colspan of 7
        // matches the seven header columns, so the alert spans the full table width.
        builder.AddAttribute(133, "ChildRowContent", (RenderFragment<HistoryResponse>)(context => childRow =>
        {
            if (!string.IsNullOrEmpty(context.ExceptionText))
            {
                childRow.OpenComponent<MudTr>(134);
                childRow.AddAttribute(135, "ChildContent", (RenderFragment)(tr =>
                {
                    tr.OpenElement(136, "td");
                    tr.AddAttribute(137, "colspan", "7");
                    tr.AddAttribute(138, "style", "padding: 8px 16px;");
                    tr.OpenComponent<MudAlert>(139);
                    tr.AddComponentParameter(140, "Severity", Severity.Error);
                    tr.AddComponentParameter(141, "Dense", true);
                    tr.AddComponentParameter(142, "Class", "my-1");
                    tr.AddAttribute(143, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.OpenComponent<MudText>(144);
                        alert.AddComponentParameter(145, "Typo", Typo.body2);
                        alert.AddComponentParameter(146, "Style", "white-space: pre-wrap; font-family: monospace; font-size: 0.8rem;");
                        alert.AddAttribute(147, "ChildContent", (RenderFragment)(text => text.AddContent(148, context.ExceptionText)));
                        alert.CloseComponent();
                    }));
                    tr.CloseComponent();
                    tr.CloseElement();
                }));
                childRow.CloseComponent();
            }
        }));
        builder.AddAttribute(149, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(150);
            empty.AddAttribute(151, "ChildContent", (RenderFragment)(text => text.AddContent(152, "No history records found.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();

        // Pagination is rendered only when there is more than one page. With exactly 25 records
        // and a page size of 25, no pager appears.
        if (_totalCount > _pageSize)
        {
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "d-flex justify-center mt-4");
            builder.OpenComponent<MudPagination>(155);
            builder.AddComponentParameter(156, "Count", TotalPages);
            builder.AddComponentParameter(157, "Selected", _pageIndex + 1);
            builder.AddComponentParameter(158, "SelectedChanged", EventCallback.Factory.Create<int>(this, OnPageChanged));
            builder.AddComponentParameter(159, "Color", Color.Primary);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Records the starting RefreshVersion before loading. OnParametersSetAsync runs right after
    /// this on the first render, and without this assignment it would see a changed version and
    /// load a second time.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _lastRefreshVersion = RefreshVersion;
        await LoadHistory();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (RefreshVersion != _lastRefreshVersion)
        {
            _lastRefreshVersion = RefreshVersion;
            await LoadHistory();
        }
    }

    /// <summary>
    /// Loading is set and any old error is cleared before the await, so the first render of an
    /// event handler shows the table spinner. The finally block clears the loading flag whether the
    /// call succeeded or threw. Exceptions become the error message and are not rethrown, so
    /// callers never see a failure from this method.
    /// </summary>
    private async Task LoadHistory()
    {
        _loading = true;
        _error = null;

        try
        {
            var result = await Api.GetHistoryAsync(QueueId, _pageIndex, _pageSize, _statusFilter);
            _records = result.Items?.ToList();
            _totalCount = result.TotalCount;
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

    /// <summary>
    /// Receives the one-based page number from MudPagination. For example, page 3 becomes index 2,
    /// and LoadHistory then fetches that page.
    /// </summary>
    private async Task OnPageChanged(int page)
    {
        _pageIndex = page - 1;
        await LoadHistory();
    }

    /// <summary>
    /// Resets to the first page because the old page index may lie past the end of the filtered
    /// result.
    /// </summary>
    private async Task OnStatusFilterChanged(int? status)
    {
        _statusFilter = status;
        _pageIndex = 0;
        await LoadHistory();
    }

    /// <summary>
    /// A click while unarmed only arms the button and returns, and the re-render that follows the
    /// event changes the caption. A click while armed disarms first, so a failed purge also needs
    /// two fresh clicks to retry.
    /// </summary>
    private async Task PurgeHistory()
    {
        if (!_confirmPurge)
        {
            _confirmPurge = true;
            return;
        }

        _confirmPurge = false;
        try
        {
            // Passes the queue id together with a fixed value of 30. The returned Deleted count is
            // reported in the success snackbar.
            var result = await Api.PurgeHistoryAsync(QueueId, 30);
            Snackbar.Add($"Purged {result.Deleted} record(s).", Severity.Success);
            // Reloads from the first page so the total and the page reflect the deletion, since
            // the current page may now be past the end.
            _pageIndex = 0;
            await LoadHistory();
        }
        catch (Exception ex)
        {
            // A purge failure is reported only through the snackbar. The page index and the table
            // are left unchanged.
            Snackbar.Add($"Failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Uses the same status codes as the filter items (0 Enqueued through 5 Expired). Any other
    /// code falls back to the default colour, as Deleted (4) does.
    /// </summary>
    private static Color StatusColor(int status) => status switch
    {
        0 => Color.Info,
        1 => Color.Warning,
        2 => Color.Success,
        3 => Color.Error,
        4 => Color.Default,
        5 => Color.Secondary,
        _ => Color.Default
    };

    /// <summary>
    /// Picks a unit by size. For example, null gives "-", 500 gives "500ms", 1500 gives 1500/1000.0
    /// = "1.5s", and 90000 gives 90000/60000.0 = "1.5m". Values below zero fall into the
    /// milliseconds branch.
    /// </summary>
    private static string FormatDuration(long? ms)
    {
        if (!ms.HasValue) return "-";
        if (ms < 1000) return $"{ms}ms";
        if (ms < 60000) return $"{ms / 1000.0:F1}s";
        return $"{ms / 60000.0:F1}m";
    }

    /// <summary>
    /// Keeps the first 12 characters of longer ids and appends "...". A 20-character id shows as
    /// its first 12 characters followed by "...", an id of exactly 12 characters is unchanged, and
    /// a null or empty id shows "-".
    /// </summary>
    private static string TruncateId(string? id)
    {
        if (string.IsNullOrEmpty(id)) return "-";
        return id.Length > 12 ? id[..12] + "..." : id;
    }
}
