using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using DotNetWorkQueue.Dashboard.Ui.Services;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Layout;

/// <summary>
/// Shell layout that holds back all content until the authentication check in OnInitializedAsync
/// has finished.
/// </summary>
public class MainLayout : LayoutComponentBase
{
    private bool _drawerOpen;

    [Inject]
    private AuthenticationStateProvider AuthProvider { get; set; } = default!;


    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private DashboardAuthConfig AuthConfig { get; set; } = default!;
    /// <summary>
    /// Starts false, so the first render shows only the providers and no page body.
    /// </summary>
    private bool _ready; // hold rendering until auth is verified
    private readonly MudTheme _theme;

    public MainLayout()
    {
        // The drawer starts expanded; ToggleDrawer and the drawer's own OpenChanged both write
        // this field.
        _drawerOpen = true;
        // PaletteLight is defined, but the IsDarkMode parameter is always true, so only
        // PaletteDark takes effect.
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

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The theme, popover, dialog and snackbar providers render even while _ready is false, so
        // they already exist once the layout appears.
        __builder.OpenComponent<global::MudBlazor.MudThemeProvider>(0);
        __builder.AddComponentParameter(1, "Theme", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.MudTheme>(_theme));
        __builder.AddComponentParameter(2, "IsDarkMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n");
        __builder.OpenComponent<global::MudBlazor.MudPopoverProvider>(4);
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\r\n");
        __builder.OpenComponent<global::MudBlazor.MudDialogProvider>(6);
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\r\n");
        __builder.OpenComponent<global::MudBlazor.MudSnackbarProvider>(8);
        __builder.CloseComponent();
        // While this is false nothing from Body renders, so an unauthenticated user never sees
        // page content before the redirect.
        if (_ready) {
            __builder.OpenComponent<global::MudBlazor.MudLayout>(9);
            __builder.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<global::MudBlazor.MudAppBar>(11);
                __builder2.AddComponentParameter(12, "Elevation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(1));
                __builder2.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    __builder3.OpenComponent<global::MudBlazor.MudIconButton>(14);
                    __builder3.AddComponentParameter(15, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(global::MudBlazor.Icons.Material.Filled.Menu));
                    __builder3.AddComponentParameter(16, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Inherit));
                    __builder3.AddComponentParameter(17, "Edge", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Edge>(global::MudBlazor.Edge.Start));
                    __builder3.AddComponentParameter(18, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(ToggleDrawer))));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(19, "\r\n            ");
                    __builder3.OpenComponent<global::MudBlazor.MudText>(20);
                    __builder3.AddComponentParameter(21, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.h6));
                    __builder3.AddComponentParameter(22, "Class", (object)"ml-3");
                    __builder3.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                        __builder4.AddContent(24, "DotNetWorkQueue Dashboard");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(25, "\r\n            ");
                    __builder3.OpenComponent<global::MudBlazor.MudSpacer>(26);
                    __builder3.CloseComponent();
                    // The sign-out button appears only when login is enabled; with login disabled
                    // there is no session to end.
                    if (AuthConfig.IsEnabled)
                    {
                        __builder3.OpenComponent<global::MudBlazor.MudIconButton>(27);
                        __builder3.AddComponentParameter(28, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(global::MudBlazor.Icons.Material.Filled.Logout));
                        __builder3.AddComponentParameter(29, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Inherit));
                        __builder3.AddComponentParameter(30, "title", (object)"Sign out");
                        __builder3.AddComponentParameter(31, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(Logout))));
                        __builder3.CloseComponent();
                    }
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(32, "\r\n        ");
                __builder2.OpenComponent<global::MudBlazor.MudDrawer>(33);
                __builder2.AddComponentParameter(34, "ClipMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.DrawerClipMode>(global::MudBlazor.DrawerClipMode.Always));
                __builder2.AddComponentParameter(35, "Elevation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                // Two-way binding: when the drawer closes itself, OpenChanged writes the new state
                // back to _drawerOpen so the menu button keeps toggling correctly.
                __builder2.AddComponentParameter(36, "Open", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_drawerOpen));
                __builder2.AddComponentParameter(37, "OpenChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _drawerOpen = __value, _drawerOpen))));
                __builder2.AddAttribute(38, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    __builder3.OpenComponent<global::DotNetWorkQueue.Dashboard.Ui.Components.Layout.NavMenu>(39);
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(40, "\r\n        ");
                __builder2.OpenComponent<global::MudBlazor.MudMainContent>(41);
                __builder2.AddComponentParameter(42, "Class", (object)"pt-16 pa-4");
                __builder2.AddAttribute(43, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    __builder3.AddContent(44, Body);
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Decides whether the layout may render. With login disabled it is always ready; otherwise it
    /// is ready only for an authenticated user.
    /// </summary>
    protected override async Task OnInitializedAsync() {
        // If auth not configured, render normally
        if (!AuthConfig.IsEnabled)
        {
            _ready = true;
            return;
        }

        // A null Identity counts as not authenticated, because the comparison with true fails.
        var state = await AuthProvider.GetAuthenticationStateAsync();
        if (state.User.Identity?.IsAuthenticated == true)
        {
            _ready = true;
        }
        // else _ready stays false; OnAfterRender will navigate to /login once
    }

    /// <summary>
    /// The navigation happens after the first render rather than during initialization, so it runs
    /// after the component has rendered once. The firstRender check limits the redirect to one
    /// attempt per layout instance.
    /// </summary>
    protected override void OnAfterRender(bool firstRender) {
        if (firstRender && AuthConfig.IsEnabled && !_ready)
        {
            // Use Nav.NavigateTo with forceLoad to perform a full page load to ensure cookies are sent
            Nav.NavigateTo("/login", true);
        }
    }

    /// <summary>
    /// Runs from the app bar button; MudBlazor re-renders after the EventCallback, so the new Open
    /// value reaches the drawer.
    /// </summary>
    private void ToggleDrawer() {
        _drawerOpen = !_drawerOpen;
    }

    private void Logout() {
        // Full page navigation ensures the authentication cookie is cleared properly
        Nav.NavigateTo("/auth/logout", true);
    }
}
