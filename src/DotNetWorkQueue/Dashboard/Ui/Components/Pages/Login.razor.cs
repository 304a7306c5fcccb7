/*
 * Renders a centred sign-in form, with username and password fields and a button, inside the empty
 * layout. At startup it forces a full reload to the root when authentication is disabled. It also
 * shows an invalid-credentials alert when the query string contains an "error" key. Submitting, by
 * button or by Enter in either field, passes the path "/auth/login" and the raw credentials to the
 * JavaScript function "dashboardSubmitLogin". The component itself neither checks the credentials
 * nor reads any result.
 */
using DotNetWorkQueue.Dashboard.Ui.Components.Layout;
using DotNetWorkQueue.Dashboard.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Pages;

[Layout(typeof(EmptyLayout))]
[Route("/login")]
public class Login : ComponentBase
{
    [Inject] private DashboardAuthConfig AuthConfig { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Kept in sync by the fields' ValueChanged callbacks and read by Submit.
    /// </summary>
    private string _username = "";
    private string _password = "";
    /// <summary>
    /// Set only from the query string in OnInitialized and never cleared here.
    /// </summary>
    private bool _error;
    /// <summary>
    /// Becomes true on the first accepted submit and is never reset in this component. From then on
    /// the button stays disabled and reads "Signing in...".
    /// </summary>
    private bool _submitting;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "MaxWidth", MaxWidth.ExtraSmall);
        builder.AddComponentParameter(2, "Class", "d-flex align-center justify-center");
        builder.AddComponentParameter(3, "Style", "height: 100vh;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudPaper>(5);
            container.AddComponentParameter(6, "Class", "pa-8");
            container.AddComponentParameter(7, "Elevation", 4);
            container.AddComponentParameter(8, "Style", "width: 100%;");
            container.AddAttribute(9, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(10);
                paper.AddComponentParameter(11, "AlignItems", AlignItems.Center);
                paper.AddComponentParameter(12, "Class", "mb-4");
                paper.AddAttribute(13, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudIcon>(14);
                    stack.AddComponentParameter(15, "Icon", Icons.Material.Filled.Dashboard);
                    stack.AddComponentParameter(16, "Size", Size.Large);
                    stack.AddComponentParameter(17, "Color", Color.Primary);
                    stack.CloseComponent();

                    stack.OpenComponent<MudText>(19);
                    stack.AddComponentParameter(20, "Typo", Typo.h5);
                    stack.AddAttribute(21, "ChildContent", (RenderFragment)(title => title.AddContent(22, "Dashboard Login")));
                    stack.CloseComponent();
                }));
                paper.CloseComponent();

                // Shown only when the page was opened with an "error" query key.
                if (_error)
                {
                    paper.OpenComponent<MudAlert>(23);
                    paper.AddComponentParameter(24, "Severity", Severity.Error);
                    paper.AddComponentParameter(25, "Class", "mb-4");
                    paper.AddComponentParameter(26, "Dense", true);
                    paper.AddAttribute(27, "ChildContent", (RenderFragment)(alert => alert.AddContent(28, "Invalid username or password.")));
                    paper.CloseComponent();
                }

                paper.OpenComponent<MudTextField<string>>(29);
                paper.AddComponentParameter(30, "Label", "Username");
                paper.AddComponentParameter(31, "Variant", Variant.Outlined);
                paper.AddComponentParameter(32, "Class", "mb-3");
                // Immediate updates the value as the user types rather than on blur, so
                // `_username` is up to date when Enter calls Submit.
                paper.AddComponentParameter(33, "Immediate", true);
                paper.AddComponentParameter(34, "Adornment", Adornment.Start);
                paper.AddComponentParameter(35, "AdornmentIcon", Icons.Material.Filled.Person);
                paper.AddComponentParameter(36, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
                paper.AddComponentParameter(37, "Value", _username);
                paper.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _username = value));
                paper.CloseComponent();

                paper.OpenComponent<MudTextField<string>>(40);
                paper.AddComponentParameter(41, "Label", "Password");
                paper.AddComponentParameter(42, "Variant", Variant.Outlined);
                // Masks the typed password. Like the username field, it is Immediate so Enter
                // submits the current text.
                paper.AddComponentParameter(43, "InputType", InputType.Password);
                paper.AddComponentParameter(44, "Class", "mb-4");
                paper.AddComponentParameter(45, "Immediate", true);
                paper.AddComponentParameter(46, "Adornment", Adornment.Start);
                paper.AddComponentParameter(47, "AdornmentIcon", Icons.Material.Filled.Lock);
                paper.AddComponentParameter(48, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
                paper.AddComponentParameter(49, "Value", _password);
                paper.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _password = value));
                paper.CloseComponent();

                paper.OpenComponent<MudButton>(52);
                paper.AddComponentParameter(53, "Variant", Variant.Filled);
                paper.AddComponentParameter(54, "Color", Color.Primary);
                paper.AddComponentParameter(55, "FullWidth", true);
                paper.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
                // Disabling the button stops repeat clicks. Submit also checks `_submitting`,
                // which covers repeated Enter presses that never touch the button.
                paper.AddComponentParameter(57, "Disabled", _submitting);
                paper.AddAttribute(58, "ChildContent", (RenderFragment)(button => button.AddContent(59, _submitting ? "Signing in..." : "Sign In")));
                paper.CloseComponent();
            }));
            container.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// NavigateTo with forceLoad true requests a full browser load of the root. The method does not
    /// return after it, so the query is still parsed.
    /// </summary>
    protected override void OnInitialized()
    {
        if (!AuthConfig.IsEnabled)
            Nav.NavigateTo("/", true);

        var uri = Nav.ToAbsoluteUri(Nav.Uri);
        // Only the presence of the key matters, not its value. For example, "/login?error=1" and
        // "/login?error=x" both set `_error`.
        var query = QueryHelpers.ParseQuery(uri.Query);

        if (query.ContainsKey("error"))
            _error = true;
    }

    /// <summary>
    /// Any key other than Enter is ignored.
    /// </summary>
    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
            await Submit();
    }

    private async Task Submit()
    {
        // Blank or whitespace-only input is ignored silently, with no message and no change to the
        // button, as is Enter while a sign-in is already being posted.
        if (_submitting || string.IsNullOrWhiteSpace(_username) || string.IsNullOrWhiteSpace(_password))
            return;
        _submitting = true;
        // `_submitting` is set before awaiting the JavaScript call, so a second Enter or click
        // during the call returns at the guard above. Nothing runs after the call completes.
        await JS.InvokeVoidAsync("dashboardSubmitLogin", "/auth/login", _username, _password);
    }
}
