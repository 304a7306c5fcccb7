/*
 * Builds the drawer's navigation menu, which holds a single link labelled Connections pointing at
 * the application's base address.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Layout;

public class NavMenu : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudNavMenu>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(menu => {
            menu.OpenComponent<MudNavLink>(2);
            menu.AddComponentParameter(3, "Href", "");
            // The empty Href resolves to the base URI. NavLinkMatch.All marks the link active only
            // on that exact address, not on every page beneath it.
            menu.AddComponentParameter(4, "Match", NavLinkMatch.All);
            menu.AddComponentParameter(5, "Icon", Icons.Material.Filled.Dashboard);
            menu.AddAttribute(6, "ChildContent", (RenderFragment)(link => {
                link.AddMarkupContent(7, "\r\n        Connections\r\n    ");
            }
            ));
            menu.CloseComponent();
        }
        ));
        builder.CloseComponent();
    }
}
