/*
 * Shows a snack-style notification whose look and behaviour depend on its NotificationType.
 * Changing Type restyles the status border and icon. For Timer it also starts a one-second
 * countdown that rewrites the action label and closes the notification when time runs out. For
 * Confirmation it listens to system-wide mouse clicks and closes on any click outside its screen
 * rectangle. Every way of dismissing it (action, cancel, countdown end, outside click) ends in
 * Close, which returns to the UI thread, drops the mouse subscription, removes the control through
 * AdornerService and then calls OnCloseCallback.
 */
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IxraRia.Presentation.ApplicationAdorner;
using IxraRia.Presentation.ResourceHelpers;
using IxraRia.Presentation.Services;
using IxraRia.Presentation.Utils;
using Timer = System.Timers.Timer;

namespace IxraRia.Presentation.Views.Notifications;

public partial class SnackNotificationControl : UserControl
{
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<SnackNotificationControl, string>(nameof(Text));

    public static readonly StyledProperty<string> DescriptionProperty =
        AvaloniaProperty.Register<SnackNotificationControl, string>(nameof(Description));

    public static readonly StyledProperty<string> ActionButtonTextProperty =
        AvaloniaProperty.Register<SnackNotificationControl, string>(nameof(ActionButtonText));

    public static readonly StyledProperty<string> CancelButtonTextProperty =
        AvaloniaProperty.Register<SnackNotificationControl, string>(nameof(CancelButtonText));

    public static readonly StyledProperty<NotificationType> TypeProperty =
        AvaloniaProperty.Register<SnackNotificationControl, NotificationType>(nameof(Type),
            NotificationType.Success);

    /// <summary>
    /// Created only for the Timer type. Elapsed fires on a thread-pool thread, not the UI thread.
    /// </summary>
    private Timer? _timer;
    /// <summary>
    /// Screen rectangle in physical pixels, used to hit-test global clicks. It stays null until
    /// first measured.
    /// </summary>
    private Rect? _screenNotificationRect;

    public SnackNotificationControl()
    {
        InitializeComponent();
        // Type still holds its default here, so this applies the Success styling that no property
        // change would trigger.
        SetNotificationContent();
    }

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public NotificationType Type
    {
        get => GetValue(TypeProperty);
        set
        {
            SetValue(TypeProperty, value);
            // Only Success gets "successNotification"; every other type, including Info and Timer,
            // is named "errorNotification".
            Name = value == NotificationType.Success ? "successNotification" : "errorNotification";
        }
    }

    public string ActionButtonText
    {
        get => GetValue(ActionButtonTextProperty);
        set => SetValue(ActionButtonTextProperty, value);
    }

    public string CancelButtonText
    {
        get => GetValue(CancelButtonTextProperty);
        set => SetValue(CancelButtonTextProperty, value);
    }

    public Action? OnCloseCallback { get; set; }

    public Action? Action { get; set; } = null;

    public Action? CancelAction { get; set; }

    public TimeSpan Duration { get; set; }

    public string? OriginalActionText { get; set; }

    /// <summary>
    /// Runs CancelAction before the countdown is stopped and the control is removed.
    /// </summary>
    public void Cancel()
    {
        CancelAction?.Invoke();
        _timer?.Stop();
        Close();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property == TypeProperty) SetNotificationContent();

        base.OnPropertyChanged(change);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Only confirmations take focus, so keyboard users land on the cancel button.
        if (Type != NotificationType.Confirmation) return;
        CancelButton.Focus(NavigationMethod.Tab);
    }

    private void SetNotificationContent()
    {
        switch (Type)
        {
            case NotificationType.Success:
                StatusBorder.Background = StaticResourcesCollection.NotificationSuccessIconBorderBrush;
                StatusIconPresenter.ContentTemplate = StaticResourcesCollection.CheckCircleIconTemplate;
                break;
            case NotificationType.Error:
                StatusBorder.Background = StaticResourcesCollection.NotificationErrorIconBorderBrush;
                StatusIconPresenter.ContentTemplate = StaticResourcesCollection.AlertCircleIconTemplate;
                break;
            case NotificationType.Info:
                StatusBorder.Background = StaticResourcesCollection.NotificationInfoIconBorderBrush;
                StatusIconPresenter.ContentTemplate = StaticResourcesCollection.InfoCircleIconTemplate;
                break;
            case NotificationType.Static:
                StatusBorder.Background = StaticResourcesCollection.NotificationInfoIconBorderBrush;
                StatusIconPresenter.ContentTemplate = StaticResourcesCollection.InfoCircleIconTemplate;
                break;
            case NotificationType.Timer:
                StatusBorder.Background = StaticResourcesCollection.NotificationInfoIconBorderBrush;
                StatusIconPresenter.ContentTemplate = StaticResourcesCollection.CheckCircleIconTemplate;
                SetTimer();
                break;
            case NotificationType.Loading:
                StatusBorder.Background = StaticResourcesCollection.NotificationInfoIconBorderBrush;
                StatusIconPresenter.ContentTemplate = StaticResourcesCollection.LoadingIconTemplate;
                break;
            case NotificationType.Confirmation:
                StatusBorder.Background = StaticResourcesCollection.NotificationErrorIconBorderBrush;
                StatusIconPresenter.ContentTemplate = StaticResourcesCollection.AlertCircleIconTemplate;
                // Removed only in Close, so the handler stays attached until the notification is
                // dismissed.
                MouseEventsProvider.MouseClick += SystemMouseClick;
                KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Once);

                // Deferred so the rectangle is computed once the current property change has
                // finished.
                Dispatcher.UIThread.Post(UpdateScreenNotificationRect, DispatcherPriority.Render);
                break;
            default:
                break;
        }
    }

    private void UpdateScreenNotificationRect()
    {
        if (TopLevel.GetTopLevel(this) is not { } topLevel) return;

        // PointToScreen yields physical pixels, so the logical Bounds are scaled by this factor to
        // match.
        var renderScaling = topLevel.RenderScaling;
        // The notification is drawn on an adorner over the content area, at an offset that the visual tree does not hold.
        var adorner = this.FindAncestorOfType<AdornerControl>();
        var adorned = adorner is null ? null : AdornerLayer.GetAdornedElement(adorner);
        // If the control is not inside an adorner, its own position is used directly. If
        // TranslatePoint fails, the adorned element's origin is used.
        var screenPosition = adorned is null
            ? this.PointToScreen(new Point(0, 0))
            : adorned.PointToScreen(this.TranslatePoint(new Point(0, 0), adorner!) ?? default);

        // For example, bounds of 300 by 60 at scaling 1.5 give a 450 by 90 pixel rectangle.
        var width = Bounds.Width * renderScaling;
        var height = Bounds.Height * renderScaling;

        _screenNotificationRect = new Rect(
            screenPosition.X,
            screenPosition.Y,
            width,
            height
        );
    }

    private void SystemMouseClick(object sender, MouseClickEventArgs e)
    {
        // Where the notification is now: the rect posted when its type was set is taken before it is in the window.
        UpdateScreenNotificationRect();
        if (!IsPointerInsideNotification(e.Point))
        {
            Close();
        }
    }

    private bool IsPointerInsideNotification(Point screenPoint)
    {
        // With no measured rectangle, every click counts as outside and closes the notification.
        if (_screenNotificationRect is null) return false;

        return _screenNotificationRect.Value.Contains(screenPoint);
    }

    private void SetTimer()
    {
        // Ticks once a second. Duration is first read on the first tick, so it may be set after
        // Type.
        _timer = new Timer(TimeSpan.FromSeconds(1));
        _timer.Elapsed += OnTimerTick;
        _timer.Start();
    }

    private void OnTimerTick(object? sender, ElapsedEventArgs e)
    {
        // Example: with Duration 3s, tick one leaves 2s and shows "(2) " plus the original text,
        // tick two leaves 1s, and tick three closes. The total is about Duration seconds.
        if (Duration.TotalSeconds <= 1)
        {
            _timer?.Stop();
            Close();
        }
        else
        {
            Duration = Duration.Subtract(TimeSpan.FromSeconds(1));
            // The label is a styled property and must be set on the UI thread, not the timer
            // thread.
            Dispatcher.UIThread.Post(() =>
                ActionButtonText = $"({(int)Duration.TotalSeconds}) {OriginalActionText}");
        }
    }

    private void ActionButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The action runs first, then the timer is stopped so a pending tick cannot close the
        // control again.
        Action?.Invoke();
        _timer?.Stop();
        Close();
    }

    private void CloseButton_OnClick(object? sender, RoutedEventArgs e) => Cancel();

    private void Close()
    {
        // Close can be reached from the timer thread, so it re-posts itself to the UI thread
        // before touching the adorner.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(Close);
            return;
        }

        // Unsubscribed before removal so later global clicks no longer reach a control that is
        // gone.
        MouseEventsProvider.MouseClick -= SystemMouseClick;
        AdornerService.RemoveNotification(this);
        // Called last, after the notification has been removed.
        OnCloseCallback?.Invoke();
    }
}
