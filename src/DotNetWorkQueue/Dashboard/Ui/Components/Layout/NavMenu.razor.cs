namespace DotNetWorkQueue.Dashboard.Ui.Components.Layout;

/// <summary>
/// Side navigation with one entry, Connections, which links to the app root.
/// </summary>
public class NavMenu : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::MudBlazor.MudNavMenu>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<global::MudBlazor.MudNavLink>(2);
            // An empty Href resolves to the base URI. NavLinkMatch.All keeps the link from being
            // highlighted on every page below the root, because it matches only the exact URL.
            __builder2.AddComponentParameter(3, "Href", (object)"");
            __builder2.AddComponentParameter(4, "Match", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
            __builder2.AddComponentParameter(5, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(global::MudBlazor.Icons.Material.Filled.Dashboard));
            __builder2.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.AddMarkupContent(7, "\r\n        Connections\r\n    ");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
