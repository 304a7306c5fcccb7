using System.Net;
using System.Net.Http.Json;
using Bunit;
using DotNetWorkQueue.Dashboard.Ui.Services;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;

namespace DotNetWorkQueue.Dashboard.Ui.Tests;

/// <summary>
/// Answers the HTTP calls of the real DashboardApiClient from a table of "METHOD /path" routes and
/// records each call with its query and body.
/// </summary>
public class FakeApi : HttpMessageHandler
{
    private readonly Dictionary<string, Func<object?>> _routes = new();

    public List<string> Calls { get; } = new();
    public List<string> Bodies { get; } = new();

    public DashboardApiClient Client => new(new HttpClient(this) { BaseAddress = new Uri("http://api.test/") });

    /// <summary>
    /// The answer is serialized as JSON, or sent as the status when it is an HttpStatusCode; a
    /// Task&lt;object?&gt; answer is awaited first.
    /// </summary>
    public FakeApi On(string route, Func<object?> answer)
    {
        _routes[route] = answer;
        return this;
    }

    public FakeApi On(string route, object? answer) => On(route, () => answer);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Calls.Add($"{request.Method} {request.RequestUri!.PathAndQuery}");
        if (request.Content != null)
            Bodies.Add(await request.Content.ReadAsStringAsync(cancellationToken));
        if (!_routes.TryGetValue($"{request.Method} {request.RequestUri.AbsolutePath}", out var answer))
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        var value = answer();
        if (value is Task<object?> pending)
            value = await pending;
        return value is HttpStatusCode status
            ? new HttpResponseMessage(status)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(value) };
    }
}

/// <summary>A bUnit context with MudBlazor's services and the real client over a FakeApi.</summary>
public abstract class ComponentTest : BunitContext, IAsyncLifetime
{
    protected static readonly Guid QueueId = Guid.Parse("5e0b9c41-7a3d-4f2e-8b61-2c9d4e6f7a01");
    protected readonly FakeApi Api = new();

    protected ComponentTest()
    {
        Services.AddMudServices();
        Services.AddSingleton<IDashboardApiClient>(Api.Client);
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    // MudBlazor's services can only be disposed asynchronously.
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    protected ISnackbar Snackbar => Services.GetRequiredService<ISnackbar>();

    protected IEnumerable<string> SnackbarMessages => Snackbar.ShownSnackbars.Select(s => s.Message);

    protected static string QueueRoute(string rest, string method = "GET") => $"{method} /api/queues/{QueueId}/{rest}";

    protected static AngleSharp.Dom.IElement Button<T>(IRenderedComponent<T> cut, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.FindAll("button").First(b => b.TextContent.Trim() == text);

    protected static object Page(params object[] items) => PageOf(items.Length, items);

    /// <summary>One page of items out of totalCount, so that a tab with more than 25 shows its pagination.</summary>
    protected static object PageOf(int totalCount, params object[] items) => new { Items = items, TotalCount = totalCount };

    protected static void GoToPage<T>(IRenderedComponent<T> cut, int page) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.FindAll(".mud-pagination-item button").First(b => b.TextContent.Trim() == page.ToString()).Click();
}
