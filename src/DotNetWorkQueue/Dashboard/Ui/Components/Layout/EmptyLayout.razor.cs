/*
 * Provides a bare dark-themed layout with no app bar or drawer. It renders the MudBlazor theme,
 * popover, dialog and snackbar providers, then wraps the routed page's Body in one full-height
 * div.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Layout;

public class EmptyLayout : LayoutComponentBase
{
    /// <summary>
    /// Built once per layout instance and passed to the theme provider on every render. Only a dark
    /// palette is set, which matches IsDarkMode being forced to true below.
    /// </summary>
    private readonly MudTheme _theme;

    public EmptyLayout()
    {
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
        builder.AddMarkupContent(9, "\r\n\r\n");
        // Takes its background and text colours from palette CSS variables. min-height 100vh keeps
        // that background covering the whole viewport when a page is short.
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mud-theme-dark");
        builder.AddAttribute(12, "style", "background: var(--mud-palette-background); color: var(--mud-palette-text-primary); min-height: 100vh;");
        builder.AddContent(13, Body);
        builder.CloseElement();
    }
}
