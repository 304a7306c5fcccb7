/*
 * Shows one queue message in a MudBlazor side drawer, with its detail fields, body, headers and
 * error retries, and lets the user edit the body or delete, requeue, reset or cancel the message.
 * The render tree is built by hand, and it branches on loading flags and on whatever data has
 * arrived so far. When the drawer is open and MessageId changes, OnParametersSetAsync clears the
 * edit and confirm state and calls LoadMessage. LoadMessage fetches the detail first, then loads
 * body, headers and retries in parallel, and each loader drops its answer if the selected id has
 * changed meanwhile. Action handlers call the API client, report through the Snackbar and notify
 * the parent, then either close the drawer or reload.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using DotNetWorkQueue.Dashboard.Ui.Models;
using DotNetWorkQueue.Dashboard.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace DotNetWorkQueue.Dashboard.Ui.Components.Shared;

/// <summary>
/// Every dependency arrives as a parameter from the parent, including the API client and snackbar,
/// so the parent must set them before the drawer opens with a message.
/// </summary>
public class MessageDetailDrawer : ComponentBase
{
    /// <summary>
    /// Queue that every API call in this component targets, paired with MessageId.
    /// </summary>
    [Parameter]
    public Guid QueueId { get; set; }

    /// <summary>
    /// Selected message; when it is null nothing is loaded, and any new value while the drawer is
    /// open triggers a full reload.
    /// </summary>
    [Parameter]
    public string? MessageId { get; set; }

    /// <summary>
    /// Passed straight to MudDrawer; when it turns false, the last loaded id is cleared so that
    /// reopening reloads even the same message.
    /// </summary>
    [Parameter]
    public bool Open { get; set; }

    /// <summary>
    /// Raised with false by Close and after a successful delete; the drawer only closes once the
    /// parent passes Open back as false.
    /// </summary>
    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>
    /// Declared non-null with null!, so the parent must supply it; every load and action
    /// dereferences it.
    /// </summary>
    [Parameter]
    public IDashboardApiClient Api { get; set; } = null!;

    /// <summary>
    /// Only the action handlers report through this; load failures are never shown here.
    /// </summary>
    [Parameter]
    public ISnackbar Snackbar { get; set; } = null!;

    /// <summary>
    /// Raised after a successful delete, requeue or reset so the parent can refresh; saving the
    /// body and cancelling do not raise it.
    /// </summary>
    [Parameter]
    public EventCallback OnDataChanged { get; set; }

    /// <summary>
    /// When true, both the Edit Body button and the whole action row are left out of the render.
    /// </summary>
    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Null while the detail call is pending or after it failed; message content is rendered only
    /// when this is set and _detailError is null.
    /// </summary>
    private MessageResponse? _message;
    /// <summary>
    /// Filled by LoadBody; it stays null if the first body load failed, which leaves the Body
    /// section empty under its heading.
    /// </summary>
    private MessageBodyResponse? _body;
    /// <summary>
    /// Filled by LoadHeaders; a failed load leaves it null, which renders as "No headers.".
    /// </summary>
    private MessageHeadersResponse? _headers;
    /// <summary>
    /// Filled by LoadRetries; the retries section appears only when this holds at least one entry.
    /// </summary>
    private List<ErrorRetryResponse>? _retries;
    /// <summary>
    /// Covers only the detail call; body and headers have their own flags below, and retries have
    /// none.
    /// </summary>
    private bool _loading;
    private bool _bodyLoading;
    private bool _headersLoading;
    /// <summary>
    /// True while the body text field with Save and Cancel is shown in place of the Edit Body
    /// button.
    /// </summary>
    private bool _editMode;
    private bool _saving;
    /// <summary>
    /// Arms the two-click delete; it stays armed until the next Delete click or until another
    /// message is loaded.
    /// </summary>
    private bool _confirmDelete;
    /// <summary>
    /// Set after a successful cancel request, to block repeat requests and change the button label;
    /// it is cleared only when another message is selected.
    /// </summary>
    private bool _cancelRequested;
    /// <summary>
    /// Text of the edit field, kept in sync through ValueChanged and sent as-is by SaveBody.
    /// </summary>
    private string? _editBodyJson;
    /// <summary>
    /// Id whose load is current; loaders compare against it to drop stale answers, and closing sets
    /// it to null so pending answers are dropped too.
    /// </summary>
    private string? _lastLoadedMessageId;
    /// <summary>
    /// Exception message from the detail call; it takes precedence over _message when rendering.
    /// </summary>
    private string? _detailError;

    /// <summary>
    /// Sequence numbers are fixed literals that Blazor's diff uses to match frames between renders,
    /// so new frames need their own unused numbers rather than reuse of a neighbour's.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDrawer>(0);
        builder.AddComponentParameter(1, "Open", Open);
        // Passing the callback straight through lets any close the drawer raises itself reach the
        // parent unchanged.
        builder.AddComponentParameter(2, "OpenChanged", OpenChanged);
        builder.AddComponentParameter(3, "Anchor", Anchor.End);
        builder.AddComponentParameter(4, "Elevation", 4);
        builder.AddComponentParameter(5, "Variant", DrawerVariant.Temporary);
        builder.AddComponentParameter(6, "Width", "550px");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(drawer =>
        {
            drawer.OpenComponent<MudDrawerHeader>(8);
            drawer.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudStack>(10);
                header.AddComponentParameter(11, "Row", true);
                header.AddComponentParameter(12, "AlignItems", AlignItems.Center);
                header.AddComponentParameter(13, "Style", "width: 100%;");
                header.AddAttribute(14, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(15);
                    stack.AddComponentParameter(16, "Typo", Typo.h6);
                    stack.AddAttribute(17, "ChildContent", (RenderFragment)(t => t.AddContent(18, "Message Detail")));
                    stack.CloseComponent();
                    stack.OpenComponent<MudSpacer>(20);
                    stack.CloseComponent();
                    stack.OpenComponent<MudIconButton>(22);
                    stack.AddComponentParameter(23, "Icon", Icons.Material.Filled.Close);
                    // Close only notifies the parent; it does not change Open locally.
                    stack.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                    stack.AddComponentParameter(25, "Size", Size.Small);
                    stack.CloseComponent();
                }));
                header.CloseComponent();
            }));
            drawer.CloseComponent();

            drawer.OpenElement(27, "div");
            drawer.AddAttribute(28, "class", "pa-4");
            drawer.AddAttribute(29, "style", "overflow-y: auto;");
            // Branch order matters: spinner while the detail call runs, then the error, then
            // content; inner sections show their own spinners, so content appears as soon as the
            // detail arrives.
            if (_loading)
            {
                drawer.OpenComponent<MudProgressCircular>(30);
                drawer.AddComponentParameter(31, "Indeterminate", true);
                drawer.CloseComponent();
            }
            else if (_detailError != null)
            {
                drawer.OpenComponent<MudAlert>(32);
                drawer.AddComponentParameter(33, "Severity", Severity.Error);
                drawer.AddComponentParameter(34, "Class", "mb-4");
                drawer.AddAttribute(35, "ChildContent", (RenderFragment)(t => t.AddContent(36, _detailError)));
                drawer.CloseComponent();
            }
            else if (_message != null)
            {
                BuildMessageContent(drawer);
            }
            drawer.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Called only when _message is non-null, which the null-forgiving read below relies on.
    /// </summary>
    private void BuildMessageContent(RenderTreeBuilder builder)
    {
        // The nested RenderFragment lambdas read this captured local rather than the field.
        var message = _message!;

        builder.OpenComponent<MudText>(37);
        builder.AddComponentParameter(38, "Typo", Typo.caption);
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(t => t.AddContent(40, "Queue ID")));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(42);
        builder.AddComponentParameter(43, "Typo", Typo.body2);
        builder.AddComponentParameter(44, "Style", "font-family: monospace; word-break: break-all;");
        builder.AddComponentParameter(45, "Class", "mb-2");
        builder.AddAttribute(46, "ChildContent", (RenderFragment)(t => t.AddContent(47, message.QueueId)));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(48);
        builder.AddComponentParameter(49, "Typo", Typo.caption);
        builder.AddAttribute(50, "ChildContent", (RenderFragment)(t => t.AddContent(51, "Correlation ID")));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(53);
        builder.AddComponentParameter(54, "Typo", Typo.body2);
        builder.AddComponentParameter(55, "Style", "font-family: monospace;");
        builder.AddComponentParameter(56, "Class", "mb-2");
        // A null correlation id renders as "-".
        builder.AddAttribute(57, "ChildContent", (RenderFragment)(t => t.AddContent(58, message.CorrelationId ?? "-")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(59);
        builder.AddComponentParameter(60, "Class", "mb-3");
        builder.AddAttribute(61, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(62);
            grid.AddComponentParameter(63, "xs", 6);
            grid.AddAttribute(64, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudText>(65);
                item.AddComponentParameter(66, "Typo", Typo.caption);
                item.AddAttribute(67, "ChildContent", (RenderFragment)(t => t.AddContent(68, "Status")));
                item.CloseComponent();
                item.OpenComponent<MudChip<string>>(70);
                item.AddComponentParameter(71, "Size", Size.Small);
                // Colour and label both come from the same status mapping, e.g. status 2 gives an
                // Error-coloured "Error" chip.
                item.AddComponentParameter(72, "Color", GetStatusColor(message.Status));
                item.AddComponentParameter(73, "Variant", Variant.Filled);
                item.AddAttribute(74, "ChildContent", (RenderFragment)(t => t.AddContent(75, GetStatusName(message.Status))));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(77);
            grid.AddComponentParameter(78, "xs", 6);
            grid.AddAttribute(79, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudText>(80);
                item.AddComponentParameter(81, "Typo", Typo.caption);
                item.AddAttribute(82, "ChildContent", (RenderFragment)(t => t.AddContent(83, "Priority")));
                item.CloseComponent();
                item.OpenComponent<MudText>(85);
                item.AddComponentParameter(86, "Typo", Typo.body2);
                // A null priority renders as "-"; otherwise the number is shown, e.g. 5 as "5".
                item.AddAttribute(87, "ChildContent", (RenderFragment)(t => t.AddContent(88, message.Priority?.ToString() ?? "-")));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(90);
            grid.AddComponentParameter(91, "xs", 6);
            grid.AddAttribute(92, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudText>(93);
                item.AddComponentParameter(94, "Typo", Typo.caption);
                item.AddAttribute(95, "ChildContent", (RenderFragment)(t => t.AddContent(96, "Queued")));
                item.CloseComponent();
                item.OpenComponent<MudText>(98);
                item.AddComponentParameter(99, "Typo", Typo.body2);
                // FormatDate turns null or DateTimeOffset.MinValue into "-".
                item.AddAttribute(100, "ChildContent", (RenderFragment)(t => t.AddContent(101, FormatDate(message.QueuedDateTime))));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(103);
            grid.AddComponentParameter(104, "xs", 6);
            grid.AddAttribute(105, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudText>(106);
                item.AddComponentParameter(107, "Typo", Typo.caption);
                item.AddAttribute(108, "ChildContent", (RenderFragment)(t => t.AddContent(109, "HeartBeat")));
                item.CloseComponent();
                item.OpenComponent<MudText>(111);
                item.AddComponentParameter(112, "Typo", Typo.body2);
                item.AddAttribute(113, "ChildContent", (RenderFragment)(t => t.AddContent(114, FormatDate(message.HeartBeat))));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            // Process time, expiration and route cells are added only when present, so the grid
            // may hold four to seven cells.
            if (message.QueueProcessTime.HasValue)
            {
                grid.OpenComponent<MudItem>(115);
                grid.AddComponentParameter(116, "xs", 6);
                grid.AddAttribute(117, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudText>(118);
                    item.AddComponentParameter(119, "Typo", Typo.caption);
                    item.AddAttribute(120, "ChildContent", (RenderFragment)(t => t.AddContent(121, "Process Time")));
                    item.CloseComponent();
                    item.OpenComponent<MudText>(123);
                    item.AddComponentParameter(124, "Typo", Typo.body2);
                    item.AddAttribute(125, "ChildContent", (RenderFragment)(t => t.AddContent(126, FormatDate(message.QueueProcessTime))));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }

            if (message.ExpirationTime.HasValue)
            {
                grid.OpenComponent<MudItem>(127);
                grid.AddComponentParameter(128, "xs", 6);
                grid.AddAttribute(129, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudText>(130);
                    item.AddComponentParameter(131, "Typo", Typo.caption);
                    item.AddAttribute(132, "ChildContent", (RenderFragment)(t => t.AddContent(133, "Expires")));
                    item.CloseComponent();
                    item.OpenComponent<MudText>(135);
                    item.AddComponentParameter(136, "Typo", Typo.body2);
                    item.AddAttribute(137, "ChildContent", (RenderFragment)(t => t.AddContent(138, FormatDate(message.ExpirationTime))));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }

            if (message.Route != null)
            {
                grid.OpenComponent<MudItem>(139);
                grid.AddComponentParameter(140, "xs", 6);
                grid.AddAttribute(141, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudText>(142);
                    item.AddComponentParameter(143, "Typo", Typo.caption);
                    item.AddAttribute(144, "ChildContent", (RenderFragment)(t => t.AddContent(145, "Route")));
                    item.CloseComponent();
                    item.OpenComponent<MudText>(147);
                    item.AddComponentParameter(148, "Typo", Typo.body2);
                    item.AddAttribute(149, "ChildContent", (RenderFragment)(t => t.AddContent(150, message.Route)));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // --- Body ---

        builder.OpenComponent<MudDivider>(151);
        builder.AddComponentParameter(152, "Class", "my-3");
        builder.CloseComponent();
        builder.OpenComponent<MudText>(153);
        builder.AddComponentParameter(154, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(155, "Class", "mb-1");
        builder.AddAttribute(156, "ChildContent", (RenderFragment)(t => t.AddContent(157, "Body")));
        builder.CloseComponent();

        // The spinner shows until LoadBody finishes for this message; if that load failed, _body
        // stays null and nothing appears under the heading.
        if (_bodyLoading)
        {
            builder.OpenComponent<MudProgressCircular>(158);
            builder.AddComponentParameter(159, "Indeterminate", true);
            builder.AddComponentParameter(160, "Size", Size.Small);
            builder.CloseComponent();
        }
        else if (_body != null)
        {
            var body = _body;

            // The decoding warning sits above the body, and the body text is still rendered below
            // it.
            if (body.DecodingError != null)
            {
                builder.OpenComponent<MudAlert>(161);
                builder.AddComponentParameter(162, "Severity", Severity.Warning);
                builder.AddComponentParameter(163, "Dense", true);
                builder.AddComponentParameter(164, "Class", "mb-2");
                builder.AddAttribute(165, "ChildContent", (RenderFragment)(t => t.AddContent(166, body.DecodingError)));
                builder.CloseComponent();
            }

            if (body.TypeName != null)
            {
                builder.OpenComponent<MudText>(167);
                builder.AddComponentParameter(168, "Typo", Typo.caption);
                builder.AddComponentParameter(169, "Class", "mb-1");
                builder.AddAttribute(170, "ChildContent", (RenderFragment)(t =>
                {
                    t.AddContent(171, "Type: ");
                    t.AddContent(172, body.TypeName);
                }));
                builder.CloseComponent();
            }

            // The chain is shown only when the message was intercepted and the list is non-empty,
            // joined with " > ", e.g. ["A","B"] becomes "A > B".
            if (body.WasIntercepted && body.InterceptorChain?.Count > 0)
            {
                builder.OpenComponent<MudText>(173);
                builder.AddComponentParameter(174, "Typo", Typo.caption);
                builder.AddComponentParameter(175, "Class", "mb-1");
                builder.AddAttribute(176, "ChildContent", (RenderFragment)(t =>
                {
                    t.AddContent(177, "Interceptors: ");
                    t.AddContent(178, string.Join(" > ", body.InterceptorChain));
                }));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudPaper>(179);
            builder.AddComponentParameter(180, "Elevation", 0);
            builder.AddComponentParameter(181, "Class", "pa-2 mb-3");
            builder.AddComponentParameter(182, "Style", "overflow-x: auto; background: rgba(0,0,0,0.15);");
            builder.AddAttribute(183, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenElement(184, "pre");
                paper.AddAttribute(185, "style", "margin: 0; white-space: pre-wrap; font-size: 0.8rem;");
                // Valid JSON is re-indented; other text is shown unchanged, and a blank body shows
                // "(empty)".
                paper.AddContent(186, FormatJson(body.Body));
                paper.CloseElement();
            }));
            builder.CloseComponent();

            // Editing is offered only for status 0 or 2 (Waiting or Error by the status mapping);
            // a null status matches neither, e.g. status 1 shows no Edit button.
            var canEdit = !ReadOnly && message.Status is 0 or 2;
            if (canEdit && !_editMode)
            {
                builder.OpenComponent<MudButton>(187);
                builder.AddComponentParameter(188, "Variant", Variant.Outlined);
                builder.AddComponentParameter(189, "Color", Color.Primary);
                builder.AddComponentParameter(190, "Size", Size.Small);
                builder.AddComponentParameter(191, "StartIcon", Icons.Material.Filled.Edit);
                builder.AddComponentParameter(192, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartEdit));
                builder.AddComponentParameter(193, "Class", "mb-3");
                builder.AddAttribute(194, "ChildContent", (RenderFragment)(t => t.AddContent(195, "Edit Body")));
                builder.CloseComponent();
            }

            // Once in edit mode the field stays visible across re-renders until Save succeeds or
            // Cancel is clicked.
            if (_editMode)
            {
                builder.OpenComponent<MudTextField<string>>(196);
                builder.AddComponentParameter(197, "Label", "Edit Body (JSON)");
                builder.AddComponentParameter(198, "Variant", Variant.Outlined);
                builder.AddComponentParameter(199, "Lines", 6);
                builder.AddComponentParameter(200, "Style", "font-family: monospace; font-size: 0.8rem;");
                builder.AddComponentParameter(201, "Class", "mb-2");
                builder.AddComponentParameter(202, "Value", _editBodyJson);
                // Each change from the field is stored in _editBodyJson, so SaveBody always sends
                // the latest text.
                builder.AddComponentParameter(203, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _editBodyJson = value));
                builder.CloseComponent();

                builder.OpenComponent<MudStack>(205);
                builder.AddComponentParameter(206, "Row", true);
                builder.AddComponentParameter(207, "Spacing", 2);
                builder.AddComponentParameter(208, "Class", "mb-3");
                builder.AddAttribute(209, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudButton>(210);
                    stack.AddComponentParameter(211, "Variant", Variant.Filled);
                    stack.AddComponentParameter(212, "Color", Color.Primary);
                    stack.AddComponentParameter(213, "Size", Size.Small);
                    stack.AddComponentParameter(214, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveBody));
                    // While SaveBody awaits the API, _saving disables the button and changes the
                    // label to "Saving...", which blocks double submission.
                    stack.AddComponentParameter(215, "Disabled", _saving);
                    stack.AddAttribute(216, "ChildContent", (RenderFragment)(t => t.AddContent(217, _saving ? "Saving..." : "Save")));
                    stack.CloseComponent();

                    stack.OpenComponent<MudButton>(219);
                    stack.AddComponentParameter(220, "Variant", Variant.Outlined);
                    stack.AddComponentParameter(221, "Size", Size.Small);
                    stack.AddComponentParameter(222, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
                    stack.AddAttribute(223, "ChildContent", (RenderFragment)(t => t.AddContent(224, "Cancel")));
                    stack.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        // --- Headers ---

        builder.OpenComponent<MudDivider>(225);
        builder.AddComponentParameter(226, "Class", "my-3");
        builder.CloseComponent();
        builder.OpenComponent<MudText>(227);
        builder.AddComponentParameter(228, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(229, "Class", "mb-1");
        builder.AddAttribute(230, "ChildContent", (RenderFragment)(t => t.AddContent(231, "Headers")));
        builder.CloseComponent();

        // Order of precedence: spinner, then the table if any headers exist, then a decoding
        // warning, then "No headers."; a decoding error is hidden whenever headers are present.
        if (_headersLoading)
        {
            builder.OpenComponent<MudProgressCircular>(232);
            builder.AddComponentParameter(233, "Indeterminate", true);
            builder.AddComponentParameter(234, "Size", Size.Small);
            builder.CloseComponent();
        }
        else if (_headers?.Headers != null && _headers.Headers.Count > 0)
        {
            var headers = _headers.Headers;
            builder.OpenComponent<MudSimpleTable>(235);
            builder.AddComponentParameter(236, "Dense", true);
            builder.AddComponentParameter(237, "Elevation", 0);
            builder.AddComponentParameter(238, "Class", "mb-3");
            builder.AddAttribute(239, "ChildContent", (RenderFragment)(table =>
            {
                table.AddMarkupContent(240, "<thead><tr><th>Key</th><th>Value</th></tr></thead>");
                table.OpenElement(241, "tbody");
                // Sequence numbers repeat for each row, which Blazor allows inside a loop; with no
                // key set, rows are matched by position.
                foreach (var header in headers)
                {
                    table.OpenElement(242, "tr");
                    table.OpenElement(243, "td");
                    table.AddAttribute(244, "style", "font-family: monospace; font-size: 0.8rem;");
                    table.AddContent(245, header.Key);
                    table.CloseElement();
                    table.OpenElement(247, "td");
                    table.AddAttribute(248, "style", "font-family: monospace; font-size: 0.8rem; word-break: break-all;");
                    table.AddContent(249, header.Value);
                    table.CloseElement();
                    table.CloseElement();
                }
                table.CloseElement();
            }));
            builder.CloseComponent();
        }
        else if (_headers?.DecodingError != null)
        {
            var decodingError = _headers.DecodingError;
            builder.OpenComponent<MudAlert>(250);
            builder.AddComponentParameter(251, "Severity", Severity.Warning);
            builder.AddComponentParameter(252, "Dense", true);
            builder.AddComponentParameter(253, "Class", "mb-3");
            builder.AddAttribute(254, "ChildContent", (RenderFragment)(t => t.AddContent(255, decodingError)));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudText>(256);
            builder.AddComponentParameter(257, "Typo", Typo.body2);
            builder.AddComponentParameter(258, "Color", Color.Secondary);
            builder.AddComponentParameter(259, "Class", "mb-3");
            builder.AddAttribute(260, "ChildContent", (RenderFragment)(t => t.AddContent(261, "No headers.")));
            builder.CloseComponent();
        }

        // --- Retries ---

        if (_retries != null && _retries.Count > 0)
        {
            var retries = _retries;
            builder.OpenComponent<MudDivider>(262);
            builder.AddComponentParameter(263, "Class", "my-3");
            builder.CloseComponent();
            builder.OpenComponent<MudText>(265);
            builder.AddComponentParameter(266, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(267, "Class", "mb-1");
            builder.AddAttribute(268, "ChildContent", (RenderFragment)(t => t.AddContent(269, "Error Retries")));
            builder.CloseComponent();
            builder.OpenComponent<MudSimpleTable>(271);
            builder.AddComponentParameter(272, "Dense", true);
            builder.AddComponentParameter(273, "Elevation", 0);
            builder.AddComponentParameter(274, "Class", "mb-3");
            builder.AddAttribute(275, "ChildContent", (RenderFragment)(table =>
            {
                table.AddMarkupContent(276, "<thead><tr><th>Exception Type</th><th>Count</th></tr></thead>");
                table.OpenElement(277, "tbody");
                foreach (var retry in retries)
                {
                    table.OpenElement(278, "tr");
                    table.OpenElement(279, "td");
                    table.AddAttribute(280, "style", "font-family: monospace; font-size: 0.8rem;");
                    table.AddContent(281, retry.ExceptionType);
                    table.CloseElement();
                    table.OpenElement(283, "td");
                    table.AddContent(284, retry.RetryCount);
                    table.CloseElement();
                    table.CloseElement();
                }
                table.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudDivider>(285);
        builder.AddComponentParameter(286, "Class", "my-3");
        builder.CloseComponent();

        // Delete is always offered when not read-only; the other buttons depend on the status.
        if (!ReadOnly)
        {
            builder.OpenComponent<MudStack>(287);
            builder.AddComponentParameter(288, "Row", true);
            builder.AddComponentParameter(289, "Spacing", 2);
            builder.AddAttribute(290, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudButton>(291);
                stack.AddComponentParameter(292, "Variant", Variant.Filled);
                stack.AddComponentParameter(293, "Color", Color.Error);
                stack.AddComponentParameter(294, "Size", Size.Small);
                stack.AddComponentParameter(295, "StartIcon", Icons.Material.Filled.Delete);
                stack.AddComponentParameter(296, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteMessage));
                // The first click only arms the delete and changes the label; the second click
                // calls the API.
                stack.AddAttribute(297, "ChildContent", (RenderFragment)(t => t.AddContent(298, _confirmDelete ? "Click to Confirm" : "Delete")));
                stack.CloseComponent();

                // GetValueOrDefault treats a null status as 0, so a message with no status shows
                // neither Requeue nor Reset and Cancel.
                if (message.Status.GetValueOrDefault() == 2)
                {
                    stack.OpenComponent<MudButton>(299);
                    stack.AddComponentParameter(300, "Variant", Variant.Filled);
                    stack.AddComponentParameter(301, "Color", Color.Warning);
                    stack.AddComponentParameter(302, "Size", Size.Small);
                    stack.AddComponentParameter(303, "StartIcon", Icons.Material.Filled.Replay);
                    stack.AddComponentParameter(304, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RequeueMessage));
                    stack.AddAttribute(305, "ChildContent", (RenderFragment)(t => t.AddContent(306, "Requeue")));
                    stack.CloseComponent();
                }

                // Reset and Cancel are offered only for status 1 (Processing by the status
                // mapping).
                if (message.Status.GetValueOrDefault() == 1)
                {
                    stack.OpenComponent<MudButton>(307);
                    stack.AddComponentParameter(308, "Variant", Variant.Filled);
                    stack.AddComponentParameter(309, "Color", Color.Info);
                    stack.AddComponentParameter(310, "Size", Size.Small);
                    stack.AddComponentParameter(311, "StartIcon", Icons.Material.Filled.RestartAlt);
                    stack.AddComponentParameter(312, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetMessage));
                    stack.AddAttribute(313, "ChildContent", (RenderFragment)(t => t.AddContent(314, "Reset")));
                    stack.CloseComponent();

                    stack.OpenComponent<MudButton>(316);
                    stack.AddComponentParameter(317, "Variant", Variant.Filled);
                    stack.AddComponentParameter(318, "Color", Color.Warning);
                    stack.AddComponentParameter(319, "Size", Size.Small);
                    stack.AddComponentParameter(320, "StartIcon", Icons.Material.Filled.Cancel);
                    stack.AddComponentParameter(321, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelMessage));
                    // After a successful request the label reads "Requested", and CancelMessage
                    // ignores further clicks.
                    stack.AddAttribute(322, "ChildContent", (RenderFragment)(t => t.AddContent(323, _cancelRequested ? "Requested" : "Cancel")));
                    stack.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Runs on every parameter update from the parent, not only when MessageId changes.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Clearing the id on close makes any pending loader answers stale, and it forces a reload
        // when the drawer is reopened.
        if (!Open)
        {
            _lastLoadedMessageId = null;
            return;
        }

        // Same id while already open means no reload; a null MessageId keeps whatever was shown
        // before.
        if (MessageId != null && MessageId != _lastLoadedMessageId)
        {
            // Set before the await so the stale check inside LoadMessage compares against this new
            // id.
            _lastLoadedMessageId = MessageId;
            _editMode = false;
            _editBodyJson = null;
            _confirmDelete = false;
            _cancelRequested = false;
            await LoadMessage();
        }
    }

    private async Task LoadMessage()
    {
        // The id this load is for. When the parent switches to another message while a call is
        // pending, the late answer no longer matches _lastLoadedMessageId and is dropped.
        var id = MessageId!;
        // Everything is reset and rendered as spinners first, so data from a previous message
        // never shows under the new one.
        _loading = true;
        _bodyLoading = true;
        _headersLoading = true;
        _detailError = null;
        _message = null;
        _body = null;
        _headers = null;
        _retries = null;
        StateHasChanged();

        try
        {
            var message = await Api.GetMessageDetailAsync(QueueId, id);
            // A stale answer returns without clearing _loading; the newer load owns the flags.
            if (id != _lastLoadedMessageId) return;
            _message = message;
        }
        catch (Exception ex)
        {
            if (id != _lastLoadedMessageId) return;
            _detailError = ex.Message;
        }
        // Reached after both success and failure, so the spinner always ends for the current id.
        _loading = false;
        StateHasChanged();

        // The three calls run even when the detail call failed, although their results are not
        // rendered in that case; each loader catches its own errors, so WhenAll does not throw on
        // API failures.
        var bodyTask = LoadBody(id);
        var headersTask = LoadHeaders(id);
        var retriesTask = LoadRetries(id);
        await Task.WhenAll(bodyTask, headersTask, retriesTask);
    }

    /// <summary>
    /// The current _body is the fallback when the call fails; after LoadMessage that is null, but
    /// after SaveBody the old body stays on screen.
    /// </summary>
    private async Task LoadBody(string id)
    {
        var body = _body;
        try { body = await Api.GetMessageBodyAsync(QueueId, id); }
        catch { /* body loading is best-effort */ }
        // A stale answer leaves _bodyLoading untouched for the newer load to clear.
        if (id != _lastLoadedMessageId) return;
        _body = body;
        _bodyLoading = false;
        StateHasChanged();
    }

    private async Task LoadHeaders(string id)
    {
        // Same fallback rule as LoadBody: a failure keeps the current _headers, which is null
        // after LoadMessage.
        var headers = _headers;
        try { headers = await Api.GetMessageHeadersAsync(QueueId, id); }
        catch { /* headers loading is best-effort */ }
        if (id != _lastLoadedMessageId) return;
        _headers = headers;
        _headersLoading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Retries have no loading flag; the section just appears once a non-empty list arrives.
    /// </summary>
    private async Task LoadRetries(string id)
    {
        var retries = _retries;
        try { retries = await Api.GetMessageRetriesAsync(QueueId, id); }
        catch { /* retries loading is best-effort */ }
        if (id != _lastLoadedMessageId) return;
        _retries = retries;
        StateHasChanged();
    }

    private void Close()
    {
        OpenChanged.InvokeAsync(false);
    }

    // --- Actions ---

    private async Task DeleteMessage()
    {
        // The first click only arms the confirmation; the re-render after the handler shows "Click
        // to Confirm".
        if (!_confirmDelete)
        {
            _confirmDelete = true;
            return;
        }

        // Disarmed before the call, so after a failure or error the user must click twice again.
        _confirmDelete = false;
        try
        {
            var success = await Api.DeleteMessageAsync(QueueId, MessageId!);
            if (success)
            {
                Snackbar.Add("Message deleted.", Severity.Success);
                // The parent is notified before being asked to close the drawer.
                await OnDataChanged.InvokeAsync();
                await OpenChanged.InvokeAsync(false);
            }
            else
            {
                Snackbar.Add("Failed to delete.", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// On success the whole message is reloaded with the same id, so the status, and with it the
    /// buttons shown, update in place.
    /// </summary>
    private async Task RequeueMessage()
    {
        try
        {
            var success = await Api.RequeueMessageAsync(QueueId, MessageId!);
            if (success)
            {
                Snackbar.Add("Message requeued.", Severity.Success);
                await OnDataChanged.InvokeAsync();
                await LoadMessage();
            }
            else
            {
                Snackbar.Add("Failed to requeue.", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Same flow as RequeueMessage: notify the parent, then reload the whole message on success.
    /// </summary>
    private async Task ResetMessage()
    {
        try
        {
            var success = await Api.ResetMessageAsync(QueueId, MessageId!);
            if (success)
            {
                Snackbar.Add("Message reset.", Severity.Success);
                await OnDataChanged.InvokeAsync();
                await LoadMessage();
            }
            else
            {
                Snackbar.Add("Failed to reset.", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// The guard makes repeat clicks do nothing once a request has succeeded; neither the parent
    /// nor the drawer is reloaded, since the request only asks the handler to stop.
    /// </summary>
    private async Task CancelMessage()
    {
        if (_cancelRequested) return;
        try
        {
            var success = await Api.CancelMessageAsync(QueueId, MessageId!);
            if (success)
            {
                Snackbar.Add("Cancellation requested. The handler must check the token to stop.", Severity.Info);
                _cancelRequested = true;
            }
            else
            {
                Snackbar.Add("Could not cancel — message may not be processing or no consumer is in-process.", Severity.Warning);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Pre-fills the field with the pretty-printed body; a blank or missing body puts the literal
    /// text "(empty)" in the field.
    /// </summary>
    private void StartEdit()
    {
        _editBodyJson = FormatJson(_body?.Body);
        _editMode = true;
    }

    /// <summary>
    /// Discards the edited text; nothing is sent to the API.
    /// </summary>
    private void CancelEdit()
    {
        _editMode = false;
        _editBodyJson = null;
    }

    /// <summary>
    /// Blank text returns silently with no message; on success only the body is reloaded, and the
    /// parent is not notified.
    /// </summary>
    private async Task SaveBody()
    {
        if (string.IsNullOrWhiteSpace(_editBodyJson)) return;

        _saving = true;
        try
        {
            var success = await Api.UpdateMessageBodyAsync(QueueId, MessageId!, new EditMessageBodyRequest
            {
                Body = _editBodyJson
            });

            if (success)
            {
                Snackbar.Add("Body updated.", Severity.Success);
                _editMode = false;
                // Reloads the body with the same id, so the stale check passes; a failed reload
                // keeps the previous body on screen.
                await LoadBody(MessageId!);
            }
            else
            {
                Snackbar.Add("Failed to update. Message may be processing or JSON invalid.", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error: {ex.Message}", Severity.Error);
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Blank input gives "(empty)"; valid JSON is re-serialised indented, e.g. {"a":1} becomes
    /// three lines with a two-space indent; text that fails to parse is returned unchanged.
    /// </summary>
    private static string FormatJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return "(empty)";

        try
        {
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Null and DateTimeOffset.MinValue both count as unset and give "-"; other values are
    /// converted to the local time zone and formatted with the current culture's general "G"
    /// pattern.
    /// </summary>
    private static string FormatDate(DateTimeOffset? dt)
    {
        if (dt == null || dt == DateTimeOffset.MinValue)
            return "-";
        return dt.Value.LocalDateTime.ToString("G");
    }

    /// <summary>
    /// Maps the numeric status to a label; null or any value outside 0 to 3 gives "Unknown".
    /// </summary>
    private static string GetStatusName(int? s) => s switch
    {
        0 => "Waiting",
        1 => "Processing",
        2 => "Error",
        3 => "Processed",
        _ => "Unknown"
    };

    /// <summary>
    /// Colour mapping parallel to GetStatusName; null or unknown values get the default colour.
    /// </summary>
    private static Color GetStatusColor(int? s) => s switch
    {
        0 => Color.Info,
        1 => Color.Warning,
        2 => Color.Error,
        3 => Color.Success,
        _ => Color.Default
    };
}
