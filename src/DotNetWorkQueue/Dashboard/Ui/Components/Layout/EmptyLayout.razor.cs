using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Layout;

/// <summary>
/// Bare layout with no app bar or drawer, but with the same theme and the same popover, dialog and
/// snackbar providers, so MudBlazor components still work on pages that use it.
/// </summary>
public class EmptyLayout : LayoutComponentBase
{
    private readonly MudTheme _theme;

    public EmptyLayout()
    {
        // Only a dark palette is set, because IsDarkMode is always passed as true below.
        _theme = new()
        {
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
        __builder.AddMarkupContent(9, "\r\n\r\n");
        // The wrapper reads the theme's CSS variables so the page body follows the dark palette,
        // and min-height keeps the background filling short pages.
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "mud-theme-dark");
        __builder.AddAttribute(12, "style", "background: var(--mud-palette-background); color: var(--mud-palette-text-primary); min-height: 100vh;");
        __builder.AddContent(13, Body);
        __builder.CloseElement();
    }
}
