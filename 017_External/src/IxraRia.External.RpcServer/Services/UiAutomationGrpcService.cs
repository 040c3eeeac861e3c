/*
 * Exposes UI automation operations over gRPC by turning each generated request message into a call
 * on the injected IUiAutomationService, then copying its outcome, detail and value into a
 * generated response message. Each service call runs inside InvokeAsync, which converts exceptions
 * into gRPC statuses. Calls that return only an outcome and detail share InvokeActionAsync. An
 * empty window id is turned into null by Normalise before it reaches the service. Static helpers
 * convert the automation layer's result, key, modifier and window-state enums to and from the
 * generated enums.
 */
namespace IxraRia.External.RpcServer.Services;

using System.Text;
using Grpc.Core;
using IxraRia.Common.Logging;
using IxraRia.External.RpcServer.Generated;
using IxraRia.UiAutomation;
using GenResult = IxraRia.External.RpcServer.Generated.UiActionResult;
using GenState = IxraRia.External.RpcServer.Generated.UiWindowState;
using GenKey = IxraRia.External.RpcServer.Generated.UiKey;
using GenModifier = IxraRia.External.RpcServer.Generated.UiKeyModifier;
using UiListItem = IxraRia.External.RpcServer.Generated.UiListItem;
using UiActionResult = IxraRia.UiAutomation.UiActionResult;
using UiKey = IxraRia.UiAutomation.UiKey;
using UiKeyModifier = IxraRia.UiAutomation.UiKeyModifier;
using UiWindowState = IxraRia.UiAutomation.UiWindowState;
using UiResult = IxraRia.UiAutomation.Result;

internal sealed class UiAutomationGrpcService :
    IxraRia.External.RpcServer.Generated.UiAutomationService.UiAutomationServiceBase
{
    /// <summary>
    /// Backend that every handler delegates to. The constructor sets it once and rejects null, so
    /// handlers use it without checks.
    /// </summary>
    private readonly IUiAutomationService _automation;
    private readonly ILogger _logger = LogManager.GetLogger();

    public UiAutomationGrpcService(IUiAutomationService automation)
    {
        ArgumentNullException.ThrowIfNull(automation);
        _automation = automation;
    }

    // ======================================================================
    // Reads
    // ======================================================================

    public override async Task<FindElementResponse> FindElement(
        FindElementRequest request, ServerCallContext context) =>
        await InvokeAsync(async () =>
        {
            // When the outcome is not Ok, r.Value may be null. Each flag then falls back to false
            // and each string to empty, because generated protobuf string setters reject null.
            var r = await _automation.FindElement(
                request.AutomationId, Normalise(request.WindowId), context.CancellationToken).ConfigureAwait(false);
            return new FindElementResponse
            {
                Result = MapResult(r.Outcome),
                IsVisible = r.Value?.IsVisible ?? false,
                IsEnabled = r.Value?.IsEnabled ?? false,
                IsFocused = r.Value?.IsFocused ?? false,
                Text = r.Value?.Text ?? string.Empty,
                Detail = r.Detail ?? string.Empty,
            };
        }).ConfigureAwait(false);

    public override async Task<FindElementsResponse> FindElements(
        FindElementsRequest request, ServerCallContext context) =>
        await InvokeAsync(async () =>
        {
            var r = await _automation.FindElements(
                request.AutomationId, Normalise(request.WindowId), context.CancellationToken).ConfigureAwait(false);
            // Detail is set up front so it is returned even when no elements come back.
            var response = new FindElementsResponse { Result = MapResult(r.Outcome), Detail = r.Detail ?? string.Empty };
            // A null Value leaves the repeated Elements field empty, so the client sees zero
            // elements with the mapped outcome. Each element's null Text is sent as an empty
            // string.
            if (r.Value is not null)
                response.Elements.AddRange(r.Value.Select(e => new FoundElement
                {
                    IsVisible = e.IsVisible, IsEnabled = e.IsEnabled, IsFocused = e.IsFocused, Text = e.Text ?? string.Empty,
                }));
            return response;
        }).ConfigureAwait(false);

    public override Task<ElementActionResponse> Tap(ElementRequest request, ServerCallContext context) =>
        InvokeActionAsync(() => _automation.Tap(request.AutomationId, Normalise(request.WindowId), context.CancellationToken));

    public override Task<ElementActionResponse> SetValue(SetValueRequest request, ServerCallContext context) =>
        InvokeActionAsync(() => _automation.SetValue(
            request.AutomationId, request.Value, Normalise(request.WindowId), context.CancellationToken));

    public override Task<ElementActionResponse> SendKey(SendKeyRequest request, ServerCallContext context)
    {
        // Checked here, outside InvokeAsync, so the RpcException reaches gRPC directly as
        // InvalidArgument. MapKey also throws for any other key it does not list.
        if (request.Key == GenKey.Unspecified) throw new RpcException(new Status(StatusCode.InvalidArgument, "SendKey: UiKey must be specified."));
        var key = MapKey(request.Key);
        // The modifiers are OR-ed starting from None. For example, [Control, Shift] gives
        // Control|Shift, and an empty list gives None. A repeated modifier changes nothing, and an
        // unlisted one maps to None, so it adds no flag instead of failing the call.
        var modifiers = request.Modifiers.Aggregate(UiKeyModifier.None, (acc, m) => acc | MapModifier(m));
        return InvokeActionAsync(() => _automation.SendKey(
            request.AutomationId, key, modifiers, Normalise(request.WindowId), context.CancellationToken));
    }

    public override async Task<GetRenderedTextResponse> GetRenderedText(
        ElementRequest request, ServerCallContext context) =>
        await InvokeAsync(async () =>
        {
            var r = await _automation.GetRenderedText(
                request.AutomationId, Normalise(request.WindowId), context.CancellationToken).ConfigureAwait(false);
            // A null text value becomes an empty string, so "no text" and "empty text" look the
            // same to the client; Result tells them apart.
            return new GetRenderedTextResponse { Result = MapResult(r.Outcome), Text = r.Value ?? string.Empty, Detail = r.Detail ?? string.Empty };
        }).ConfigureAwait(false);

    public override async Task<GetRenderedTextResponse> GetInnerRenderedText(
        ElementRequest request, ServerCallContext context) =>
        await InvokeAsync(async () =>
        {
            var r = await _automation.GetInnerRenderedText(
                request.AutomationId, Normalise(request.WindowId), context.CancellationToken).ConfigureAwait(false);
            return new GetRenderedTextResponse { Result = MapResult(r.Outcome), Text = r.Value ?? string.Empty, Detail = r.Detail ?? string.Empty };
        }).ConfigureAwait(false);

    public override async Task<GetToolTipInfoResponse> GetToolTipInfo(
        ElementRequest request, ServerCallContext context) =>
        await InvokeAsync(async () =>
        {
            // IsOpen is false and Text is empty whenever the service gives no tooltip value.
            var r = await _automation.GetToolTipInfo(
                request.AutomationId, Normalise(request.WindowId), context.CancellationToken).ConfigureAwait(false);
            return new GetToolTipInfoResponse
            {
                Result = MapResult(r.Outcome),
                IsOpen = r.Value?.IsOpen ?? false,
                Text = r.Value?.Text ?? string.Empty,
                Detail = r.Detail ?? string.Empty,
            };
        }).ConfigureAwait(false);

    public override async Task<GetToggleStateResponse> GetToggleState(
        ElementRequest request, ServerCallContext context) =>
        await InvokeAsync(async () =>
        {
            var r = await _automation.GetToggleState(
                request.AutomationId, Normalise(request.WindowId), context.CancellationToken).ConfigureAwait(false);
            return new GetToggleStateResponse { Result = MapResult(r.Outcome), IsToggledOn = r.Value, Detail = r.Detail ?? string.Empty };
        }).ConfigureAwait(false);

    // ======================================================================
    // Actions
    // ======================================================================

    public override Task<ElementActionResponse> Focus(ElementRequest request, ServerCallContext context) =>
        InvokeActionAsync(() => _automation.Focus(request.AutomationId, Normalise(request.WindowId), context.CancellationToken));

    public override Task<ElementActionResponse> SelectListItem(
        SelectListItemRequest request, ServerCallContext context) =>
        InvokeActionAsync(() => _automation.SelectListItem(
            request.AutomationId, request.ItemText, Normalise(request.WindowId), context.CancellationToken));

    public override async Task<GetListItemsResponse> GetListItems(
        ElementRequest request, ServerCallContext context) =>
        await InvokeAsync(async () =>
        {
            var r = await _automation.GetListItems(
                request.AutomationId, Normalise(request.WindowId), context.CancellationToken).ConfigureAwait(false);
            // Same shape as FindElements: when Value is null, Items stays empty. Each item keeps
            // its selection flag and has null text replaced with empty.
            var response = new GetListItemsResponse { Result = MapResult(r.Outcome), Detail = r.Detail ?? string.Empty };
            if (r.Value is not null)
                response.Items.AddRange(r.Value.Select(i => new UiListItem { Text = i.Text ?? string.Empty, IsSelected = i.IsSelected }));
            return response;
        }).ConfigureAwait(false);

    public override Task<ElementActionResponse> ScrollIntoView(ElementRequest request, ServerCallContext context) =>
        InvokeActionAsync(() => _automation.ScrollIntoView(
            request.AutomationId, Normalise(request.WindowId), context.CancellationToken));

    public override Task<ElementActionResponse> Hover(ElementRequest request, ServerCallContext context) =>
        InvokeActionAsync(() => _automation.Hover(request.AutomationId, Normalise(request.WindowId), context.CancellationToken));

    public override async Task<GetWindowInfoResponse> GetWindowInfo(
        GetWindowInfoRequest request, ServerCallContext context) =>
        await InvokeAsync(async () =>
        {
            // With no value, the geometry reports 0,0 with size 0x0. State passes null into
            // MapWindowState, which yields Unspecified.
            var r = await _automation.GetWindowInfo(Normalise(request.WindowId), context.CancellationToken).ConfigureAwait(false);
            return new GetWindowInfoResponse
            {
                Result = MapResult(r.Outcome),
                IsVisible = r.Value?.IsVisible ?? false,
                X = r.Value?.X ?? 0,
                Y = r.Value?.Y ?? 0,
                Width = r.Value?.Width ?? 0,
                Height = r.Value?.Height ?? 0,
                CanResize = r.Value?.CanResize ?? false,
                State = MapWindowState(r.Value?.State),
                Detail = r.Detail ?? string.Empty,
            };
        }).ConfigureAwait(false);

    /// <summary>
    /// The request's fields are not read; only the call's cancellation token is forwarded.
    /// </summary>
    public override Task<ElementActionResponse> ShowMainWindow(ShowMainWindowRequest request, ServerCallContext context) =>
        InvokeActionAsync(() => _automation.ShowMainWindow(context.CancellationToken));

    public override async Task<GetScrollOffsetResponse> GetScrollOffset(
        ElementRequest request, ServerCallContext context) =>
        await InvokeAsync(async () =>
        {
            var r = await _automation.GetScrollOffset(
                request.AutomationId, Normalise(request.WindowId), context.CancellationToken).ConfigureAwait(false);
            // The offset fields are assigned only when a value exists. Otherwise they keep their
            // protobuf defaults of zero, alongside the mapped outcome.
            var response = new GetScrollOffsetResponse { Result = MapResult(r.Outcome), Detail = r.Detail ?? string.Empty };
            if (r.Value is not null)
            {
                response.OffsetY = r.Value.OffsetY;
                response.ExtentHeight = r.Value.ExtentHeight;
                response.ViewportHeight = r.Value.ViewportHeight;
            }
            return response;
        }).ConfigureAwait(false);

    public override Task<ElementActionResponse> SetScrollOffset(SetScrollOffsetRequest request, ServerCallContext context) =>
        InvokeActionAsync(() => _automation.SetScrollOffset(
            request.AutomationId, request.OffsetY, Normalise(request.WindowId), context.CancellationToken));

    // ======================================================================
    // Helpers
    // ======================================================================

    private static string? Normalise(string raw) => string.IsNullOrEmpty(raw) ? null : raw;

    /// <summary>
    /// Any outcome not listed here becomes Unspecified instead of throwing, so a new automation
    /// outcome still produces a response.
    /// </summary>
    private static GenResult MapResult(UiActionResult result) => result switch
    {
        UiActionResult.Ok => GenResult.Ok,
        UiActionResult.NotFound => GenResult.NotFound,
        UiActionResult.NotVisible => GenResult.NotVisible,
        UiActionResult.NotEnabled => GenResult.NotEnabled,
        UiActionResult.NotInteractable => GenResult.NotInteractable,
        UiActionResult.AppNotReady => GenResult.AppNotReady,
        _ => GenResult.Unspecified,
    };

    /// <summary>
    /// Translates only the listed navigation and editing keys. Any other value, Unspecified
    /// included, throws an InvalidArgument RpcException. SendKey calls this before InvokeAsync, so
    /// the exception is not wrapped again.
    /// </summary>
    private static UiKey MapKey(GenKey key) => key switch
    {
        GenKey.Enter => UiKey.Enter,
        GenKey.Tab => UiKey.Tab,
        GenKey.Escape => UiKey.Escape,
        GenKey.Space => UiKey.Space,
        GenKey.Backspace => UiKey.Backspace,
        GenKey.Delete => UiKey.Delete,
        GenKey.Left => UiKey.Left,
        GenKey.Right => UiKey.Right,
        GenKey.Up => UiKey.Up,
        GenKey.Down => UiKey.Down,
        GenKey.Home => UiKey.Home,
        GenKey.End => UiKey.End,
        GenKey.PageUp => UiKey.PageUp,
        GenKey.PageDown => UiKey.PageDown,
        _ => throw new RpcException(new Status(StatusCode.InvalidArgument, $"Unsupported UiKey '{key}'.")),
    };

    /// <summary>
    /// An unlisted modifier maps to None, the identity for the OR in SendKey, so it is ignored.
    /// </summary>
    private static UiKeyModifier MapModifier(GenModifier modifier) => modifier switch
    {
        GenModifier.Control => UiKeyModifier.Control,
        GenModifier.Shift => UiKeyModifier.Shift,
        GenModifier.Alt => UiKeyModifier.Alt,
        GenModifier.Meta => UiKeyModifier.Meta,
        _ => UiKeyModifier.None,
    };

    /// <summary>
    /// A null state, as passed when the service returned no window info, falls through to the
    /// discard arm and gives Unspecified.
    /// </summary>
    private static GenState MapWindowState(UiWindowState? state) => state switch
    {
        UiWindowState.Normal => GenState.Normal,
        UiWindowState.Minimized => GenState.Minimized,
        UiWindowState.Maximized => GenState.Maximized,
        UiWindowState.FullScreen => GenState.FullScreen,
        _ => GenState.Unspecified,
    };

    /// <summary>
    /// Shared path for calls whose service result carries only an outcome and a detail. It maps
    /// both into ElementActionResponse inside InvokeAsync, so the error translation is the same as
    /// for the reads.
    /// </summary>
    private async Task<ElementActionResponse> InvokeActionAsync(Func<Task<UiResult>> work) =>
        await InvokeAsync(async () =>
        {
            var r = await work().ConfigureAwait(false);
            return new ElementActionResponse { Result = MapResult(r.Outcome), Detail = r.Detail ?? string.Empty };
        }).ConfigureAwait(false);

    /// <summary>
    /// Catch order matters. ArgumentException, RpcException and OperationCanceledException are
    /// handled before the catch-all, so only unexpected failures are logged as errors and reported
    /// as Internal.
    /// </summary>
    private async Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> work)
    {
        try
        {
            return await work().ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            _logger.Warn(ex, "UiAutomation RPC rejected invalid request.");
            // The exception message goes to the client as the status detail, and the original
            // exception is attached to the Status.
            throw new RpcException(new Status(StatusCode.InvalidArgument, ex.Message, ex));
        }
        catch (RpcException)
        {
            // An RpcException raised inside the work is rethrown unchanged, so its status code is
            // not rewritten to Internal.
            throw;
        }
        catch (OperationCanceledException)
        {
            // This also catches TaskCanceledException, which derives from
            // OperationCanceledException. Cancellation is not logged, and the exception's own
            // message is replaced by a fixed text.
            throw new RpcException(new Status(StatusCode.Cancelled, "UiAutomation RPC cancelled."));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "UiAutomation RPC handler failed unexpectedly.");
            // Metadata keys ending in "-bin" carry binary values in gRPC. The full ex.ToString()
            // text, including the stack trace, is UTF-8 encoded and sent as a trailer next to the
            // short message.
            var trailers = new Metadata { { "exception-detail-bin", Encoding.UTF8.GetBytes(ex.ToString()) } };
            throw new RpcException(new Status(StatusCode.Internal, ex.Message, ex), trailers);
        }
    }
}
