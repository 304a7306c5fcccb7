/*
 * Exercises the dashboard's Home, ConnectionDetail and QueueDetail pages with bUnit, after
 * registering canned API answers through Api.On for each route a page requests. Each test
 * registers its routes first, then renders the page, then checks the text of cards, alerts and
 * tables, and the URI the NavigationManager ends on after a click. Pages load asynchronously, so
 * checks that depend on a finished request go through WaitForAssertion. RenderQueuePage shares one
 * setup for the queue tests: the ReadOnly configuration, four queue routes, and a
 * MudPopoverProvider rendered ahead of QueueDetail.
 */
using System.Net;
using Bunit;
using DotNetWorkQueue.Dashboard.Ui.Components.Pages;
using DotNetWorkQueue.Dashboard.Ui.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Tests;

public class PageTests : ComponentTest
{
    /// <summary>
    /// Fixed id, so the routes and the expected navigation URI can be built before anything
    /// renders.
    /// </summary>
    private static readonly Guid ConnectionId = Guid.Parse("8f1c2a10-4b7e-4c55-9d2a-1a0e5b7c3d01");

    [Fact]
    public void Home_ShowsACardPerConnection_AndOpensIt()
    {
        // The counts 1 and 0 cover both the singular "queue" label and the plural "queues" label.
        Api.On("GET /api/connections", new[]
        {
            new { Id = ConnectionId, DisplayName = "Orders", QueueCount = 1 },
            new { Id = Guid.NewGuid(), DisplayName = "Archive", QueueCount = 0 }
        });

        var home = Render<Home>();

        var cards = home.FindAll(".mud-card");
        Assert.Equal(2, cards.Count);
        Assert.Contains("Orders", cards[0].TextContent);
        Assert.Contains("1 queue", cards[0].TextContent);
        // "1 queue" is also a substring of "1 queues", so this negative check is what actually
        // proves the singular form.
        Assert.DoesNotContain("1 queues", cards[0].TextContent);
        Assert.Contains("0 queues", cards[1].TextContent);

        cards[0].Click();
        Assert.EndsWith($"/connections/{ConnectionId}", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public void Home_WhenTheApiFails_ShowsTheErrorWithRetry()
    {
        var fail = true;
        // The lambda is evaluated on each request and reads the captured flag, so the first load
        // gets a 500 and the retry gets one connection with 2 queues.
        Api.On("GET /api/connections", () => fail ? HttpStatusCode.InternalServerError : new[] { new { Id = ConnectionId, DisplayName = "Orders", QueueCount = 2 } });

        var home = Render<Home>();

        Assert.Contains("Failed to load connections: ", home.Find(".mud-alert").TextContent);
        fail = false;
        // Find returns the first matching element; the retry button is expected to be the first
        // button on the error view.
        home.Find("button").Click();
        home.WaitForAssertion(() => Assert.Contains("2 queues", home.Find(".mud-card").TextContent));
    }

    [Fact]
    public void ConnectionDetail_ShowsNameQueuesConsumerCountsAndJobs()
    {
        var ordersQueue = Guid.NewGuid();
        // Consumer counts are keyed by queue id and only the orders queue has an entry, so the
        // audit card must show no consumer text at all.
        Api.On("GET /api/connections", new[] { new { Id = ConnectionId, DisplayName = "Orders (SQL Server)", QueueCount = 2 } })
            .On($"GET /api/connections/{ConnectionId}/queues", new[] { new { Id = ordersQueue, QueueName = "orders" }, new { Id = Guid.NewGuid(), QueueName = "audit" } })
            .On($"GET /api/connections/{ConnectionId}/jobs", new[] { new { JobName = "nightly-cleanup", JobEventTime = DateTimeOffset.Now } })
            .On("GET /api/consumers/counts", new Dictionary<Guid, int> { [ordersQueue] = 2 });

        var page = Render<ConnectionDetail>(p => p.Add(c => c.ConnectionId, ConnectionId));

        page.WaitForAssertion(() => Assert.Contains("Orders (SQL Server)", page.Find(".mud-breadcrumbs").TextContent));
        var cards = page.FindAll(".mud-card");
        Assert.Contains("2 consumers", cards[0].TextContent);
        Assert.DoesNotContain("consumer", cards[1].TextContent);
        Assert.Contains("nightly-cleanup", page.Find("table").TextContent);

        cards[0].Click();
        // The display name is URL-encoded into the query, with spaces as %20 and the parentheses
        // as %28 and %29, followed by the connection id and the queue name.
        Assert.Contains($"/queues/{ordersQueue}?conn=Orders%20%28SQL%20Server%29&connId={ConnectionId}&queue=orders",
            Services.GetRequiredService<NavigationManager>().Uri);
    }

    private IRenderedComponent<QueueDetail> RenderQueuePage(bool readOnly = false)
    {
        // bool.ToString gives "True" or "False" for Dashboard:ReadOnly.
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Dashboard:ReadOnly"] = readOnly.ToString() }).Build());
        // Status counts are keyed by status number: 5 messages in status 0 and 1 in status 2,
        // which the page shows as the chip "Error: 1".
        Api.On(QueueRoute("status"), new Dictionary<int, long> { [0] = 5, [2] = 1 })
            .On(QueueRoute("features"), new { EnableDelayedProcessing = true })
            .On(QueueRoute("messages"), Page(new { QueueId = "1001", Status = 0 }))
            .On(QueueRoute("errors"), Page(new { QueueId = "1004", LastException = "timeout" }));
        // MudBlazor popovers, such as the select menus inside the tabs, need a MudPopoverProvider
        // rendered in the same context.
        Render<MudPopoverProvider>();
        return Render<QueueDetail>(p => p.Add(q => q.QueueId, QueueId));
    }

    [Fact]
    public void QueuePage_SummaryClickFiltersMessages()
    {
        var page = RenderQueuePage();
        page.WaitForAssertion(() => Assert.Contains("Error: 1", page.Markup));
        // The features answer enables delayed processing, and with that the messages table is
        // expected to show a Scheduled column.
        Assert.Contains("Scheduled", page.Find("thead").TextContent);

        page.FindAll(".mud-chip").Single(c => c.TextContent.Contains("Error: 1")).Click();

        // Clicking the chip must reload messages with status=2 as the last query parameter and set
        // the MessagesTab filter to 2.
        page.WaitForAssertion(() => Assert.EndsWith("status=2", Api.Calls.Last(c => c.Contains("/messages"))));
        Assert.Equal(2, page.FindComponent<MessagesTab>().Instance.StatusFilter);
    }

    [Fact]
    public void QueuePage_ReadOnlyHidesTheActions()
    {
        var page = RenderQueuePage(readOnly: true);
        // Index 1 is the errors tab, whose row actions are the ones checked below.
        page.FindAll(".mud-tab")[1].Click();

        page.WaitForAssertion(() => Assert.Contains("timeout", page.Markup));
        Assert.True(page.FindComponent<ErrorsTab>().Instance.ReadOnly);
        Assert.DoesNotContain(page.FindAll("button"), b => b.TextContent.Contains("Requeue") || b.TextContent.Contains("Delete"));
    }
}
