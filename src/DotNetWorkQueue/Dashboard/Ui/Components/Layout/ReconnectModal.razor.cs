/*
 * Emits fixed markup for the reconnect dialog. A module script tag loads ReconnectModal.razor.js,
 * and a dialog element holds one paragraph or button for each connection situation: first attempt,
 * repeated attempt, failure, pause and failed resume. Each element's components-*-visible class
 * names the situation it belongs to. The component holds no state, so it renders the same markup
 * every time.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Layout;

public class ReconnectModal : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The script path is relative. It therefore resolves against the page's base address, and
        // the page's base href must point at the application root for the module to load.
        builder.AddMarkupContent(0, "<script type=\"module\" src=\"Components/Layout/ReconnectModal.razor.js\" b-rj7vannt2r></script>\r\n\r\n");
        // The seconds span is empty in this markup and only holds a number once something fills it
        // at run time. The Retry and Resume buttons carry fixed ids but no handlers here, so they
        // are inert without the loaded script.
        builder.AddMarkupContent(1, "<dialog id=\"components-reconnect-modal\" data-nosnippet b-rj7vannt2r><div class=\"components-reconnect-container\" b-rj7vannt2r><div class=\"components-rejoining-animation\" aria-hidden=\"true\" b-rj7vannt2r><div b-rj7vannt2r></div>\r\n            <div b-rj7vannt2r></div></div>\r\n        <p class=\"components-reconnect-first-attempt-visible\" b-rj7vannt2r>\r\n            Rejoining the server...\r\n        </p>\r\n        <p class=\"components-reconnect-repeated-attempt-visible\" b-rj7vannt2r>\r\n            Rejoin failed... trying again in <span id=\"components-seconds-to-next-attempt\" b-rj7vannt2r></span> seconds.\r\n        </p>\r\n        <p class=\"components-reconnect-failed-visible\" b-rj7vannt2r>\r\n            Failed to rejoin.<br b-rj7vannt2r>Please retry or reload the page.\r\n        </p>\r\n        <button id=\"components-reconnect-button\" class=\"components-reconnect-failed-visible\" b-rj7vannt2r>\r\n            Retry\r\n        </button>\r\n        <p class=\"components-pause-visible\" b-rj7vannt2r>\r\n            The session has been paused by the server.\r\n        </p>\r\n        <p class=\"components-resume-failed-visible\" b-rj7vannt2r>\r\n            Failed to resume the session.<br b-rj7vannt2r>Please retry or reload the page.\r\n        </p>\r\n        <button id=\"components-resume-button\" class=\"components-pause-visible components-resume-failed-visible\" b-rj7vannt2r>\r\n            Resume\r\n        </button></div></dialog>");
    }
}
