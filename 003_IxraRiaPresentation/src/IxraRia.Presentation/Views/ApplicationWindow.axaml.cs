/*
 * The application's main window. The constructor records the instance in MainAppWindow, hooks
 * property-change and Opened events, applies an initial size, and on Windows removes the system
 * chrome in favour of a custom header with rounded corners. When an ApplicationViewModel arrives
 * as DataContext, the window subscribes to the presentation state service, adds the update banner,
 * brings itself forward and resizes. Each resize is chosen by the global page type and the main
 * content type, and keeps the window's centre in place. Closing from the window's own close action
 * hides the window instead of closing it on macOS, or when the Main page is shown.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using IxraRia.Application.Events;
using IxraRia.Application.Interfaces;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services;
using IxraRia.Presentation.ViewModels;
using IxraRia.Presentation.Windows.Configuration;
using IxraRia.Presentation.ResourceHelpers;

namespace IxraRia.Presentation.Views
{
    public partial class ApplicationWindow : Window
    {
        /// <summary>
        /// Set while the window is visible and not minimized, so styles can react to whether the
        /// window is actually on screen.
        /// </summary>
        internal const string PresentedPseudoClass = ":presented";

        private readonly ILogger _logger;
        private readonly IApplicationWindowSizePolicy _sizePolicy;
        /// <summary>
        /// Resolved from ServiceContainer the first time the window opens.
        /// </summary>
        private IUserSettingsService _userSettingsService;
        /// <summary>
        /// Resolved lazily on the first read of AllowForegroundActivation.
        /// </summary>
        private IWindowActivationPolicy _activationPolicy;

        /// <summary>
        /// Holds the most recently constructed window and is assigned in the constructor.
        /// </summary>
        internal static ApplicationWindow? MainAppWindow { get; private set; }

        public ApplicationWindow()
        {
            _logger = LogManager.GetLogger();
            _sizePolicy = new ApplicationWindowSizePolicy();
            InitializeComponent();
            PropertyChanged += OnPropertyChanged;
            MainAppWindow = this;
            Opened += OnWindowOpened;
            // No DataContext exists yet, so Model is null here: the content area is registered and
            // the size comes from page type 0 with no content type.
            ApplyWindowSizePolicy();
            if (OperatingSystem.IsWindows())
            {
                SystemDecorations = SystemDecorations.None;
                // With SystemDecorations set to None, the client area covers the whole window, and
                // HeaderContentBorder_OnPointerPressed provides dragging.
                ExtendClientAreaTitleBarHeightHint = -1;
                ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
                CornerRadius = StaticResourcesCollection.ApplicationCornerRadius.Value;
            }
        }

        /// <summary>
        /// Null when DataContext is absent or of another type, which is why every caller uses a
        /// null check.
        /// </summary>
        private ApplicationViewModel Model => DataContext as ApplicationViewModel;

        private bool AllowForegroundActivation
        {
            get
            {
                // In the designer this returns true, so the service container is not needed there.
                if (Design.IsDesignMode)
                {
                    return true;
                }

                _activationPolicy ??= ServiceContainer.Get<IWindowActivationPolicy>();
                return _activationPolicy.AllowForegroundActivation;
            }
        }

        internal void SwitchHeaderToDialogMode()
        {
            HeaderContentBorder.Background = StaticResourcesCollection.DialogDarkBackgroundBrush;
        }

        internal void SwitchHeaderToNormalMode()
        {
            HeaderContentBorder.Background = Brushes.Transparent;
        }
        
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);

            if (Model != null)
            {
                // Removing the handlers before adding them stops a repeated DataContext change to
                // the same model from attaching them twice. Both events lead to the same resize.
                Model.PresentationStateService.PresentationStateChanged -= PresentationStateService_OnPresentationStateChanged;
                Model.PresentationStateService.MainViewContentChanged -= PresentationStateService_OnPresentationStateChanged;
                Model.PresentationStateService.PresentationStateChanged += PresentationStateService_OnPresentationStateChanged;
                Model.PresentationStateService.MainViewContentChanged += PresentationStateService_OnPresentationStateChanged;
            }
            
            // Runs even when Model is null, in which case ShowUpdateBanner returns at once.
            ShowUpdateBanner();
            ShowWindow();
            ApplyWindowSizePolicy();
        }

        private void ShowUpdateBanner()
        {
            // The Child check means the banner is created only once per window.
            if (Model == null || UpdateBannerHostBorder.Child != null)
            {
                return;
            }

            var updateBannerViewModel = ServiceContainer.GetTransient<UpdateBannerViewModel>();
            UpdateBannerHostBorder.Child = new UpdateBannerView { DataContext = updateBannerViewModel };
            // The host border's visibility follows IsUpdateAvailable, so the banner shows and
            // hides itself.
            UpdateBannerHostBorder.Bind(IsVisibleProperty, new Binding(nameof(UpdateBannerViewModel.IsUpdateAvailable)) { Source = updateBannerViewModel });
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);

            // Only a user-initiated close through the window itself is intercepted. Programmatic
            // closes and other close reasons pass through unchanged.
            if (e.CloseReason != WindowCloseReason.WindowClosing || e.IsProgrammatic)
            {
                return;
            }

            if (OperatingSystem.IsMacOS())
            {
                // macOS close button behavior: keep the app running in the background.
                e.Cancel = true;
                Hide();
                return;
            }

            GlobalAppPageType globalAppPageType;

            try
            {
                // A null Model yields 0 cast to GlobalAppPageType. If the lookup throws, the
                // warning is logged and the close goes ahead.
                globalAppPageType = (GlobalAppPageType)(Model?.PresentationStateService.GetGlobalPageType() ?? 0);
            }
            catch (Exception exception)
            {
                _logger.Warn(exception, "Could not determine the current page while closing the window");
                return;
            }
            
            // On the Main page the window hides instead of closing. On any other page the close
            // proceeds.
            if (globalAppPageType == GlobalAppPageType.Main)
            {
                e.Cancel = true;
                Hide();
            }
        }
        
        private void OnWindowOpened(object sender, EventArgs e)
        {
            if (_userSettingsService == null)
            {
                InitSettings();
            }
        }

        private void InitSettings()
        {
            _userSettingsService = ServiceContainer.Get<IUserSettingsService>();
        }

        private void OnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == WindowStateProperty || e.Property == IsVisibleProperty)
            {
                _logger.Trace("PropertyChanged", e.Property.Name, e.OldValue, e.NewValue);
                // Example: visible and Maximized sets the class, while Minimized clears it even
                // though IsVisible stays true.
                PseudoClasses.Set(PresentedPseudoClass, IsVisible && WindowState != WindowState.Minimized);
                // Restoring to Normal calls ShowWindow. That call changes WindowState only when
                // the window is minimized, so it does not trigger this handler again.
                if (e.NewValue is WindowState newValue && newValue == WindowState.Normal)
                {
                    ShowWindow();
                }
            }
        }
        
        private void ShowWindow()
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            if (!AllowForegroundActivation)
            {
                _logger.Info("Foreground activation suppressed: testing mode on a non-interactive session");
                return;
            }

            // Switching Topmost on and then off raises the window above others without leaving it
            // pinned there. Activate then gives it focus.
            Topmost = true;
            Topmost = false;
            Activate();
        }
        
        private void PresentationStateService_OnPresentationStateChanged()
        {
            ApplyWindowSizePolicy();
        }

        private void ApplyWindowSizePolicy()
        {
            var globalPage = Model?.PresentationStateService.GetGlobalPage();
            
            if (globalPage is not null)
            {
                // On the Main page App.CurrentContentArea is left unchanged. On any other page, or
                // when there is no page, it points at this window's content area.
                if (globalPage.GlobalPageType is not GlobalAppPageType.Main)
                {
                    App.CurrentContentArea = AppContentArea;   
                }
            }
            else
            {
                App.CurrentContentArea = AppContentArea;
            }

            var pageType = (GlobalAppPageType)(globalPage?.GlobalPageType ?? 0);
            var mainContentType = Model?.PresentationStateService.CurrentMainContent?.GetType();

            var size = _sizePolicy.GetSize(pageType, mainContentType);
            // Width and Height are converted to pixels because Position is in pixels. Example:
            // Width 800 at scaling 1.5 is 1200 px, so Position.X 100 gives centerX 700. A target
            // width of 600 is 900 px, which gives a new X of 700 - 450 = 250.
            var currentClientSize = PixelSize.FromSize(new Size(Width, Height), RenderScaling);
            var targetClientSize = PixelSize.FromSize(new Size(size.Width, size.Height), RenderScaling);

            var centerX = Position.X + currentClientSize.Width / 2;
            var centerY = Position.Y + currentClientSize.Height / 2;

            var newPos = new PixelPoint(
                centerX - targetClientSize.Width / 2,
                centerY - targetClientSize.Height / 2);

            MinWidth = size.MinWidth;
            MinHeight = size.MinHeight;
            MaxWidth = size.MaxWidth;
            MaxHeight = size.MaxHeight;
            Width = size.Width;
            Height = size.Height;

            // Before the window is shown its size is not known yet and its startup location places it.
            if (IsVisible)
            {
                Position = newPos;
            }

            _logger.Trace("Window adjusted", ShowInTaskbar, WindowState);
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            var globalPage = Model?.PresentationStateService.GetGlobalPage();
            
            // Mirrors OnClosing: the Main page hides the window, while any other page, or no page
            // at all, publishes QuitAppEvent.
            if (globalPage is { GlobalPageType: GlobalAppPageType.Main })
            {
                Hide();
            }
            else
            {
                var eventBus = ServiceContainer.Get<IEventBus>();
                eventBus.Publish(new QuitAppEvent());
            }
        }

        private void HeaderContentBorder_OnPointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Only the left button starts dragging, which is how the window moves when it has no
            // system title bar.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void EditUndoMenuItem_OnClick(object sender, EventArgs e) => FocusedTextBox()?.Undo();

        private void EditRedoMenuItem_OnClick(object sender, EventArgs e) => FocusedTextBox()?.Redo();

        private void EditCutMenuItem_OnClick(object sender, EventArgs e) => FocusedTextBox()?.Cut();

        private void EditCopyMenuItem_OnClick(object sender, EventArgs e) => FocusedTextBox()?.Copy();

        private void EditPasteMenuItem_OnClick(object sender, EventArgs e) => FocusedTextBox()?.Paste();

        private void EditSelectAllMenuItem_OnClick(object sender, EventArgs e) => FocusedTextBox()?.SelectAll();

        /// <summary>
        /// Minimizing raises OnPropertyChanged, which clears the presented pseudo-class.
        /// </summary>
        private void WindowMinimizeMenuItem_OnClick(object sender, EventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// Returns null when nothing is focused or the focus is not a TextBox, so the Edit menu
        /// commands then do nothing.
        /// </summary>
        private TextBox FocusedTextBox() => FocusManager?.GetFocusedElement() as TextBox;
    }
}
