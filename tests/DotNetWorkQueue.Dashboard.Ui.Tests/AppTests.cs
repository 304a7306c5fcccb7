/*
 * Tests the dashboard at two levels. AppTests boots the real start-up through
 * WebApplicationFactory and checks the login and logout endpoints, the page routes and the scripts
 * over HTTP. MainLayoutTests and LoginTests render components with bUnit on the services that
 * ComponentTest registers. A test switches the login on by supplying DashboardAuth settings,
 * either as host settings or as a DashboardAuthConfig singleton registered before rendering.
 * Redirects are left unfollowed wherever a test reads the Location and Set-Cookie headers of the
 * first answer.
 */
using System.Net;
using Bunit;
using DotNetWorkQueue.Dashboard.Ui.Components.Layout;
using DotNetWorkQueue.Dashboard.Ui.Components.Pages;
using DotNetWorkQueue.Dashboard.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace DotNetWorkQueue.Dashboard.Ui.Tests;

/// <summary>The app's own endpoints, through the real start-up.</summary>
public class AppTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// WithWebHostBuilder makes a separate host with these settings, so the login is on only for
    /// this client and the shared fixture stays with the login off.
    /// </summary>
    private HttpClient ClientWithLogin() => factory
        .WithWebHostBuilder(b => b.UseSetting("DashboardAuth:Username", "admin").UseSetting("DashboardAuth:Password", "secret"))
        .CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    private static Task<HttpResponseMessage> PostLogin(HttpClient client, string password) =>
        client.PostAsync("/auth/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "admin", ["password"] = password }));

    [Fact]
    public async Task Login_RightCredentialsGiveTheCookie_WrongOnesComeBackWithError()
    {
        var client = ClientWithLogin();

        // A wrong password must redirect with error=1 and set no cookie.
        var wrong = await PostLogin(client, "nope");
        Assert.Equal("/login?error=1", wrong.Headers.Location?.OriginalString);
        Assert.False(wrong.Headers.Contains("Set-Cookie"));

        var right = await PostLogin(client, "secret");
        Assert.Equal("/", right.Headers.Location?.OriginalString);
        Assert.Contains(right.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Cookies="));
    }

    [Fact]
    public async Task Logout_ClearsTheCookie_AndGoesToLogin()
    {
        // The client carries no cookie, yet sign-out still answers with a header that expires the
        // cookie at the Unix epoch.
        var response = await ClientWithLogin().GetAsync("/auth/logout");

        Assert.Equal("/login", response.Headers.Location?.OriginalString);
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Cookies=;") && c.Contains("expires=Thu, 01 Jan 1970"));
    }

    [Fact]
    public async Task Login_WithLoginOff_RefusesEveryCredential_AndTheLoginPageGoesHome()
    {
        // The default factory has no DashboardAuth settings, so the login is off and even an empty
        // form is refused.
        var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        Assert.Equal("/login?error=1", (await client.PostAsync("/auth/login", new FormUrlEncodedContent(new Dictionary<string, string>()))).Headers.Location?.OriginalString);
        var loginPage = await client.GetAsync("/login");
        Assert.Equal(HttpStatusCode.Redirect, loginPage.StatusCode);
        // AbsolutePath works only on an absolute Location, so this assertion also expects the
        // page's redirect to be absolute, unlike the endpoint redirects compared above as written.
        Assert.Equal("/", loginPage.Headers.Location?.AbsolutePath);
    }

    [Fact]
    public async Task Root_ServesHomeInsideMainLayout()
    {
        // This client follows redirects, so it checks the markup of the page finally served at /.
        var page = await factory.CreateClient().GetStringAsync("/");

        Assert.Contains("DotNetWorkQueue Dashboard", page);
        Assert.Contains("<title>Dashboard - Connections</title>", page);
        Assert.Contains("components-reconnect-modal", page);
    }

    [Fact]
    public async Task UnknownAddress_ShowsNotFound_AndErrorPageShowsTheRequestId()
    {
        var client = factory.CreateClient();

        // UseStatusCodePagesWithReExecute re-runs /not-found for an unknown path, yet the 404
        // status is kept.
        var missing = await client.GetAsync("/no-such-page");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("Page Not Found", await missing.Content.ReadAsStringAsync());
        Assert.Contains("Request ID:", await client.GetStringAsync("/Error"));
    }

    [Fact]
    public async Task PageScripts_AreServed()
    {
        var client = factory.CreateClient();

        // Both scripts must be reachable at these paths, since the login form and the reconnect
        // modal depend on them.
        Assert.Contains("dashboardSubmitLogin", await client.GetStringAsync("/login.js"));
        Assert.Contains("components-reconnect-state-changed", await client.GetStringAsync("/Components/Layout/ReconnectModal.razor.js"));
    }
}

public class MainLayoutTests : ComponentTest
{
    /// <summary>
    /// The config is registered before Render because the layout reads it from services. Without a
    /// user, bUnit's authorization state stays anonymous. The Body fragment gives each test the
    /// marker "page body" to look for.
    /// </summary>
    private IRenderedComponent<MainLayout> RenderLayout(bool loginOn, string? user = null)
    {
        Services.AddSingleton(loginOn ? new DashboardAuthConfig { Username = "admin", Password = "secret" } : new DashboardAuthConfig());
        var auth = AddAuthorization();
        if (user != null)
            auth.SetAuthorized(user);
        return Render<MainLayout>(p => p.Add(l => l.Body, b => b.AddContent(0, "page body")));
    }

    [Fact]
    public void WithLoginOn_AnAnonymousUserIsSentToLogin_AndSeesNoPage()
    {
        var layout = RenderLayout(loginOn: true);

        Assert.DoesNotContain("page body", layout.Markup);
        // bUnit's NavigationManager records the redirect in its Uri without loading anything.
        Assert.EndsWith("/login", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public void WithLoginOn_ASignedInUserSeesThePage_AndSignOutGoesToLogout()
    {
        var layout = RenderLayout(loginOn: true, user: "admin");

        Assert.Contains("page body", layout.Markup);
        layout.Find("button[title='Sign out']").Click();
        Assert.EndsWith("/auth/logout", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public void WithLoginOff_ThePageRendersWithoutSignOut()
    {
        var layout = RenderLayout(loginOn: false);

        Assert.Contains("page body", layout.Markup);
        Assert.Contains("DotNetWorkQueue Dashboard", layout.Markup);
        Assert.Empty(layout.FindAll("button[title='Sign out']"));
        // Clicking the header button twice must flip the drawer and then restore it, whatever its
        // starting state.
        bool DrawerOpen() => layout.Find(".mud-drawer").ClassList.Contains("mud-drawer--open");
        var wasOpen = DrawerOpen();
        layout.Find("header button").Click();
        Assert.NotEqual(wasOpen, DrawerOpen());
        layout.Find("header button").Click();
        Assert.Equal(wasOpen, DrawerOpen());
        // The address is still bUnit's starting one, so toggling the drawer navigated nowhere.
        Assert.Equal("http://localhost/", Services.GetRequiredService<NavigationManager>().Uri);
    }
}

public class LoginTests : ComponentTest
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with the login on.
    /// </summary>
    public LoginTests() => Services.AddSingleton(new DashboardAuthConfig { Username = "admin", Password = "secret" });

    [Fact]
    public void Submit_PostsThroughThePageScript_AndBlankFieldsDoNothing()
    {
        var login = Render<Login>();

        // With both fields blank, Sign In must not call the page script at all.
        Button(login, "Sign In").Click();
        Assert.Empty(JSInterop.Invocations["dashboardSubmitLogin"]);

        var fields = login.FindAll("input");
        fields[0].Input("admin");
        fields[1].Input("secret");
        Button(login, "Sign In").Click();

        // The script receives the endpoint, the user name and the password, in that order.
        Assert.Equal(new object?[] { "/auth/login", "admin", "secret" }, JSInterop.Invocations["dashboardSubmitLogin"].Single().Arguments);
        Assert.Contains("Signing in...", login.Markup);
    }

    [Fact]
    public void AFailedSignIn_ShowsTheError()
    {
        // Navigating before Render lets the page read error=1 from the address it starts with.
        Services.GetRequiredService<NavigationManager>().NavigateTo("/login?error=1");

        Assert.Contains("Invalid username or password.", Render<Login>().Markup);
    }
}
