/*
 * Renders the main dashboard shell: the MudBlazor providers, then an app bar, a collapsible drawer
 * holding NavMenu, and the page Body. The shell is rendered only once _ready is set, and
 * OnInitializedAsync sets it when dashboard auth is off or the current user is authenticated. When
 * auth is on and _ready is still false after the first render, only the providers appear and
 * OnAfterRender sends the browser to /login. The drawer's open state lives in _drawerOpen, which
 * both the menu button and the drawer's own OpenChanged callback write to.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using DotNetWorkQueue.Dashboard.Ui.Services;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Starts true in the constructor. The menu button and the drawer's OpenChanged callback both
    /// write it, so the Open parameter passed on the next render matches what the user last did.
    /// </summary>
    private bool _drawerOpen;

    [Inject]
    private AuthenticationStateProvider AuthProvider { get; set; } = default!;


    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Its IsEnabled flag decides three things: whether the authentication check runs at all,
    /// whether the first-render redirect can happen, and whether the sign-out button is shown.
    /// </summary>
    [Inject]
    private DashboardAuthConfig AuthConfig { get; set; } = default!;
    private bool _ready; // hold rendering until auth is verified
    private readonly MudTheme _theme;

    public MainLayout()
    {
        _drawerOpen = true;
        _theme = new()
        {
            PaletteLight = new PaletteLight
            {
                Primary = "#1976d2",
                Secondary = "#424242",
                AppbarBackground = "#1976d2"
            },
            PaletteDark = new PaletteDark
            {
                Primary = "#90caf9",
                Secondary = "#ce93d8",
                AppbarBackground = "#1e1e2d"
            }
        };
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudThemeProvider>(0);
        builder.AddComponentParameter(1, "Theme", _theme);
        builder.AddComponentParameter(2, "IsDarkMode", true);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n");
        builder.OpenComponent<MudPopoverProvider>(4);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n");
        builder.OpenComponent<MudDialogProvider>(6);
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\r\n");
        builder.OpenComponent<MudSnackbarProvider>(8);
        builder.CloseComponent();
        // While _ready is false, nothing but the providers is emitted. As a result, neither the
        // shell nor the page content is rendered ahead of the redirect to /login.
        if (_ready) {
            builder.OpenComponent<MudLayout>(9);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(layout => {
                layout.OpenComponent<MudAppBar>(11);
                layout.AddComponentParameter(12, "Elevation", 1);
                layout.AddAttribute(13, "ChildContent", (RenderFragment)(appBar => {
                    appBar.OpenComponent<MudIconButton>(14);
                    appBar.AddComponentParameter(15, "Icon", Icons.Material.Filled.Menu);
                    appBar.AddComponentParameter(16, "Color", Color.Inherit);
                    appBar.AddComponentParameter(17, "Edge", Edge.Start);
                    // The callback is created with this layout as its receiver, so after
                    // ToggleDrawer flips the flag the layout re-renders and the drawer receives
                    // the new Open value.
                    appBar.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDrawer));
                    appBar.CloseComponent();
                    appBar.AddMarkupContent(19, "\r\n            ");
                    appBar.OpenComponent<MudText>(20);
                    appBar.AddComponentParameter(21, "Typo", Typo.h6);
                    appBar.AddComponentParameter(22, "Class", "ml-3");
                    appBar.AddAttribute(23, "ChildContent", (RenderFragment)(title => {
                        title.AddContent(24, "DotNetWorkQueue Dashboard");
                    }
                    ));
                    appBar.CloseComponent();
                    appBar.AddMarkupContent(25, "\r\n            ");
                    appBar.OpenComponent<MudSpacer>(26);
                    appBar.CloseComponent();
                    // The sign-out button is offered only when auth is enabled, the same condition
                    // that gates the check in OnInitializedAsync.
                    if (AuthConfig.IsEnabled)
                    {
                        appBar.OpenComponent<MudIconButton>(27);
                        appBar.AddComponentParameter(28, "Icon", Icons.Material.Filled.Logout);
                        appBar.AddComponentParameter(29, "Color", Color.Inherit);
                        appBar.AddComponentParameter(30, "title", "Sign out");
                        appBar.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
                        appBar.CloseComponent();
                    }
                }
                ));
                layout.CloseComponent();
                layout.AddMarkupContent(32, "\r\n        ");
                layout.OpenComponent<MudDrawer>(33);
                layout.AddComponentParameter(34, "ClipMode", DrawerClipMode.Always);
                layout.AddComponentParameter(35, "Elevation", 2);
                layout.AddComponentParameter(36, "Open", _drawerOpen);
                // Stores whatever open state the drawer reports. The next render then passes that
                // same value back instead of an older one.
                layout.AddComponentParameter(37, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => _drawerOpen = value));
                layout.AddAttribute(38, "ChildContent", (RenderFragment)(drawer => {
                    drawer.OpenComponent<NavMenu>(39);
                    drawer.CloseComponent();
                }
                ));
                layout.CloseComponent();
                layout.AddMarkupContent(40, "\r\n        ");
                layout.OpenComponent<MudMainContent>(41);
                // pt-16 adds top padding so content starts below the app bar, and pa-4 pads the
                // page content on all sides.
                layout.AddComponentParameter(42, "Class", "pt-16 pa-4");
                layout.AddAttribute(43, "ChildContent", (RenderFragment)(content => {
                    content.AddContent(44, Body);
                }
                ));
                layout.CloseComponent();
            }
            ));
            builder.CloseComponent();
        }
    }

    protected override async Task OnInitializedAsync() {
        // If auth not configured, render normally
        if (!AuthConfig.IsEnabled)
        {
            _ready = true;
            return;
        }

        // The check uses IsAuthenticated == true, so a null Identity counts as unauthenticated. In
        // that case, or for an anonymous user, _ready stays false.
        var state = await AuthProvider.GetAuthenticationStateAsync();
        if (state.User.Identity?.IsAuthenticated == true)
        {
            _ready = true;
        }
        // else _ready stays false; OnAfterRender will navigate to /login once
    }

    /// <summary>
    /// Only the first render can trigger the redirect, so later re-renders of a layout that is
    /// still not ready do not navigate again. forceLoad makes the browser request /login as a new
    /// page rather than as a client-side route change.
    /// </summary>
    protected override void OnAfterRender(bool firstRender) {
        if (firstRender && AuthConfig.IsEnabled && !_ready)
        {
            // Use Nav.NavigateTo with forceLoad to perform a full page load to ensure cookies are sent
            Nav.NavigateTo("/login", true);
        }
    }

    private void ToggleDrawer() {
        _drawerOpen = !_drawerOpen;
    }

    private void Logout() {
        // Full page navigation ensures the authentication cookie is cleared properly
        Nav.NavigateTo("/auth/logout", true);
    }
}
