/*
 * Renders a fixed "Page Not Found" page with a title, a heading, a short message and a button back
 * to the root. It has no state, injected services or lifecycle code, so every render produces the
 * same tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Pages;

[Route("/not-found")]
public class NotFound : ComponentBase
{
    /// <summary>
    /// The sequence numbers are constants per call site, which the renderer uses to diff successive
    /// renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Not Found")));
        builder.CloseComponent();

        builder.OpenComponent<MudContainer>(4);
        builder.AddComponentParameter(5, "MaxWidth", MaxWidth.Small);
        builder.AddComponentParameter(6, "Class", "mt-8");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudText>(8);
            container.AddComponentParameter(9, "Typo", Typo.h4);
            container.AddComponentParameter(10, "Class", "mb-4");
            container.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, "Page Not Found")));
            container.CloseComponent();

            container.OpenComponent<MudText>(14);
            container.AddComponentParameter(15, "Typo", Typo.body1);
            container.AddComponentParameter(16, "Class", "mb-4");
            container.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, "The page you requested could not be found.")));
            container.CloseComponent();

            container.OpenComponent<MudButton>(20);
            container.AddComponentParameter(21, "Variant", Variant.Filled);
            container.AddComponentParameter(22, "Color", Color.Primary);
            // Href makes the button act as a link, so the browser navigates to "/", the route
            // served by the Home page, without any NavigationManager call.
            container.AddComponentParameter(23, "Href", "/");
            container.AddAttribute(24, "ChildContent", (RenderFragment)(button => button.AddContent(25, "Go Home")));
            container.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
