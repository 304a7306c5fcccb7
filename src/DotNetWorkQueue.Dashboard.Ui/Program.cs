/*
 * Starts the dashboard web app: interactive server-rendered Razor components with MudBlazor, a
 * typed HttpClient behind IDashboardApiClient, and an optional cookie login. The DashboardAuth
 * section is bound once, before Build, into a single DashboardAuthConfig. The login endpoint
 * captures that object, and it is also registered as a singleton for the components. A form post
 * to /auth/login sets the cookie and redirects to / when it succeeds; when it is refused, it goes
 * back to /login with error=1.
 */
using System.Security.Claims;
using DotNetWorkQueue.Dashboard.Ui.Components;
using DotNetWorkQueue.Dashboard.Ui.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using MudBlazor.Services;

var builder = WebApplication.CreateBuilder(args);
// Serves the packages' static files (MudBlazor's) from a build in every environment, not only in
// Development.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddMudServices();
// The setting is read when a client is configured rather than at start, so a missing
// Dashboard:ApiBaseUrl only throws, from new Uri, when a DashboardApiClient is first created.
builder.Services.AddHttpClient<IDashboardApiClient, DashboardApiClient>(client =>
    client.BaseAddress = new Uri(builder.Configuration["Dashboard:ApiBaseUrl"]!));

// With no DashboardAuth section, Get returns null and an empty config is used, which leaves
// IsEnabled false.
var authConfig = builder.Configuration.GetSection("DashboardAuth").Get<DashboardAuthConfig>() ?? new DashboardAuthConfig();
builder.Services.AddSingleton(authConfig);
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();

var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error", createScopeForErrors: true);
}
app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
app.UseAntiforgery();

app.UseStaticFiles();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

// The login form posts here through the page script dashboardSubmitLogin, so that the browser
// takes the sign-in cookie from this answer.
app.MapPost("/auth/login", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    // With the login off, every post is refused, so no cookie can ever be issued; with it on, both
    // form fields must equal the configured pair.
    if (!authConfig.IsEnabled || form["username"] != authConfig.Username || form["password"] != authConfig.Password)
        return Results.Redirect("/login?error=1");

    var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, authConfig.Username!)], CookieAuthenticationDefaults.AuthenticationScheme);
    await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
    return Results.Redirect("/");
});

app.MapGet("/auth/logout", async (HttpContext context) =>
{
    await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    return Results.Redirect("/login");
});

app.Run();
