/*
 * Drives an Avalonia UI for automation by finding controls by AutomationId and acting on them.
 * Public operations check their arguments on the calling thread, then run a closure on the UI
 * dispatcher. That closure resolves a window through the injected resolver, finds one control
 * through FindByAutomationId, FindCandidates and SearchTree, and acts on it through its automation
 * peer or its own properties. The result is a Result carrying a UiActionResult classification
 * rather than an exception. The search covers the logical tree, then visual descendants, then open
 * popups, sorts matches by screen position and refuses to pick among several. Hover injects a
 * pointer move either through a headless extension method found by reflection or through a raw
 * event built from a process-wide MouseDevice; the reflection handles are resolved once in static
 * initializers and may be null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IxraRia.Common.Logging;
using Pointer = Avalonia.Input.Pointer;

namespace IxraRia.UiAutomation;

/// <summary>
/// Apart from the test switch, all state is the resolver and logger held per instance plus static
/// reflection handles and the MouseDevice shared by every instance. Every public operation runs its
/// body on the Avalonia UI thread.
/// </summary>
public sealed class AvaloniaUiAutomationService : IUiAutomationService
{
    /// <summary>
    /// Maps an optional window id to an open Window. TryGetWindow uses it for most operations,
    /// while GetWindowInfo and ShowMainWindow call it directly.
    /// </summary>
    private readonly IWindowResolver _windowResolver;
    /// <summary>
    /// Written to only when a lookup finds several candidates and refuses to choose.
    /// </summary>
    private readonly ILogger _logger = LogManager.GetLogger();

    public AvaloniaUiAutomationService(IWindowResolver windowResolver)
    {
        // A null resolver is rejected here, so dispatched work can call it without checking.
        _windowResolver = windowResolver ?? throw new ArgumentNullException(nameof(windowResolver));
    }

    /// <summary>
    /// Tap fallback for menu parent items: the header has no InvokeProvider/TogglePeer and its
    /// real window is a non-focusable popup, so there is no user-equivalent of a left click —
    /// we open the submenu the same way the header itself does. Returns false for leaf items
    /// (no submenu), which the caller maps to a NotInteractable failure.
    /// </summary>
    internal static bool TryToggleMenuSubmenu(Control control)
    {
        if (control is MenuItem { HasSubMenu: true } menuItem)
        {
            // The flag is flipped rather than set, so one Tap opens a closed submenu and a second
            // Tap on the same parent closes it again.
            menuItem.IsSubMenuOpen = !menuItem.IsSubMenuOpen;
            return true;
        }

        // Leaf menu items and any control that is not a MenuItem end up here.
        return false;
    }

    /// <summary>True when the reflective RawPointerEventArgs injection path was constructible.</summary>
    internal static bool IsRawPointerInjectionAvailable =>
        PlatformInputProp != null && RawPointerEventArgsCtor != null && SharedMouseDevice != null;

    /// <summary>
    /// Test seam: forces the raw-pointer path even when the headless
    /// mouse-move injection is available.
    /// </summary>
    internal static bool ForceRawPointerInjection { get; set; }

    // ReSharper disable once InconsistentNaming
    private static readonly MethodInfo? HeadlessMouseMove =
        Type.GetType("Avalonia.Headless.HeadlessWindowExtensions, Avalonia.Headless")
            ?.GetMethod("MouseMove", new[] { typeof(TopLevel), typeof(Point), typeof(RawInputModifiers) });

    // ReSharper disable once InconsistentNaming
    private static readonly ConstructorInfo? RawPointerEventArgsCtor =
        typeof(RawPointerEventArgs).GetConstructor(
            BindingFlags.Public | BindingFlags.Instance,
            new[] { typeof(IInputDevice), typeof(ulong), typeof(IInputRoot), typeof(RawPointerEventType), typeof(Point), typeof(RawInputModifiers) });

    // ReSharper disable once InconsistentNaming
    private static readonly PropertyInfo? PlatformInputProp =
        typeof(ITopLevelImpl).GetProperty("Input", BindingFlags.Public | BindingFlags.Instance);

    /// <summary>
    /// Built once per process. It stays null when any reflective step in CreateMouseDevice fails,
    /// and Hover then reports AppNotReady on its raw-pointer path.
    /// </summary>
    private static readonly MouseDevice? SharedMouseDevice = CreateMouseDevice();

    private static void ValidateAutomationId(string automationId)
    {
        // Null throws ArgumentNullException and empty or whitespace-only text throws
        // ArgumentException. Callers run this before dispatching, so bad ids reach them as
        // exceptions, not as Result failures.
        ArgumentNullException.ThrowIfNull(automationId);
        if (string.IsNullOrWhiteSpace(automationId))
        {
            throw new ArgumentException("AutomationId must not be empty.", nameof(automationId));
        }
    }

    private static UiElement BuildElementInfo(Control control)
    {
        // Focus is decided by comparing references with the element the control's top level
        // reports as focused. A control with no top level or no focus manager always reports
        // unfocused.
        var focused = TopLevel.GetTopLevel(control)?.FocusManager?.GetFocusedElement();
        // Visibility and enabledness are the effective values, so a visible child inside a hidden
        // or disabled parent reports hidden or disabled.
        return new UiElement(
            control.IsEffectivelyVisible,
            control.IsEffectivelyEnabled,
            ReferenceEquals(focused, control),
            ReadRenderedText(control));
    }

    private static string? ReadRenderedText(Control control)
    {
        // Prefer the concrete render surface the control draws into: a TextPresenter
        // exposes the live TextLayout. Fall back to a TextBlock control itself, then to
        // a ContentControl whose content is a plain string.
        var presenter = control as TextPresenter ?? control.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
        // With no presenter, or a presenter whose layout is null, the code falls through to the
        // TextBlock and ContentControl checks.
        var layout = presenter?.TextLayout;
        if (layout != null)
        {
            var sb = new StringBuilder();
            // Runs are appended in line order with no separator between lines, so the result is
            // the runs' own characters joined end to end.
            foreach (var line in layout.TextLines)
            {
                foreach (var run in line.TextRuns)
                {
                    sb.Append(run.Text.Span);
                }
            }
            return sb.ToString();
        }

        // A TextBlock gets here only when no TextPresenter layout was found; its Text or its
        // inlines are read instead.
        if (control is TextBlock tb)
        {
            return ReadTextBlockText(tb);
        }

        // Only string content counts. A ContentControl holding a control or a model object yields
        // null, which GetRenderedText turns into a NotInteractable failure.
        return control is ContentControl { Content: string content } ? content : null;
    }

    /// <summary>
    /// Only these navigation and editing keys are supported. Any other UiKey value throws, and
    /// SendKey maps the key before dispatching, so the exception reaches the caller directly.
    /// </summary>
    private static PhysicalKey MapKey(UiKey key) => key switch
    {
        UiKey.Enter => PhysicalKey.Enter,
        UiKey.Tab => PhysicalKey.Tab,
        UiKey.Escape => PhysicalKey.Escape,
        UiKey.Space => PhysicalKey.Space,
        UiKey.Backspace => PhysicalKey.Backspace,
        UiKey.Delete => PhysicalKey.Delete,
        UiKey.Left => PhysicalKey.ArrowLeft,
        UiKey.Right => PhysicalKey.ArrowRight,
        UiKey.Up => PhysicalKey.ArrowUp,
        UiKey.Down => PhysicalKey.ArrowDown,
        UiKey.Home => PhysicalKey.Home,
        UiKey.End => PhysicalKey.End,
        UiKey.PageUp => PhysicalKey.PageUp,
        UiKey.PageDown => PhysicalKey.PageDown,
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Unsupported UiKey.")
    };

    private static KeyModifiers MapModifiers(UiKeyModifier modifiers)
    {
        // Each flag is tested on its own, so combinations carry over. For example, Control|Shift
        // becomes KeyModifiers.Control|KeyModifiers.Shift, and zero stays None.
        var result = KeyModifiers.None;
        if ((modifiers & UiKeyModifier.Control) != 0) result |= KeyModifiers.Control;
        if ((modifiers & UiKeyModifier.Shift) != 0) result |= KeyModifiers.Shift;
        if ((modifiers & UiKeyModifier.Alt) != 0) result |= KeyModifiers.Alt;
        if ((modifiers & UiKeyModifier.Meta) != 0) result |= KeyModifiers.Meta;
        return result;
    }

    private static KeyEventArgs BuildKeyEventArgs(
        RoutedEvent routedEvent, IInputElement source, PhysicalKey physicalKey, KeyModifiers modifiers)
    {
        // Key is derived from the physical key through the QWERTY mapping, so handlers that test
        // Key see the US-layout key for that position. The event is marked as bubbling from the
        // given source.
        return new KeyEventArgs
        {
            RoutedEvent = routedEvent,
            Key = physicalKey.ToQwertyKey(),
            PhysicalKey = physicalKey,
            Route = RoutingStrategies.Bubble,
            Source = source,
            KeyDeviceType = KeyDeviceType.Keyboard,
            KeyModifiers = modifiers
        };
    }

    /// <summary>
    /// The user-facing text of an item: the string itself, its ToString(), or a
    /// common display property when ToString() only yields the type name.
    /// </summary>
    private static string ItemAsText(object? item)
    {
        // Null items become the empty string, so they can only match an empty itemText.
        if (item == null) return string.Empty;
        if (item is string s) return s;
        var type = item.GetType();
        // ToString may return null; that case and the type-name cases both trigger the property
        // lookup below.
        var text = item.ToString();

        // Generic records/objects ToString() to their type name (e.g. "CountryDto"),
        // which the test then sees as the item's Text with IsSelected=false. Try the common
        // display properties first so the user-facing label always surfaces.
        if (string.IsNullOrEmpty(text) || text == type.FullName || text == type.ToString())
        {
            // Properties are tried in this order and the first non-empty string wins. For example,
            // an item with Name "France" and Code "FR" yields "France". Properties that are absent
            // or not typed as string are skipped.
            foreach (var name in new[] { "Name", "Title", "DisplayName", "Code" })
            {
                var prop = type.GetProperty(name);
                var val = prop?.GetValue(item) as string;
                if (!string.IsNullOrEmpty(val)) return val!;
            }
        }

        // When no display property gives a value, the type-name text from ToString is returned
        // unchanged.
        return text ?? string.Empty;
    }

    /// <summary>
    /// Recursive child-model search matching item VALUE text (not container text).
    /// </summary>
    private static object? FindInTree(IEnumerable? items, string itemText)
    {
        // The search is depth-first and pre-order. An item is tested before its children, and each
        // earlier sibling's whole subtree is searched before the next sibling, so the first match
        // in that order wins.
        if (items == null) return null;
        foreach (var item in items)
        {
            if (string.Equals(ItemAsText(item), itemText, StringComparison.Ordinal))
            {
                return item;
            }

            // Children are read by reflection from any item with a public Children property that
            // is IEnumerable. Items without one, and null items, end the recursion on that branch.
            var childrenProp = item?.GetType().GetProperty("Children")?.GetValue(item) as IEnumerable;
            var found = FindInTree(childrenProp, itemText);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>TextBlock text; falls back to its rendered inlines.</summary>
    private static string ReadTextBlockText(TextBlock textBlock)
    {
        // An empty Text falls back to the inlines, so a TextBlock built only from Runs still
        // yields text.
        return !string.IsNullOrEmpty(textBlock.Text)
            ? textBlock.Text
            : ExtractInlineText(textBlock.Inlines);
    }

    /// <summary>
    /// True when a TextBlock sits between <paramref name="descendant"/> and
    /// <paramref name="root"/> in the visual tree, so its text is already read
    /// through that outer TextBlock.
    /// </summary>
    private static bool HasTextBlockAncestorBelow(Visual descendant, Visual root)
    {
        // The walk stops before the root, so a root that is itself a TextBlock does not count.
        // Only TextBlocks strictly between the descendant and the root cause a true result.
        for (var parent = descendant.GetVisualParent(); parent != null && !ReferenceEquals(parent, root); parent = parent.GetVisualParent())
        {
            if (parent is TextBlock)
            {
                return true;
            }
        }
        return false;
    }

    // The command-bar pattern (Run|FontIcon|Run, InlineUIContainer|Run) reads its
    // text from Inlines, not Text, and wraps some runs in a TextBlock child inside an
    // InlineUIContainer. Recursive inline walk handles all those shapes.
    private static string ExtractInlineText(InlineCollection? inlines)
    {
        // Null inlines give an empty string rather than throwing.
        if (inlines == null) return string.Empty;
        var sb = new StringBuilder();
        AppendInlineText(inlines, sb);
        return sb.ToString();
    }

    private static void AppendInlineText(InlineCollection inlines, StringBuilder sb)
    {
        foreach (var inline in inlines)
        {
            // Inline kinds not listed below add nothing, including an InlineUIContainer whose
            // child is not a TextBlock.
            switch (inline)
            {
                case Run run:
                    sb.Append(run.Text);
                    break;
                case LineBreak:
                    // A LineBreak is kept as a newline so multi-line inline text keeps its breaks.
                    sb.Append('\n');
                    break;
                case Avalonia.Controls.Documents.Span span:
                    // Styled spans such as bold or italic derive from Span, so their nested runs
                    // are read by this recursion.
                    AppendInlineText(span.Inlines, sb);
                    break;
                case InlineUIContainer container when container.Child is TextBlock tb:
                    // A nested TextBlock uses its Text when non-empty and otherwise its own
                    // inlines, which can recurse again.
                    sb.Append(!string.IsNullOrEmpty(tb.Text) ? tb.Text : ExtractInlineText(tb.Inlines));
                    break;
            }
        }
    }

    /// <summary>
    /// Selects by model index and scrolls the selected item into view.
    /// </summary>
    private static Result SelectFromListBox(ListBox listBox, string automationId, string itemText)
    {
        // ItemsSource takes precedence, and Items is read only when no source is bound, so the
        // index below counts positions in the model collection.
        var items = listBox.ItemsSource ?? listBox.Items;
        // Tracks the model position of each item. For items "A", "B", "B", selecting "B" stops at
        // index 1, so duplicates resolve to the first occurrence.
        int index = 0;
        foreach (var item in items)
        {
            if (string.Equals(ItemAsText(item), itemText, StringComparison.Ordinal))
            {
                // Selection is set before scrolling, and both use the same index, so the item
                // scrolled into view is the one just selected.
                listBox.SelectedIndex = index;
                listBox.ScrollIntoView(index);
                return Result.Ok;
            }
            index++;
        }
        // Reported as NotFound, which differs from the NotInteractable result used when the target
        // is not a list at all.
        return Result.Fail(UiActionResult.NotFound, $"No item with text '{itemText}' found in '{automationId}'.");
    }

    /// <summary>
    /// Selects via the container peer's children (non-ListBox containers).
    /// </summary>
    private static Result SelectViaSelectionPeer(AutomationPeer containerPeer, string automationId, string itemText)
    {
        // Only direct child peers are checked. A peer with the matching name that cannot be
        // selected is skipped, and the search goes on to later children.
        var itemPeers = containerPeer.GetChildren();
        foreach (var itemPeer in itemPeers)
        {
            if (itemPeer is ISelectionItemProvider selectable
                && string.Equals(itemPeer.GetName(), itemText, StringComparison.Ordinal))
            {
                // The first selectable peer whose name matches exactly is selected; later peers
                // with the same name are ignored.
                selectable.Select();
                return Result.Ok;
            }
        }
        return Result.Fail(UiActionResult.NotFound, $"No item with text '{itemText}' found in '{automationId}' (peer-traversed).");
    }

    private static IReadOnlyList<UiListItem> GetTreeViewItems(TreeView tree)
    {
        // Only top-level items of ItemsSource are listed, without descending into Children as
        // FindInTree does. When no source is bound, the result is empty.
        var items = tree.ItemsSource ?? Array.Empty<object>();
        var result = items.Cast<object>()
            .Select(item => new UiListItem(ItemAsText(item), ReferenceEquals(item, tree.SelectedItem)))
            .ToList();
        return result;
    }

    private static IReadOnlyList<UiListItem> GetAutoCompleteItems(AutoCompleteBox box)
    {
        // As with the tree, only ItemsSource is read, and selection is matched by reference.
        var items = box.ItemsSource ?? Array.Empty<object>();
        var result = items.Cast<object>()
            .Select(item => new UiListItem(ItemAsText(item), ReferenceEquals(item, box.SelectedItem)))
            .ToList();
        return result;
    }

    private static IReadOnlyList<UiListItem> GetListBoxItems(ListBox listBox)
    {
        var items = listBox.ItemsSource ?? listBox.Items;
        // The set uses default equality, so if items override Equals (such as records), every item
        // equal to a selected one reports as selected.
        var selected = listBox.SelectedItems?.Cast<object>().ToHashSet() ?? new HashSet<object>();
        var result = items.Cast<object>()
            .Select(item => new UiListItem(ItemAsText(item), selected.Contains(item)))
            .ToList();
        return result;
    }

    /// <summary>
    /// Enumerates via peer children; selection only reliable for items that
    /// implement ISelectionItemProvider.
    /// </summary>
    private static IReadOnlyList<UiListItem> GetItemsViaSelectionPeer(AutomationPeer containerPeer)
    {
        // Child peers that cannot be selected are still listed, with IsSelected false.
        var itemPeers = containerPeer.GetChildren();
        var result = itemPeers.Select(itemPeer =>
        {
            var text = itemPeer.GetName();
            // The item's text is the peer's name, which may differ from the model text that
            // ItemAsText would produce.
            var isSelected = itemPeer is ISelectionItemProvider { IsSelected: true };
            return new UiListItem(text, isSelected);
        }).ToList();
        return result;
    }

    /// <summary>
    /// Queues the work on the Avalonia UI thread at Default priority and awaits its return value.
    /// The work delegates here do not read the token themselves, so it only affects the dispatcher
    /// operation. The struct constraint means the Result types passed through are value types.
    /// </summary>
    private static async Task<TResult> Dispatch<TResult>(Func<TResult> work, CancellationToken cancellationToken)
        where TResult : struct
        => await Dispatcher.UIThread.InvokeAsync(work, DispatcherPriority.Default, cancellationToken);

    /// <summary>
    /// Ambiguity is reported as NotInteractable and absence as NotFound. The operation name comes
    /// from the calling member, so a call inside Tap's lambda produces messages that start with
    /// Tap.
    /// </summary>
    private static Result FailNotFoundOrAmbiguous(string automationId, bool ambiguous, [CallerMemberName] string? op = null) =>
        ambiguous
            ? Result.Fail(UiActionResult.NotInteractable, $"{op} target '{automationId}' is ambiguous: multiple matching elements.")
            : Result.Fail(UiActionResult.NotFound, $"{op} target '{automationId}' not found.");

    /// <summary>
    /// Same classification and wording as the non-generic form, for operations that return a value.
    /// </summary>
    private static Result<T> FailNotFoundOrAmbiguous<T>(string automationId, bool ambiguous, [CallerMemberName] string? op = null) =>
        ambiguous
            ? Result<T>.Fail(UiActionResult.NotInteractable, $"{op} target '{automationId}' is ambiguous: multiple matching elements.")
            : Result<T>.Fail(UiActionResult.NotFound, $"{op} target '{automationId}' not found.");

    private static MouseDevice? CreateMouseDevice()
    {
        try
        {
            // All three members are looked up reflectively by exact public signature, and any one
            // that is absent leaves its handle null.
            var pointerCtor = typeof(Pointer).GetConstructor(
                BindingFlags.Public | BindingFlags.Instance,
                new[] { typeof(int), typeof(PointerType), typeof(bool) });
            var mouseDeviceCtor = typeof(MouseDevice).GetConstructor(
                BindingFlags.Public | BindingFlags.Instance,
                new[] { typeof(Pointer) });
            var nextFreeId = typeof(Pointer).GetMethod(
                "GetNextFreeId",
                BindingFlags.Public | BindingFlags.Static,
                Type.EmptyTypes);

            // Uses the next free pointer id when GetNextFreeId exists and returns an int, and
            // otherwise falls back to id 1.
            var id = nextFreeId?.Invoke(null, null) is int n ? n : 1;
            // The pointer is created as a mouse pointer with true as the third constructor
            // argument.
            var pointer = pointerCtor?.Invoke(new object[] { id, PointerType.Mouse, true }) as Pointer;
            // A missing pointer or MouseDevice constructor yields null instead of a partly built
            // device.
            return (pointer == null) ? null : mouseDeviceCtor?.Invoke(new object[] { pointer }) as MouseDevice;
        }
        catch (Exception)
        {
            // Any exception during reflective construction also yields null, so the static
            // initializer never throws and Hover reports the absence instead.
            return null;
        }
    }

    /// <summary>
    /// Normal and any state not listed here map to UiWindowState.Normal.
    /// </summary>
    private static UiWindowState MapWindowState(WindowState state) => state switch
    {
        WindowState.Minimized => UiWindowState.Minimized,
        WindowState.Maximized => UiWindowState.Maximized,
        WindowState.FullScreen => UiWindowState.FullScreen,
        _ => UiWindowState.Normal
    };

    /// <summary>
    /// Peer-reported offscreen/disabled → a single classification, mirroring
    /// tap() without invoking anything.
    /// </summary>
    private static Result? CheckPeerReady(AutomationPeer peer, string automationId, [CallerMemberName] string? op = null)
    {
        // Offscreen is checked first, so a control that is both offscreen and disabled reports
        // NotVisible. A null return means the peer is ready.
        if (peer.IsOffscreen())
            return Result.Fail(UiActionResult.NotVisible, $"{op} target '{automationId}' is offscreen (peer).");
        if (!peer.IsEnabled())
            return Result.Fail(UiActionResult.NotEnabled, $"{op} target '{automationId}' is disabled (peer).");
        return null;
    }

    /// <summary>
    /// Stable result order independent of tree insertion order:
    /// reading order by top-left position within the visual root (stable sort,
    /// so fully-tied entries keep tree order; controls without a position go last).
    /// Used by the logical-tree and visual-descendant result paths.
    /// </summary>
    private static List<Control> InReadingOrder(List<Control> controls)
    {
        // Zero or one control returns the same list instance without sorting.
        if (controls.Count < 2) return controls;

        // Sorts by Y and then X of each control's top-left corner. LINQ ordering is stable, so
        // exact ties keep tree order. For example, positions (100,10), (0,10) and (0,5) come out
        // as (0,5), (0,10), (100,10).
        return controls
            .Select(control => new { Control = control, Position = PositionInVisualRoot(control) })
            .OrderBy(match => match.Position?.Y ?? double.PositiveInfinity)
            .ThenBy(match => match.Position?.X ?? double.PositiveInfinity)
            .Select(match => match.Control)
            .ToList();
    }

    /// <summary>
    /// Translates the control's local origin into its visual root's coordinates. The result is null
    /// when the control is not attached to a root or has no valid transform to it.
    /// </summary>
    private static Point? PositionInVisualRoot(Control control)
        => control.GetVisualRoot() is Visual root
            ? control.TranslatePoint(default, root)
            : null;

    private bool TryGetWindow(string? windowId, out Window window, out (UiActionResult Result, string Message)? failure)
    {
        // Resolve is called even for a null or empty id; what that returns is up to the resolver.
        var resolved = _windowResolver.Resolve(windowId);
        if (resolved == null)
        {
            // The out window is only meaningful when true is returned; every caller returns the
            // failure first.
            window = null!;
            // With no id given the failure is AppNotReady, and with a named id that did not
            // resolve it is NotFound.
            failure = string.IsNullOrEmpty(windowId)
                ? (UiActionResult.AppNotReady, "No active window — the desktop application lifetime has no window to operate on.")
                : (UiActionResult.NotFound, $"Window '{windowId}' not found among open top-level windows.");
            return false;
        }

        window = resolved;
        failure = null;
        return true;
    }

    /// <summary>
    /// null/empty automationId targets the window's focused element, falling back to the
    /// window itself — the standard Avalonia key-dispatch routes unhandled key-down events
    /// to the focused element regardless, which is what lets window-level keybindings fire.
    /// </summary>
    private IInputElement? ResolveKeyEventTarget(Window window, string? automationId)
    {
        // An explicit id goes through the normal lookup, and an ambiguous match becomes null,
        // which SendKey reports as NotFound.
        if (!string.IsNullOrEmpty(automationId))
        {
            // The null-forgiving operator is used because the null-or-empty test above has already
            // ruled out null.
            return FindByAutomationId(window, automationId!, out _);
        }

        // With no id, the window's currently focused element is used, and the window itself when
        // nothing has focus.
        var focused = TopLevel.GetTopLevel(window)?.FocusManager?.GetFocusedElement();
        return (IInputElement?)focused ?? window;
    }

    /// <summary>
    /// Logical tree first (visual descendants as secondary, since Popups/Flyouts live
    /// outside the logical tree), then open popup hosts.
    /// </summary>
    private Control? FindByAutomationId(Window window, string automationId, out bool ambiguous)
    {
        ambiguous = false;
        // Candidates arrive in reading order, so when several controls are visible the warning
        // below reflects that sorted set.
        var matches = FindCandidates(window, automationId);
        if (matches.Count == 0)
        {
            return null;
        }

        // Prefer the visible candidate; sweep showed multiple controls can share
        // an id (e.g. an AutoCompleteBox's viewer popup ListBox) and only the
        // one rendered on screen is the actionable target.
        var visible = matches.Where(c => c.IsEffectivelyVisible).ToList();
        // With exactly one visible candidate, that one is returned even if hidden candidates share
        // the id.
        if (visible.Count == 1)
        {
            return visible[0];
        }

        // A lone hidden match is still returned so callers can report NotVisible or read its state
        // instead of NotFound.
        if (visible.Count == 0 && matches.Count == 1)
        {
            return matches[0];
        }

        // The remaining cases are two or more visible matches, or two or more hidden ones with
        // none visible. For example, three matches with two visible is ambiguous.
        _logger.Warn($"FindByAutomationId('{automationId}') matched {matches.Count} candidates ({visible.Count} visible); refusing to silently pick.");
        ambiguous = true;
        return null;
    }

    /// <summary>
    /// Matching candidates under <paramref name="root"/>, preferring
    /// the in-window search, then the first open Popup host whose content
    /// yields matches (the popup fallback applies only when the in-window search
    /// found nothing).
    /// </summary>
    private List<Control> FindCandidates(Control root, string automationId)
    {
        // The in-window search wins outright, so a popup control with the same id is not
        // considered while any in-window match exists.
        var candidates = SearchTree(root, automationId);
        if (candidates.Count > 0)
        {
            return candidates;
        }

        // Popups/Flyouts live outside the main logical tree (shared sweep trap);
        // walk open Popup hosts only as the last resort.
        foreach (var popup in root.GetVisualDescendants().OfType<Popup>().Where(p => p.IsOpen))
        {
            // A popup whose child is not a Control is skipped.
            if (popup.Child is Control popupRoot)
            {
                candidates = SearchTree(popupRoot, automationId);
                if (candidates.Count > 0)
                {
                    return candidates;
                }
            }
        }

        // Nothing matched anywhere, so an empty list is returned rather than null.
        return candidates;
    }

    /// <summary>
    /// Logical-then-visual search under <paramref name="root"/>, in reading order.
    /// </summary>
    private List<Control> SearchTree(Control root, string automationId)
    {
        // The root itself is included. Ids are compared with ordinal equality, so case and
        // whitespace must match exactly.
        var matches = root.GetSelfAndLogicalDescendants()
            .OfType<Control>()
            .Where(c => AutomationProperties.GetAutomationId(c) == automationId)
            .ToList();
        if (matches.Count == 0)
        {
            // Visual descendants are searched only when the logical search found nothing, so a
            // logical match hides any visual-only control with the same id.
            matches = root.GetSelfAndVisualDescendants()
                .OfType<Control>()
                .Where(c => AutomationProperties.GetAutomationId(c) == automationId)
                .ToList();
        }

        // Both branches are sorted the same way, so the order callers see does not depend on which
        // tree produced the matches.
        return InReadingOrder(matches);
    }

    public Task<Result<UiElement>> FindElement(
        string automationId, string? windowId = null, CancellationToken cancellationToken = default)
    {
        // Runs on the calling thread, so an invalid id throws before any UI work is queued.
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result<UiElement>.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous<UiElement>(automationId, ambiguous);

            // The snapshot is built on the UI thread, so visibility, enabledness, focus and text
            // are read together.
            return Result<UiElement>.Ok(BuildElementInfo(match));
        }, cancellationToken);
    }

    public Task<Result<IReadOnlyList<UiElement>>> FindElements(
        string automationId, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result<IReadOnlyList<UiElement>>.Fail(failure!.Value.Result, failure.Value.Message);

            // Unlike the single-element lookups, there is no ambiguity or visibility filtering:
            // every candidate, hidden ones included, is returned in reading order.
            var matches = FindCandidates(window, automationId);
            var infos = matches.Select(BuildElementInfo).ToList();
            // An empty match list is still a success, so callers see an empty list rather than
            // NotFound.
            return Result<IReadOnlyList<UiElement>>.Ok(infos);
        }, cancellationToken);
    }

    public Task<Result> Tap(string automationId, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous(automationId, ambiguous);

            // A fresh peer is taken for the matched control and is used both for the readiness
            // check and for picking the action.
            var peer = ControlAutomationPeer.CreatePeerForElement(match);
            // Offscreen or disabled targets fail before any provider is invoked, so nothing
            // changes in the UI.
            var notReady = CheckPeerReady(peer, automationId);
            if (notReady is { } failed)
                return failed;

            // Prefer the typed provider that matches the native click semantics — an
            // InvokeProvider for buttons/links, a toggle for check/toggle buttons.
            if (peer is IInvokeProvider invoke)
            {
                // Invoke is tried before toggle, so a peer implementing both is invoked.
                invoke.Invoke();
                return Result.Ok;
            }

            // The toggle provider is tried only when no invoke provider exists.
            if (peer is IToggleProvider toggle)
            {
                toggle.Toggle();
                return Result.Ok;
            }

            // MenuItem parent items are the one documented exception for tapping menu
            // items: Avalonia's MenuItemAutomationPeer exposes neither
            // InvokeProvider nor TogglePeer. The only user-equivalent of a left click on a
            // parent item is opening its submenu, so tap toggles it after the ordinary
            // peer checks above.
            if (TryToggleMenuSubmenu(match))
                return Result.Ok;

            // Reaching this point means the peer offered neither provider and the control was not
            // a MenuItem with a submenu.
            return Result.Fail(UiActionResult.NotInteractable,
                $"Tap target '{automationId}' ({match.GetType().Name}) exposes no IInvokeProvider/IToggleProvider peer.");
        }, cancellationToken);
    }

    public Task<Result> SetValue(
        string automationId, string value, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        // A null value throws to the caller, while an empty string is passed through as a valid
        // value.
        ArgumentNullException.ThrowIfNull(value);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous(automationId, ambiguous);

            var peer = ControlAutomationPeer.CreatePeerForElement(match);
            var notReady = CheckPeerReady(peer, automationId);
            if (notReady is { } failed)
                return failed;

            // The text goes to the peer's value provider rather than a control property, so
            // whatever that provider does with it applies.
            if (peer is IValueProvider valueProvider)
            {
                valueProvider.SetValue(value);
                return Result.Ok;
            }

            return Result.Fail(UiActionResult.NotInteractable,
                $"SetValue target '{automationId}' ({match.GetType().Name}) exposes no IValueProvider peer.");
        }, cancellationToken);
    }

    public Task<Result> SendKey(
        string automationId, UiKey key, UiKeyModifier modifiers, string? windowId = null,
        CancellationToken cancellationToken = default)
    {
        // Only null is rejected; an empty id is allowed and targets the focused element.
        ArgumentNullException.ThrowIfNull(automationId);
        // Mapped before dispatch, so an unsupported key throws to the caller before any UI work is
        // queued.
        var physicalKey = MapKey(key);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result.Fail(failure!.Value.Result, failure.Value.Message);

            // A null target means either no lookup match or an ambiguous one, and both are
            // reported as NotFound.
            var target = ResolveKeyEventTarget(window, automationId);
            if (target == null)
            {
                var message = string.IsNullOrEmpty(automationId)
                    ? "SendKey: no focused element on the resolved window."
                    : $"SendKey target '{automationId}' not found.";
                return Result.Fail(UiActionResult.NotFound, message);
            }

            // Route the injected key-down through the KeyBindings of
            // the target and its visual ancestors (bubbling up to the visual root) before
            // raising the routed event — otherwise no bound ICommand ever fires.
            var keyDown = BuildKeyEventArgs(InputElement.KeyDownEvent, target, physicalKey, MapModifiers(modifiers));
            // The walk starts at the target itself, so its own KeyBindings are tried before its
            // ancestors'.
            Visual? element = (Visual)target;
            // Each element's bindings are tried in order until one marks the event handled, and
            // that also stops the climb. For example, a binding on the window fires only if
            // nothing below it handled the key.
            while (element != null && !keyDown.Handled)
            {
                if (element is InputElement hostElement)
                {
                    // Bindings are copied first, so a command that changes KeyBindings does not
                    // disturb this loop.
                    foreach (var binding in hostElement.KeyBindings.ToArray())
                    {
                        if (keyDown.Handled)
                            break;
                        binding.TryHandle(keyDown);
                    }
                }
                element = element.GetVisualParent();
            }

            // The same event args are raised even after a binding handled them, so handlers see
            // Handled already set in that case.
            target.RaiseEvent(keyDown);
            // Key-up gets fresh args and skips the binding walk. The operation returns Ok whether
            // or not anything handled either event.
            target.RaiseEvent(BuildKeyEventArgs(InputElement.KeyUpEvent, target, physicalKey, MapModifiers(modifiers)));
            return Result.Ok;
        }, cancellationToken);
    }

    public Task<Result<string>> GetRenderedText(
        string automationId, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result<string>.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous<string>(automationId, ambiguous);

            // Reuses the presenter, TextBlock and string-content order; a null result means none
            // of them produced text.
            var text = ReadRenderedText(match);
            return text != null
                ? Result<string>.Ok(text)
                : Result<string>.Fail(UiActionResult.NotInteractable,
                    $"GetRenderedText target '{automationId}' ({match.GetType().Name}) has no rendered text. Wait for the control to render before reading; raw property values are not exposed by this contract.");
        }, cancellationToken);
    }

    public Task<Result<string>> GetInnerRenderedText(
        string automationId, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result<string>.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous<string>(automationId, ambiguous);

            // Collects effectively visible TextBlocks under the target, excluding the target
            // itself. Nested TextBlocks are dropped because the outer one already reads their
            // text, and empty texts are removed.
            var textBlocks = match.GetVisualDescendants()
                .OfType<TextBlock>()
                .Where(textBlock => textBlock.IsEffectivelyVisible)
                .Where(textBlock => !HasTextBlockAncestorBelow(textBlock, match))
                .Select(ReadTextBlockText)
                .Where(text => !string.IsNullOrEmpty(text))
                .ToList();
            // Hidden text and empty text both leave nothing, and that is reported as
            // NotInteractable rather than as an empty string.
            if (textBlocks.Count == 0)
            {
                return Result<string>.Fail(UiActionResult.NotInteractable,
                    $"GetInnerRenderedText target '{automationId}' ({match.GetType().Name}) has no visible descendant text. Wait for the control to render before reading.");
            }

            // Texts are joined with single spaces in visual-tree order, not reading order. For
            // example, "Save" and "Ctrl+S" become "Save Ctrl+S".
            return Result<string>.Ok(string.Join(" ", textBlocks));
        }, cancellationToken);
    }

    public Task<Result<UiToolTipInfo>> GetToolTipInfo(
        string automationId, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result<UiToolTipInfo>.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous<UiToolTipInfo>(automationId, ambiguous);

            // Only a string tip is reported. A tip that is a control or any other object gives
            // empty text, and the open flag is reported as-is.
            var info = new UiToolTipInfo(ToolTip.GetIsOpen(match), ToolTip.GetTip(match) as string ?? string.Empty);
            return Result<UiToolTipInfo>.Ok(info);
        }, cancellationToken);
    }

    public Task<Result<bool>> GetToggleState(
        string automationId, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result<bool>.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous<bool>(automationId, ambiguous);

            // There is no readiness check here, so disabled or offscreen toggles still report
            // their state.
            var peer = ControlAutomationPeer.CreatePeerForElement(match);
            if (peer is IToggleProvider toggle)
            {
                // Only On is true; both Off and Indeterminate report false.
                return Result<bool>.Ok(toggle.ToggleState == ToggleState.On);
            }

            return Result<bool>.Fail(UiActionResult.NotInteractable,
                $"GetToggleState target '{automationId}' ({match.GetType().Name}) exposes no IToggleProvider peer.");
        }, cancellationToken);
    }

    public Task<Result> Focus(
        string automationId, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous(automationId, ambiguous);

            var peer = ControlAutomationPeer.CreatePeerForElement(match);
            // Offscreen or disabled targets fail before focus is attempted, so the focused element
            // does not change.
            var notFocusable = CheckPeerReady(peer, automationId);
            if (notFocusable is { } failed)
                return failed;

            // Focus returns false when the control refuses focus, and that is reported as
            // NotInteractable.
            return match.Focus()
                ? Result.Ok
                : Result.Fail(UiActionResult.NotInteractable, $"Focus target '{automationId}' rejected the focus.");
        }, cancellationToken);
    }

    public Task<Result> SelectListItem(
        string automationId, string itemText, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        // A null item text throws to the caller; an empty one is allowed and can only match items
        // whose text is empty.
        ArgumentNullException.ThrowIfNull(itemText);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous(automationId, ambiguous);

            // A hidden list reports NotVisible rather than
            // attempting a selection.
            if (!match.IsEffectivelyVisible)
            {
                return Result.Fail(UiActionResult.NotVisible, $"SelectListItem target '{automationId}' is not effectively visible.");
            }

            // ListBox is handled through its model collection before any peer is created.
            if (match is ListBox listBox)
            {
                return SelectFromListBox(listBox, automationId, itemText);
            }

            // TreeView is ItemsControl but not SelectingItemsControl
            if (match is TreeView tree)
            {
                // Only ItemsSource is searched, including nested Children, so a tree filled
                // through Items finds nothing.
                var item = FindInTree(tree.ItemsSource, itemText);
                if (item == null)
                {
                    return Result.Fail(UiActionResult.NotFound, $"No tree item with text '{itemText}' found in '{automationId}'.");
                }

                // The model object is assigned as SelectedItem directly, without expanding its
                // ancestors.
                tree.SelectedItem = item;
                return Result.Ok;
            }

            // AutoCompleteBox is not a SelectingItemsControl either
            if (match is AutoCompleteBox autoComplete)
            {
                // Only top-level source items are compared, with the same text rules as the
                // ListBox path, and the first exact match is assigned.
                foreach (var item in autoComplete.ItemsSource ?? Array.Empty<object>())
                {
                    if (string.Equals(ItemAsText(item), itemText, StringComparison.Ordinal))
                    {
                        autoComplete.SelectedItem = item;
                        return Result.Ok;
                    }
                }
                return Result.Fail(UiActionResult.NotFound, $"No item with text '{itemText}' found in '{automationId}'.");
            }

            // Other controls are handled only when their peer is a selection container; anything
            // else is NotInteractable.
            var containerPeer = ControlAutomationPeer.CreatePeerForElement(match);
            if (containerPeer is not ISelectionProvider)
            {
                return Result.Fail(UiActionResult.NotInteractable,
                    $"SelectListItem target '{automationId}' ({match.GetType().Name}) is neither a ListBox nor an ISelectionProvider peer.");
            }

            return SelectViaSelectionPeer(containerPeer, automationId, itemText);
        }, cancellationToken);
    }

    public Task<Result<IReadOnlyList<UiListItem>>> GetListItems(
        string automationId, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result<IReadOnlyList<UiListItem>>.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous<IReadOnlyList<UiListItem>>(automationId, ambiguous);

            // The control types are checked in the same order as SelectListItem, so each type is
            // listed from the same model collection it is selected from.
            if (match is ListBox listBox)
            {
                return Result<IReadOnlyList<UiListItem>>.Ok(GetListBoxItems(listBox));
            }

            // AutoCompleteBox and TreeView are ItemsControl but not
            // SelectingItemsControl — route them through their own ItemsSource model,
            // mirroring SelectListItem, rather than failing NotInteractable.
            if (match is AutoCompleteBox autoComplete)
            {
                return Result<IReadOnlyList<UiListItem>>.Ok(GetAutoCompleteItems(autoComplete));
            }

            if (match is TreeView tree)
            {
                return Result<IReadOnlyList<UiListItem>>.Ok(GetTreeViewItems(tree));
            }

            // Containers handled through peers report peer names, which may differ from the model
            // text used by the ListBox path.
            var containerPeer = ControlAutomationPeer.CreatePeerForElement(match);
            if (containerPeer is not ISelectionProvider)
            {
                return Result<IReadOnlyList<UiListItem>>.Fail(UiActionResult.NotInteractable,
                    $"GetListItems target '{automationId}' ({match.GetType().Name}) is neither a ListBox nor an ISelectionProvider peer.");
            }

            return Result<IReadOnlyList<UiListItem>>.Ok(GetItemsViaSelectionPeer(containerPeer));
        }, cancellationToken);
    }

    public Task<Result> ScrollIntoView(
        string automationId, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous(automationId, ambiguous);

            // No visibility or readiness check happens here; once the control is found the request
            // is made and Ok is returned.
            match.BringIntoView();
            return Result.Ok;
        }, cancellationToken);
    }

    public Task<Result> Hover(
        string automationId, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous(automationId, ambiguous);

            // Only effective visibility is checked; a disabled control can still be hovered.
            if (!match.IsEffectivelyVisible)
                return Result.Fail(UiActionResult.NotVisible, $"Hover target '{automationId}' is not effectively visible.");

            // Takes the centre of the control's bounds in its own coordinates and translates it to
            // window coordinates. For example, a 80x20 control at window offset (10,30) gives
            // (50,40).
            var point = match.TranslatePoint(
                new Point(match.Bounds.Width / 2, match.Bounds.Height / 2), window);
            if (point == null)
                return Result.Fail(UiActionResult.NotInteractable, $"Hover target '{automationId}' has no valid transform to its window.");

            // Prefer Avalonia's own headless injection when it is available.
            // Reflective: the headless
            // package is not referenced directly; ForceRawPointerInjection forces
            // the raw path instead.
            if (!ForceRawPointerInjection && HeadlessMouseMove != null)
            {
                // Called as a static method with the window, the point and no modifiers.
                HeadlessMouseMove.Invoke(null, new object[] { window, point.Value, RawInputModifiers.None });
                return Result.Ok;
            }

            // The remaining checks each report AppNotReady, so a raw-path failure is never
            // confused with a lookup failure.
            if (SharedMouseDevice == null)
            {
                return Result.Fail(UiActionResult.AppNotReady, "Hover: MouseDevice reflection construction is unavailable (Avalonia internals changed).");
            }

            if (window.PlatformImpl == null)
            {
                return Result.Fail(UiActionResult.AppNotReady, "Hover: the window has no platform implementation (window not initialized).");
            }

            // Resolve ITopLevelImpl.Input via the cached reflection
            // accessor and feed it a raw move event from the shared
            // process-lifetime MouseDevice.
            var inputDispatcher = PlatformInputProp?.GetValue(window.PlatformImpl) as Action<RawInputEventArgs>;
            if (inputDispatcher == null)
            {
                return Result.Fail(UiActionResult.AppNotReady, "Hover: ITopLevelImpl.Input is unavailable (Avalonia internals changed).");
            }
            if (RawPointerEventArgsCtor == null)
            {
                return Result.Fail(UiActionResult.AppNotReady, "Hover: RawPointerEventArgs constructor is unavailable (Avalonia internals changed).");
            }
            // Builds a raw move at the computed point with the shared mouse device, the window as
            // input root, a millisecond timestamp from TickCount64 and no modifiers.
            var rawEvent = (RawInputEventArgs)RawPointerEventArgsCtor.Invoke(new object[]
            {
                SharedMouseDevice,
                (ulong)Environment.TickCount64,
                window,
                RawPointerEventType.Move,
                point.Value,
                RawInputModifiers.None
            });
            // The event is passed to the platform input callback, so it goes through the same path
            // as a real pointer move.
            inputDispatcher(rawEvent);
            return Result.Ok;
        }, cancellationToken);
    }

    public Task<Result<UiWindowInfo>> GetWindowInfo(string? windowId = null, CancellationToken cancellationToken = default)
    {
        return Dispatch(() =>
        {
            // An empty id resolves the main window here, whereas TryGetWindow passes the empty id
            // to Resolve.
            var window = string.IsNullOrEmpty(windowId)
                ? _windowResolver.ResolveMain()
                : _windowResolver.Resolve(windowId);

            if (window == null)
            {
                return string.IsNullOrEmpty(windowId)
                    ? Result<UiWindowInfo>.Fail(UiActionResult.AppNotReady, "GetWindowInfo: the desktop application lifetime has no main window.")
                    : Result<UiWindowInfo>.Fail(UiActionResult.NotFound, $"GetWindowInfo: window '{windowId}' not found among open top-level windows.");
            }

            // Window.Position is expressed in device pixels, while ClientSize is in
            // DIPs; convert the position with the render scaling so both are
            // reported in DIPs.
            var dipPosition = window.Position.ToPoint(window.RenderScaling);

            return Result<UiWindowInfo>.Ok(new UiWindowInfo(
                window.IsVisible,
                dipPosition.X,
                dipPosition.Y,
                window.ClientSize.Width,
                window.ClientSize.Height,
                window.CanResize,
                MapWindowState(window.WindowState)));
        }, cancellationToken);
    }

    public Task<Result> ShowMainWindow(CancellationToken cancellationToken = default)
    {
        return Dispatch(() =>
        {
            // Only the main window can be shown; there is no window id parameter.
            var window = _windowResolver.ResolveMain();
            if (window == null)
            {
                return Result.Fail(UiActionResult.AppNotReady, "ShowMainWindow: the desktop application lifetime has no main window.");
            }

            // Reveal without activation.
            if (!window.IsVisible)
            {
                // ShowActivated is set before Show, so the window becomes visible without taking
                // focus.
                window.ShowActivated = false;
                window.Show();
            }

            // Restore only from Minimized; any other
            // window state is left as it is.
            if (window.WindowState == WindowState.Minimized)
            {
                // Maximized or full-screen windows keep their state; only a minimized one is
                // restored.
                window.WindowState = WindowState.Normal;
            }

            return Result.Ok;
        }, cancellationToken);
    }

    public Task<Result<UiScrollOffset>> GetScrollOffset(
        string automationId, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result<UiScrollOffset>.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous<UiScrollOffset>(automationId, ambiguous);

            // The search order is the control itself, then its first visual descendant
            // ScrollViewer, then its nearest ancestor one. A list control therefore reports its
            // own inner scroller rather than an outer page scroller.
            var scrollViewer = (match as ScrollViewer)
                ?? match.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault()
                ?? match.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault();
            if (scrollViewer == null)
            {
                return Result<UiScrollOffset>.Fail(UiActionResult.NotInteractable,
                    $"GetScrollOffset target '{automationId}' ({match.GetType().Name}) has no ScrollViewer in its control/descendant/ancestor chain.");
            }

            // Only the vertical axis is reported, as offset, total extent height and visible
            // viewport height.
            var offset = new UiScrollOffset(scrollViewer.Offset.Y, scrollViewer.Extent.Height, scrollViewer.Viewport.Height);
            return Result<UiScrollOffset>.Ok(offset);
        }, cancellationToken);
    }

    public Task<Result> SetScrollOffset(
        string automationId, double offsetY, string? windowId = null, CancellationToken cancellationToken = default)
    {
        ValidateAutomationId(automationId);
        return Dispatch(() =>
        {
            if (!TryGetWindow(windowId, out var window, out var failure))
                return Result.Fail(failure!.Value.Result, failure.Value.Message);

            var match = FindByAutomationId(window, automationId, out var ambiguous);
            if (match == null)
                return FailNotFoundOrAmbiguous(automationId, ambiguous);

            // Uses the same lookup order as GetScrollOffset, so both operations act on the same
            // ScrollViewer.
            var scrollViewer = (match as ScrollViewer)
                ?? match.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault()
                ?? match.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault();
            if (scrollViewer == null)
            {
                return Result.Fail(UiActionResult.NotInteractable,
                    $"SetScrollOffset target '{automationId}' ({match.GetType().Name}) has no ScrollViewer in its control/descendant/ancestor chain.");
            }

            // The horizontal offset is kept, and offsetY is passed to the ScrollViewer as given.
            scrollViewer.Offset = new Vector(scrollViewer.Offset.X, offsetY);
            return Result.Ok;
        }, cancellationToken);
    }
}
