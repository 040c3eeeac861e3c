using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxraRia.UiAutomation;

/// <summary>
/// Service surface for purely non-visual UI automation.
///
/// All implementations interact with the UI by Avalonia AutomationProperties.AutomationId.
/// Action flows surface a structured Result the caller can branch on without text scraping.
///
/// Every method has an optional windowId parameter. When omitted, it falls back to the main window.
/// All methods are async and accept a CancellationToken for cancellation support.
/// </summary>
public interface IUiAutomationService
{
    Task<Result<UiElement>> FindElement(string automationId, string? windowId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// An automationId need not be unique, so this returns every match in the window.
    /// </summary>
    Task<Result<IReadOnlyList<UiElement>>> FindElements(string automationId, string? windowId = null, CancellationToken cancellationToken = default);
    Task<Result> Tap(string automationId, string? windowId = null, CancellationToken cancellationToken = default);
    Task<Result> SetValue(string automationId, string value, string? windowId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Modifiers is a flags value; pass UiKeyModifier.None for a bare key press.
    /// </summary>
    Task<Result> SendKey(string automationId, UiKey key, UiKeyModifier modifiers, string? windowId = null, CancellationToken cancellationToken = default);
    Task<Result<string>> GetRenderedText(string automationId, string? windowId = null, CancellationToken cancellationToken = default);
    Task<Result<string>> GetInnerRenderedText(string automationId, string? windowId = null, CancellationToken cancellationToken = default);
    Task<Result<UiToolTipInfo>> GetToolTipInfo(string automationId, string? windowId = null, CancellationToken cancellationToken = default);
    Task<Result<bool>> GetToggleState(string automationId, string? windowId = null, CancellationToken cancellationToken = default);
    Task<Result> Focus(string automationId, string? windowId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The item is picked by its text, not by an automation id.
    /// </summary>
    Task<Result> SelectListItem(string automationId, string itemText, string? windowId = null, CancellationToken cancellationToken = default);
    Task<Result<IReadOnlyList<UiListItem>>> GetListItems(string automationId, string? windowId = null, CancellationToken cancellationToken = default);
    Task<Result> ScrollIntoView(string automationId, string? windowId = null, CancellationToken cancellationToken = default);
    Task<Result> Hover(string automationId, string? windowId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no automationId because it describes the window itself, the main one when windowId is
    /// omitted.
    /// </summary>
    Task<Result<UiWindowInfo>> GetWindowInfo(string? windowId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no windowId, so it always targets the main window.
    /// </summary>
    Task<Result> ShowMainWindow(CancellationToken cancellationToken = default);
    Task<Result<UiScrollOffset>> GetScrollOffset(string automationId, string? windowId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only the vertical offset can be set here.
    /// </summary>
    Task<Result> SetScrollOffset(string automationId, double offsetY, string? windowId = null, CancellationToken cancellationToken = default);
}
