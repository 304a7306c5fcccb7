/*
 * Fetches the list of connections from the dashboard API client when the page starts, then shows
 * exactly one of four views: a spinner, an error with a Retry button, an info message when there
 * are none, or a responsive grid of cards. LoadConnections writes the three state fields
 * `_loading`, `_error` and `_connections`. BuildRenderTree reads them in that order to pick the
 * view. Clicking a card navigates to that connection's own page by its Id.
 */
using DotNetWorkQueue.Dashboard.Ui.Models;
using DotNetWorkQueue.Dashboard.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Pages;

/// <summary>
/// The home page listing the registered connections.
/// </summary>
[Route("/")]
public class Home : ComponentBase
{
    /// <summary>
    /// Navigation manager used for route navigation.
    /// </summary>
    [Inject]private NavigationManager Navigation { get; set; } = null!;
    /// <summary>
    /// Source of the connection list; its GetConnectionsAsync result is stored in `_connections`.
    /// </summary>
    [Inject] private IDashboardApiClient Api { get; set; } = null!;
    /// <summary>
    /// Stays null until a fetch succeeds. A failed retry leaves the previous list here, but it is
    /// not shown because the error branch is checked first.
    /// </summary>
    private List<ConnectionResponse>? _connections;
    /// <summary>
    /// Starts true because the first render happens before the awaited fetch in OnInitializedAsync
    /// completes, so the page shows the spinner rather than the "no connections" alert.
    /// </summary>
    private bool _loading = true;
    private string? _error;

    /// <summary>
    /// Each sequence number must stay fixed for its call site, because the renderer diffs
    /// successive trees by these numbers. Renumbering or reusing one for a different element makes
    /// the diff replace elements instead of updating them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Dashboard - Connections")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.h4);
        builder.AddComponentParameter(6, "Class", "mb-4");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, "Connections")));
        builder.CloseComponent();

        // The early returns make the branches exclusive, with loading checked before error and
        // error before empty. For example, while a retry is running, the spinner hides the old
        // error.
        if (_loading)
        {
            builder.OpenComponent<MudProgressCircular>(9);
            builder.AddComponentParameter(10, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        if (_error != null)
        {
            builder.OpenComponent<MudAlert>(11);
            builder.AddComponentParameter(12, "Severity", Severity.Error);
            builder.AddComponentParameter(13, "Class", "mb-4");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(alert =>
            {
                // Only the fixed prefix is added as markup. The exception message goes through
                // AddContent, so it is rendered as encoded text.
                alert.AddMarkupContent(15, "Failed to load connections: ");
                alert.AddContent(16, _error);
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(18);
            builder.AddComponentParameter(19, "Variant", Variant.Filled);
            builder.AddComponentParameter(20, "Color", Color.Primary);
            // Because the callback's receiver is this component, it re-renders once the
            // synchronous part of LoadConnections has set `_loading` and again when the task
            // completes. A retry therefore shows the spinner and then the result.
            builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadConnections));
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(23, "Retry")));
            builder.CloseComponent();
            return;
        }

        // Covers both a null result from the API and an empty list.
        if (_connections == null || _connections.Count == 0)
        {
            builder.OpenComponent<MudAlert>(24);
            builder.AddComponentParameter(25, "Severity", Severity.Info);
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(alert =>
                alert.AddMarkupContent(27, "No connections registered. Configure connections in the Dashboard API.")));
            builder.CloseComponent();
            return;
        }

        // Copied into a local so the deferred grid fragment, which runs later during rendering,
        // enumerates the same list that passed the null check above.
        var connections = _connections;
        builder.OpenComponent<MudGrid>(28);
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(grid =>
        {
            // Every iteration reuses the same sequence numbers with no key. When the list changes
            // between renders, cards are matched by position.
            foreach (var connection in connections)
            {
                grid.OpenComponent<MudItem>(30);
                // On the grid's 12 columns these values give one card per row on extra-small
                // screens, two on small and three from medium up.
                grid.AddComponentParameter(31, "xs", 12);
                grid.AddComponentParameter(32, "sm", 6);
                grid.AddComponentParameter(33, "md", 4);
                grid.AddAttribute(34, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudCard>(35);
                    item.AddComponentParameter(36, "Elevation", 2);
                    item.AddComponentParameter(37, "Class", "cursor-pointer");
                    // Each iteration captures its own `connection`, so each card navigates to its
                    // own Id.
                    item.AddComponentParameter(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToConnection(connection.Id)));
                    item.AddAttribute(39, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<MudCardHeader>(40);
                        card.AddAttribute(41, "CardHeaderContent", (RenderFragment)(header =>
                        {
                            header.OpenComponent<MudText>(42);
                            header.AddComponentParameter(43, "Typo", Typo.h6);
                            header.AddAttribute(44, "ChildContent", (RenderFragment)(name => name.AddContent(45, connection.DisplayName)));
                            header.CloseComponent();
                        }));
                        card.AddAttribute(46, "CardHeaderActions", (RenderFragment)(actions =>
                        {
                            actions.OpenComponent<MudIcon>(47);
                            actions.AddComponentParameter(48, "Icon", Icons.Material.Filled.Storage);
                            actions.AddComponentParameter(49, "Color", Color.Primary);
                            actions.CloseComponent();
                        }));
                        card.CloseComponent();

                        card.OpenComponent<MudCardContent>(51);
                        card.AddAttribute(52, "ChildContent", (RenderFragment)(content =>
                        {
                            content.OpenComponent<MudText>(53);
                            content.AddComponentParameter(54, "Typo", Typo.body2);
                            content.AddComponentParameter(55, "Color", Color.Secondary);
                            content.AddAttribute(56, "ChildContent", (RenderFragment)(count =>
                            {
                                count.AddContent(57, connection.QueueCount);
                                count.AddContent(58, " queue");
                                // Pluralises the label. For example, a QueueCount of 1 gives "1
                                // queue", while 0 gives "0 queues" and 3 gives "3 queues".
                                count.AddContent(59, connection.QueueCount != 1 ? "s" : "");
                            }));
                            content.CloseComponent();
                        }));
                        card.CloseComponent();
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The page re-renders after this await completes, which replaces the spinner with whatever
    /// LoadConnections left in the state fields.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadConnections();
    }

    /// <summary>
    /// Clears any earlier error before fetching, so a successful retry removes the alert. Any
    /// exception is caught and only its message is kept for display. The finally block always ends
    /// the loading state, whether the fetch succeeded or failed. This method does not request a
    /// render itself; it relies on the lifecycle or the event callback that invoked it.
    /// </summary>
    private async Task LoadConnections()
    {
        _loading = true;
        _error = null;
        try
        {
            _connections = await Api.GetConnectionsAsync();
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
    /// The Guid is formatted with its default "D" format, giving a path such as /connections/
    /// followed by the hyphenated Id.
    /// </summary>
    private void NavigateToConnection(Guid connectionId)
    {
        Navigation.NavigateTo($"/connections/{connectionId}");
    }
}
