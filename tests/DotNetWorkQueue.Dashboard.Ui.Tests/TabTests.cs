/*
 * Tests the queue tab components and the message detail drawer with bUnit, rendering each one
 * directly with its QueueId, Api.Client and, where needed, Snackbar and OnDataChanged parameters.
 * Canned answers are registered per route and HTTP method through Api.On. A lambda answer is
 * evaluated on every call, which lets a test switch responses, return an error status, throw
 * HttpRequestException, or hold the answer back on a TaskCompletionSource. Assertions read the
 * calls recorded in Api.Calls as "METHOD path?query" strings, the request bodies in Api.Bodies,
 * and the text collected in SnackbarMessages. Across the tabs, the rules checked are that
 * destructive actions send nothing until a second confirming click, that bulk actions reload from
 * pageIndex=0, and that failures are reported instead of crashing the component.
 */
using System.Net;
using System.Text.Json;
using Bunit;
using Bunit.Extensions.WaitForHelpers;
using DotNetWorkQueue.Dashboard.Ui.Components.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Tests;

public class TabTests : ComponentTest
{
    [Fact]
    public void Messages_StatusFilterReloadsThatStatus_AndPagesFromZero()
    {
        // Api.Calls.Last() is the request being answered, so a status=2 request gets one error
        // row, and any other request gets 30 rows, which is two pages at size 25.
        Api.On(QueueRoute("messages"), () => Api.Calls.Last().Contains("status=2")
            ? Page(new { QueueId = "1004", Status = 2 })
            : PageOf(30, new { QueueId = "1001", Status = 0 }));
        Render<MudPopoverProvider>();
        var tab = Render<MessagesTab>(p => p.Add(t => t.QueueId, QueueId).Add(t => t.Api, Api.Client));

        Assert.Equal($"GET /api/queues/{QueueId}/messages?pageIndex=0&pageSize=25", Api.Calls.Single());
        // Page 2 of the pager maps to pageIndex=1, as the next check shows.
        GoToPage(tab, 2);
        tab.WaitForAssertion(() => Assert.Contains("pageIndex=1&", Api.Calls.Last()));

        // Fires the select's ValueChanged with status 2 on the renderer's dispatcher, the same as
        // a user picking that option.
        tab.InvokeAsync(() => tab.FindComponent<MudSelect<int?>>().Instance.ValueChanged.InvokeAsync(2));

        tab.WaitForAssertion(() => Assert.Contains("1004", tab.Find("tbody").TextContent));
        // Changing the filter resets paging to pageIndex 0 and appends status at the end of the
        // query.
        Assert.EndsWith("pageIndex=0&pageSize=25&status=2", Api.Calls.Last());
        Assert.Contains("Error", tab.Find("tbody").TextContent);
    }

    private IRenderedComponent<ErrorsTab> RenderErrors(Action? onDataChanged = null, int totalCount = 1)
    {
        // totalCount sets the total the paged answer reports; 30 gives the tab a second page to
        // move to.
        Api.On(QueueRoute("errors"), PageOf(totalCount, new { QueueId = "1004", LastException = "timeout" }));
        return Render<ErrorsTab>(p => p.Add(t => t.QueueId, QueueId).Add(t => t.Api, Api.Client).Add(t => t.Snackbar, Snackbar)
            .Add(t => t.OnDataChanged, onDataChanged ?? (() => { })));
    }

    [Fact]
    public void Errors_DeleteNeedsTwoClicks_AndRequeueAllReportsTheApisCount()
    {
        var changes = 0;
        Api.On(QueueRoute("messages/1004", "DELETE"), HttpStatusCode.OK)
            .On(QueueRoute("errors/requeue", "POST"), new { Count = 3 });
        var tab = RenderErrors(() => changes++);

        Button(tab, "Delete").Click();
        // The first Delete click only arms the confirmation and relabels the button to "Confirm?".
        Assert.DoesNotContain(Api.Calls, c => c.StartsWith("DELETE"));
        Button(tab, "Confirm?").Click();
        tab.WaitForAssertion(() => Assert.Contains("Message deleted.", SnackbarMessages));
        Assert.Contains($"DELETE /api/queues/{QueueId}/messages/1004", Api.Calls);

        Button(tab, "Requeue All").Click();
        Button(tab, "Click Again to Confirm").Click();
        tab.WaitForAssertion(() => Assert.Contains("Requeued 3 error(s).", SnackbarMessages));
        // OnDataChanged must fire once per successful action: once for the delete and once for
        // requeue all.
        Assert.Equal(2, changes);
    }

    [Fact]
    public void Errors_BulkActionsReloadFromTheFirstPage()
    {
        Api.On(QueueRoute("errors", "DELETE"), new { Deleted = 30 })
            .On(QueueRoute("errors/requeue", "POST"), new { Count = 30 });
        var tab = RenderErrors(totalCount: 30);

        // Each bulk action starts from page 2, so a reload request containing pageIndex=0 proves
        // the reset.
        foreach (var action in new[] { "Delete All", "Requeue All" })
        {
            GoToPage(tab, 2);
            tab.WaitForAssertion(() => Assert.Contains("pageIndex=1&", Api.Calls.Last()));
            Button(tab, action).Click();
            Button(tab, "Click Again to Confirm").Click();
            tab.WaitForAssertion(() => Assert.Contains("pageIndex=0&", Api.Calls.Last()));
        }
    }

    [Fact]
    public void Errors_ARefusedOrFailedActionIsReported()
    {
        var requeues = 0;
        // The post-increment compares before counting, so the first call gets 409 Conflict
        // (reported as "Failed to requeue.") and the second throws, which is reported as "Failed:
        // " plus the exception message.
        Api.On(QueueRoute("messages/1004/requeue", "POST"), () => requeues++ == 0 ? HttpStatusCode.Conflict : throw new HttpRequestException("API down"))
            .On(QueueRoute("messages/1004", "DELETE"), () => throw new HttpRequestException("Connection reset"))
            .On(QueueRoute("errors", "DELETE"), HttpStatusCode.InternalServerError);
        var tab = RenderErrors();

        Button(tab, "Requeue").Click();
        tab.WaitForAssertion(() => Assert.Contains("Failed to requeue.", SnackbarMessages));
        Button(tab, "Requeue").Click();
        tab.WaitForAssertion(() => Assert.Contains("Failed: API down", SnackbarMessages));
        Button(tab, "Delete").Click();
        Button(tab, "Confirm?").Click();
        tab.WaitForAssertion(() => Assert.Contains("Failed: Connection reset", SnackbarMessages));

        Button(tab, "Delete All").Click();
        Button(tab, "Click Again to Confirm").Click();
        tab.WaitForAssertion(() => Assert.Contains(SnackbarMessages, m => m.StartsWith("Failed: ")));
        // After the failed Delete All, the button is shown again in its unarmed state.
        Assert.Contains("Delete All", tab.Markup);
    }

    [Fact]
    public void History_PurgeNeedsTwoClicks_AndReloads()
    {
        Render<MudPopoverProvider>();
        // 30 rows, so the pager can move to page 2 before the purge.
        Api.On(QueueRoute("history"), PageOf(30, new { QueueId = "901", Status = 3, StatusName = "Error", ExceptionText = "boom at Handler" }))
            .On(QueueRoute("history", "DELETE"), new { Deleted = 4 });
        var tab = Render<HistoryTab>(p => p.Add(t => t.QueueId, QueueId).Add(t => t.Api, Api.Client).Add(t => t.Snackbar, Snackbar));
        Assert.Contains("boom at Handler", tab.Find("tbody").TextContent);
        GoToPage(tab, 2);

        Button(tab, "Purge History").Click();
        Assert.DoesNotContain(Api.Calls, c => c.StartsWith("DELETE"));
        Button(tab, "Click Again to Confirm").Click();

        tab.WaitForAssertion(() => Assert.Contains("Purged 4 record(s).", SnackbarMessages));
        // The purge request sends olderThanDays=30.
        Assert.Contains($"DELETE /api/queues/{QueueId}/history?olderThanDays=30", Api.Calls);
        // There are three GETs: the first load, page 2, and the reload after the purge, which
        // returns to pageIndex 0.
        Assert.Equal(3, Api.Calls.Count(c => c.StartsWith("GET")));
        Assert.Contains("pageIndex=0&", Api.Calls.Last());
    }

    [Fact]
    public void Stale_ResetSendsTheMessage_AndTellsThePage()
    {
        var changes = 0;
        // The single reset succeeds only while changes is 0; once OnDataChanged has fired, the
        // next reset throws.
        Api.On(QueueRoute("stale"), PageOf(30, new { QueueId = "1009", Status = 1, HeartBeat = DateTimeOffset.Now.AddMinutes(-15) }))
            .On(QueueRoute("messages/1009/reset", "POST"), () => changes == 0 ? HttpStatusCode.OK : throw new HttpRequestException("API down"))
            .On(QueueRoute("stale/reset", "POST"), new { Count = 30 });
        var tab = Render<StaleTab>(p => p.Add(t => t.QueueId, QueueId).Add(t => t.Api, Api.Client).Add(t => t.Snackbar, Snackbar)
            .Add(t => t.OnDataChanged, () => changes++));
        // The stale query puts thresholdSeconds=60 ahead of the paging parameters.
        Assert.Equal($"GET /api/queues/{QueueId}/stale?thresholdSeconds=60&pageIndex=0&pageSize=25", Api.Calls.Single());

        Button(tab, "Reset").Click();

        tab.WaitForAssertion(() => Assert.Contains("Message reset.", SnackbarMessages));
        Assert.Contains($"POST /api/queues/{QueueId}/messages/1009/reset", Api.Calls);
        Assert.Equal(1, changes);

        Button(tab, "Reset").Click();
        tab.WaitForAssertion(() => Assert.Contains("Failed: API down", SnackbarMessages));

        GoToPage(tab, 2);
        Button(tab, "Reset All").Click();
        Button(tab, "Click Again to Confirm").Click();
        tab.WaitForAssertion(() => Assert.Contains("Reset 30 stale message(s).", SnackbarMessages));
        Assert.Contains("pageIndex=0&", Api.Calls.Last());
    }

    [Fact]
    public void Consumers_ListsEachConsumer_ByNameOrShortId()
    {
        // A fixed id, so its first eight characters can be checked as the short name shown for a
        // consumer with no FriendlyName.
        var unnamed = Guid.Parse("3f2a9c1e-0000-4000-8000-000000000001");
        Api.On(QueueRoute("consumers"), new object[]
        {
            new { ConsumerId = Guid.NewGuid(), FriendlyName = "order-worker", MachineName = "APP-01", ProcessId = 4120, MessagesProcessed = 1234567, RegisteredAt = DateTimeOffset.Now.AddHours(-26) },
            new { ConsumerId = unnamed, MachineName = "APP-02", ProcessId = 5872, RegisteredAt = DateTimeOffset.Now.AddMinutes(-90) }
        });

        var tab = Render<ConsumersTab>(p => p.Add(t => t.QueueId, QueueId).Add(t => t.Api, Api.Client));

        var rows = tab.FindAll("tbody tr");
        Assert.Equal(2, rows.Count);
        Assert.Contains("order-worker", rows[0].TextContent);
        // Registered 26 hours ago renders as "1d 2h", and 90 minutes ago as "1h 30m".
        Assert.Contains("1d 2h", rows[0].TextContent);
        Assert.Contains("3f2a9c1e", rows[1].TextContent);
        Assert.Contains("1h 30m", rows[1].TextContent);
    }

    [Fact]
    public void Drawer_SaveSendsTheEditedBody_AndIgnoresABlankOne()
    {
        Api.On(QueueRoute("messages/1001"), new { QueueId = "1001", Status = 0 })
            .On(QueueRoute("messages/1001/body"), new { Body = "{\"a\":1}", TypeName = "Shop.OrderPlaced" })
            .On(QueueRoute("messages/1001/body", "PUT"), HttpStatusCode.OK);
        var drawer = Render<MessageDetailDrawer>(p => p.Add(d => d.QueueId, QueueId).Add(d => d.MessageId, "1001").Add(d => d.Open, true)
            .Add(d => d.Api, Api.Client).Add(d => d.Snackbar, Snackbar));
        drawer.WaitForAssertion(() => Assert.Contains("Type: Shop.OrderPlaced", drawer.Markup));

        Button(drawer, "Edit Body").Click();
        // A whitespace-only body must be refused without sending a PUT.
        drawer.Find("textarea").Change("  ");
        Button(drawer, "Save").Click();
        Assert.DoesNotContain(Api.Calls, c => c.StartsWith("PUT"));

        drawer.Find("textarea").Change("{\"a\":2}");
        Button(drawer, "Save").Click();

        drawer.WaitForAssertion(() => Assert.Contains("Body updated.", SnackbarMessages));
        // The request body is JSON with a "body" property holding the edited text exactly.
        Assert.Equal("{\"a\":2}", JsonDocument.Parse(Api.Bodies.Single()).RootElement.GetProperty("body").GetString());
    }

    [Fact]
    public void Drawer_ALateAnswerForThePreviousMessageIsDropped_AndAFailedActionIsReported()
    {
        // Holds the first message's body answer pending until the test releases it.
        var firstBody = new TaskCompletionSource<object?>();
        Api.On(QueueRoute("messages/1001"), new { QueueId = "1001", Status = 0 })
            .On(QueueRoute("messages/1001/body"), () => firstBody.Task)
            .On(QueueRoute("messages/1002"), new { QueueId = "1002", Status = 2 })
            .On(QueueRoute("messages/1002/body"), new { Body = "{}", TypeName = "Shop.PaymentFailed" })
            .On(QueueRoute("messages/1002/requeue", "POST"), () => throw new HttpRequestException("API down"));
        var drawer = Render<MessageDetailDrawer>(p => p.Add(d => d.QueueId, QueueId).Add(d => d.MessageId, "1001").Add(d => d.Open, true)
            .Add(d => d.Api, Api.Client).Add(d => d.Snackbar, Snackbar));
        drawer.WaitForAssertion(() => Assert.Contains($"GET /api/queues/{QueueId}/messages/1001/body", Api.Calls));

        // Switches the drawer to message 1002 while the body request for 1001 is still pending.
        drawer.Render(p => p.Add(d => d.MessageId, "1002"));
        drawer.WaitForAssertion(() => Assert.Contains("Type: Shop.PaymentFailed", drawer.Markup));
        firstBody.SetResult(new { Body = "{}", TypeName = "Shop.OrderPlaced" });
        // The late 1001 answer must never be rendered; WaitForState is expected to time out after
        // one second.
        Assert.Throws<WaitForFailedException>(() => drawer.WaitForState(() => drawer.Markup.Contains("Shop.OrderPlaced"), TimeSpan.FromSeconds(1)));

        Button(drawer, "Requeue").Click();
        // The drawer reports a failed action with an "Error: " prefix, not the "Failed: " prefix
        // the tabs use.
        drawer.WaitForAssertion(() => Assert.Contains("Error: API down", SnackbarMessages));
    }
}
