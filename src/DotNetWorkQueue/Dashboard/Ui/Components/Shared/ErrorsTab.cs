/*
 * Shows one page at a time of a queue's error messages in a MudBlazor table, with per-row and bulk
 * requeue and delete actions, and builds its markup by hand in BuildRenderTree. LoadErrors fetches
 * a page of 25 from Api for QueueId and stores the items, total count, loading flag and any error
 * text, which the render tree then reads. The parent forces a reload by changing RefreshVersion,
 * which OnParametersSetAsync compares with the last value seen. Delete and the bulk actions need
 * two clicks, tracked in fields: the first click arms a flag or id and changes the button label,
 * and the second makes the call. After a successful change the list reloads and OnDataChanged
 * tells the parent, while failures go to Snackbar.
 */
using DotNetWorkQueue.Dashboard.Ui.Models;
using DotNetWorkQueue.Dashboard.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Shared;

public class ErrorsTab : ComponentBase
{
    [Parameter] public Guid QueueId { get; set; }
    /// <summary>
    /// Api and Snackbar come in as parameters and are used without null checks, so the parent must
    /// set both before the first load.
    /// </summary>
    [Parameter] public IDashboardApiClient Api { get; set; }
    [Parameter] public ISnackbar Snackbar { get; set; }
    /// <summary>
    /// Receives the row's full QueueId, not the truncated text shown in the link.
    /// </summary>
    [Parameter] public EventCallback<string> OnMessageSelected { get; set; }
    [Parameter] public EventCallback OnDataChanged { get; set; }
    /// <summary>
    /// Only a change matters: any value different from the last one seen, higher or lower, triggers
    /// a reload.
    /// </summary>
    [Parameter] public int RefreshVersion { get; set; }
    /// <summary>
    /// Hides the bulk buttons, the Actions header column and every row's Actions cell.
    /// </summary>
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>
    /// Used both as the request size and in the pagination maths, so the two stay in step.
    /// </summary>
    private const int _pageSize = 25;
    /// <summary>
    /// Null until the first successful load, and also null if a result has no Items.
    /// </summary>
    private List<ErrorMessageResponse> _errors;
    private long _totalCount;
    /// <summary>
    /// Starts true so the table shows its loading state until the first fetch in OnInitializedAsync
    /// finishes.
    /// </summary>
    private bool _loading = true;
    private int _pageIndex;
    private int _lastRefreshVersion;
    private bool _confirmDeleteAll;
    private bool _confirmRequeueAll;
    /// <summary>
    /// Id of the single row whose Delete button is armed; null when no row is armed.
    /// </summary>
    private string _confirmDeleteId;
    /// <summary>
    /// Holds only load failures and is cleared at the start of each load; failures of actions go to
    /// Snackbar instead.
    /// </summary>
    private string _error;

    /// <summary>
    /// Rounds up so a partial last page counts: 60 errors / 25 gives 2.4, which becomes 3 pages.
    /// </summary>
    private int TotalPages => (int)Math.Ceiling((double)_totalCount / _pageSize);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 3);
        builder.AddComponentParameter(4, "Class", "mb-4");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(6);
            header.AddComponentParameter(7, "Typo", Typo.body2);
            header.AddComponentParameter(8, "Color", Color.Secondary);
            header.AddAttribute(9, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(10, "Total: ");
                text.AddContent(11, _totalCount);
            }));
            header.CloseComponent();
            header.OpenComponent<MudSpacer>(13);
            header.CloseComponent();
            // The count comes from the last successful load, so the bulk buttons appear only once
            // that load has found at least one error.
            if (!ReadOnly && _totalCount > 0)
            {
                header.OpenComponent<MudButton>(14);
                header.AddComponentParameter(15, "Variant", Variant.Filled);
                header.AddComponentParameter(16, "Color", Color.Warning);
                header.AddComponentParameter(17, "Size", Size.Small);
                header.AddComponentParameter(18, "StartIcon", Icons.Material.Filled.Replay);
                // The same button both arms and confirms; RequeueAllErrors decides which by
                // reading _confirmRequeueAll.
                header.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RequeueAllErrors));
                header.AddAttribute(20, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(21, _confirmRequeueAll ? "Click Again to Confirm" : "Requeue All");
                }));
                header.CloseComponent();

                header.OpenComponent<MudButton>(23);
                header.AddComponentParameter(24, "Variant", Variant.Filled);
                header.AddComponentParameter(25, "Color", Color.Error);
                header.AddComponentParameter(26, "Size", Size.Small);
                header.AddComponentParameter(27, "StartIcon", Icons.Material.Filled.DeleteSweep);
                header.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAllErrors));
                header.AddAttribute(29, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(30, _confirmDeleteAll ? "Click Again to Confirm" : "Delete All");
                }));
                header.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Rendered above the table, which still shows whatever _errors held before the failed
        // load.
        if (_error != null)
        {
            builder.OpenComponent<MudAlert>(31);
            builder.AddComponentParameter(32, "Severity", Severity.Error);
            builder.AddComponentParameter(33, "Class", "mb-4");
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(alert => alert.AddContent(35, _error)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTable<ErrorMessageResponse>>(36);
        builder.AddComponentParameter(37, "Items", _errors);
        builder.AddComponentParameter(38, "Loading", _loading);
        builder.AddComponentParameter(39, "Dense", true);
        builder.AddComponentParameter(40, "Hover", true);
        builder.AddComponentParameter(41, "Elevation", 0);
        builder.AddComponentParameter(42, "Breakpoint", Breakpoint.Sm);
        builder.AddAttribute(43, "HeaderContent", (RenderFragment)(head =>
        {
            head.OpenComponent<MudTh>(44);
            head.AddAttribute(45, "ChildContent", (RenderFragment)(text => text.AddContent(46, "Queue ID")));
            head.CloseComponent();
            head.OpenComponent<MudTh>(48);
            head.AddAttribute(49, "ChildContent", (RenderFragment)(text => text.AddContent(50, "Exception Date")));
            head.CloseComponent();
            head.OpenComponent<MudTh>(52);
            head.AddAttribute(53, "ChildContent", (RenderFragment)(text => text.AddContent(54, "Exception")));
            head.CloseComponent();
            if (!ReadOnly)
            {
                head.OpenComponent<MudTh>(56);
                head.AddAttribute(57, "ChildContent", (RenderFragment)(text => text.AddContent(58, "Actions")));
                head.CloseComponent();
            }
        }));
        // Built once per item, and context is that row's ErrorMessageResponse, captured by the
        // click lambdas below.
        builder.AddAttribute(59, "RowTemplate", (RenderFragment<ErrorMessageResponse>)(context => row =>
        {
            row.OpenComponent<MudTd>(60);
            row.AddComponentParameter(61, "DataLabel", "Queue ID");
            row.AddAttribute(62, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudLink>(63);
                cell.AddComponentParameter(64, "Typo", Typo.body2);
                cell.AddComponentParameter(65, "Style", "font-family: monospace; cursor: pointer;");
                cell.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMessageSelected.InvokeAsync(context.QueueId)));
                cell.AddAttribute(67, "ChildContent", (RenderFragment)(link => link.AddContent(68, TruncateId(context.QueueId))));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(70);
            row.AddComponentParameter(71, "DataLabel", "Exception Date");
            row.AddAttribute(72, "ChildContent", (RenderFragment)(cell =>
            {
                // Converts the nullable offset time to the server process's local time and formats
                // it with the current culture's general date/time pattern.
                cell.AddContent(73, context.LastExceptionDate?.LocalDateTime.ToString("G") ?? "-");
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(75);
            row.AddComponentParameter(76, "DataLabel", "Exception");
            row.AddAttribute(77, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudText>(78);
                cell.AddComponentParameter(79, "Typo", Typo.body2);
                // Long exception text is cut to one line by CSS only; the full string is still
                // sent in the markup.
                cell.AddComponentParameter(80, "Style", "max-width: 400px; overflow: hidden; text-overflow: ellipsis; white-space: nowrap;");
                cell.AddAttribute(81, "ChildContent", (RenderFragment)(text => text.AddContent(82, context.LastException ?? "-")));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            // In read-only mode the Actions cell is left out of every row, as is the "Actions"
            // header column.
            if (!ReadOnly)
            {
                row.OpenComponent<MudTd>(83);
                row.AddComponentParameter(84, "DataLabel", "Actions");
                row.AddAttribute(85, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudStack>(86);
                    cell.AddComponentParameter(87, "Row", true);
                    cell.AddComponentParameter(88, "Spacing", 1);
                    cell.AddAttribute(89, "ChildContent", (RenderFragment)(actions =>
                    {
                        actions.OpenComponent<MudButton>(90);
                        actions.AddComponentParameter(91, "Size", Size.Small);
                        actions.AddComponentParameter(92, "Variant", Variant.Outlined);
                        actions.AddComponentParameter(93, "Color", Color.Warning);
                        actions.AddComponentParameter(94, "StartIcon", Icons.Material.Filled.Replay);
                        // Unlike Delete, Requeue acts on the first click with no confirmation
                        // step.
                        actions.AddComponentParameter(95, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RequeueMessage(context.QueueId)));
                        actions.AddAttribute(96, "ChildContent", (RenderFragment)(text => text.AddContent(97, "Requeue")));
                        actions.CloseComponent();

                        actions.OpenComponent<MudButton>(99);
                        actions.AddComponentParameter(100, "Size", Size.Small);
                        actions.AddComponentParameter(101, "Variant", Variant.Outlined);
                        actions.AddComponentParameter(102, "Color", Color.Error);
                        actions.AddComponentParameter(103, "StartIcon", Icons.Material.Filled.Delete);
                        actions.AddComponentParameter(104, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteMessage(context.QueueId)));
                        actions.AddAttribute(105, "ChildContent", (RenderFragment)(text =>
                        {
                            // Only the row whose id equals _confirmDeleteId shows "Confirm?", so
                            // arming a different row moves the prompt there.
                            text.AddContent(106, _confirmDeleteId == context.QueueId ? "Confirm?" : "Delete");
                        }));
                        actions.CloseComponent();
                    }));
                    cell.CloseComponent();
                }));
                row.CloseComponent();
            }
        }));
        builder.AddAttribute(107, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(108);
            empty.AddAttribute(109, "ChildContent", (RenderFragment)(text => text.AddContent(110, "No error messages.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();

        // Pagination shows only when there is more than one page: 25 errors show none, 26 show two
        // pages.
        if (_totalCount > _pageSize)
        {
            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "d-flex justify-center mt-4");
            builder.OpenComponent<MudPagination>(113);
            builder.AddComponentParameter(114, "Count", TotalPages);
            builder.AddComponentParameter(115, "Selected", _pageIndex + 1);
            builder.AddComponentParameter(116, "SelectedChanged", EventCallback.Factory.Create<int>(this, OnPageChanged));
            builder.AddComponentParameter(117, "Color", Color.Primary);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Recorded before loading so that the OnParametersSetAsync call that follows
        // initialization sees no change and does not load a second time.
        _lastRefreshVersion = RefreshVersion;
        await LoadErrors();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (RefreshVersion != _lastRefreshVersion)
        {
            _lastRefreshVersion = RefreshVersion;
            await LoadErrors();
        }
    }

    private async Task LoadErrors()
    {
        // Set before the await so a render during the fetch shows the table's loading state and
        // clears the old alert.
        _loading = true;
        _error = null;
        try
        {
            var result = await Api.GetErrorsAsync(QueueId, _pageIndex, _pageSize);
            // If Items is null, _errors becomes null rather than an empty list.
            _errors = result.Items?.ToList();
            _totalCount = result.TotalCount;
        }
        catch (Exception ex)
        {
            // On failure _errors and _totalCount keep their earlier values; only the alert text
            // changes.
            _error = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the table never stays stuck in its loading state.
            _loading = false;
        }
    }

    private async Task OnPageChanged(int page)
    {
        // Converts the one-based page: selecting page 3 sets _pageIndex to 2 before the reload.
        _pageIndex = page - 1;
        await LoadErrors();
    }

    private async Task RequeueMessage(string id)
    {
        if (id is null) return;
        // A false result produces the failure snackbar; an exception, such as the API being down,
        // is shown with its message, as for the bulk actions.
        try
        {
            var success = await Api.RequeueMessageAsync(QueueId, id);
            // On success this tab reloads its current page first and only then notifies the
            // parent.
            if (success)
            {
                Snackbar.Add("Message requeued.", Severity.Success);
                await LoadErrors();
                await OnDataChanged.InvokeAsync();
            }
            else
            {
                Snackbar.Add("Failed to requeue.", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed: {ex.Message}", Severity.Error);
        }
    }

    private async Task DeleteMessage(string id)
    {
        if (id is null) return;
        // The confirmation is per id: clicking Delete on row A arms A, clicking Delete on row B
        // then arms B instead, and a second click on the armed row deletes it.
        if (_confirmDeleteId != id)
        {
            _confirmDeleteId = id;
            return;
        }
        // Cleared before the call, so a failed or refused delete leaves no row armed.
        _confirmDeleteId = null;

        try
        {
            var success = await Api.DeleteMessageAsync(QueueId, id);
            if (success)
            {
                Snackbar.Add("Message deleted.", Severity.Success);
                await LoadErrors();
                await OnDataChanged.InvokeAsync();
            }
            else
            {
                Snackbar.Add("Failed to delete.", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed: {ex.Message}", Severity.Error);
        }
    }

    private async Task RequeueAllErrors()
    {
        // The first click only arms the flag and returns without an API call; it stays armed until
        // this button is clicked again, however long that takes.
        if (!_confirmRequeueAll)
        {
            _confirmRequeueAll = true;
            return;
        }
        _confirmRequeueAll = false;

        try
        {
            var result = await Api.RequeueAllErrorsAsync(QueueId);
            // The reported count is whatever the API returns in result.Count.
            Snackbar.Add($"Requeued {result.Count} error(s).", Severity.Success);
            // The requeued errors leave this list, so it is reloaded from the first page.
            _pageIndex = 0;
            await LoadErrors();
            await OnDataChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed: {ex.Message}", Severity.Error);
        }
    }

    private async Task DeleteAllErrors()
    {
        if (!_confirmDeleteAll)
        {
            _confirmDeleteAll = true;
            return;
        }
        // Disarmed before the call, so after a failure the next click starts a new two-click
        // confirmation.
        _confirmDeleteAll = false;

        try
        {
            var result = await Api.DeleteAllErrorsAsync(QueueId);
            // The count shown comes from result.Deleted.
            Snackbar.Add($"Deleted {result.Deleted} error(s).", Severity.Success);
            // After a bulk delete the list is reloaded from the first page, since a later page
            // would now be past the end.
            _pageIndex = 0;
            await LoadErrors();
            // The parent is notified only when the call and reload finish without throwing.
            await OnDataChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// An id longer than 12 characters is cut to its first 12 plus "...": a 20-character id becomes
    /// 12 characters and the suffix, an id of 12 or fewer is shown whole, and null or empty shows
    /// "-".
    /// </summary>
    private static string TruncateId(string id) => !string.IsNullOrEmpty(id) ? (id.Length > 12 ? id[..12] + "..." : id) : "-";
}
