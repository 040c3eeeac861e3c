/*
 * A button base class that holds text, icon content, icon size and a loading flag as styled
 * properties for templates to bind. On a click whose Command is a ReactiveCommand<Unit, Unit>, it
 * subscribes to that command's IsExecuting stream and copies each value into IsLoading, unless
 * DisableLoading is set. The subscription stays alive until a later click of that kind disposes it
 * and replaces it.
 */
using System;
using System.Reactive;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Controls.Primitives;
using ReactiveUI;

namespace IxraRia.Presentation.Controls.Buttons
{
    public class BaseButton : Button
    {
        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<BaseButton, string>(nameof(Text));

        public static readonly StyledProperty<bool> DisableLoadingProperty =
            AvaloniaProperty.Register<BaseButton, bool>(nameof(DisableLoading));

        public static readonly StyledProperty<bool> IsLoadingProperty =
            AvaloniaProperty.Register<BaseButton, bool>(nameof(IsLoading));

        public static readonly StyledProperty<object?> IconProperty =
            AvaloniaProperty.Register<BaseButton, object?>(nameof(Icon));

        /// <summary>
        /// Icon width and height default to double.NaN rather than 0, which is the value Avalonia
        /// layout treats as an unset Width or Height.
        /// </summary>
        public static readonly StyledProperty<double> IconWidthProperty =
            AvaloniaProperty.Register<BaseButton, double>(nameof(IconWidth), double.NaN);

        public static readonly StyledProperty<double> IconHeightProperty =
            AvaloniaProperty.Register<BaseButton, double>(nameof(IconHeight), double.NaN);

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public bool DisableLoading
        {
            get => GetValue(DisableLoadingProperty);
            set => SetValue(DisableLoadingProperty, value);
        }

        public bool IsLoading
        {
            get => GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        public object? Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public double IconWidth
        {
            get => GetValue(IconWidthProperty);
            set => SetValue(IconWidthProperty, value);
        }

        public double IconHeight
        {
            get => GetValue(IconHeightProperty);
            set => SetValue(IconHeightProperty, value);
        }
        
        /// <summary>
        /// Computed on each read from FontSize, so FontSize 14 gives 16; it is a plain property and
        /// raises no change notification of its own.
        /// </summary>
        public double LoadingIconSize => FontSize + 2;

        /// <summary>
        /// Holds the subscription to the command's IsExecuting stream.
        /// </summary>
        private IDisposable? _isExecutingSubscription;

        protected override void OnClick()
        {
            // Find out IsExecuting
            if (Command is ReactiveCommand<Unit, Unit> isExecutableCommand)
            {
                // Disposing the earlier subscription first keeps repeated clicks from stacking
                // subscriptions that would each write IsLoading.
                _isExecutingSubscription?.Dispose();
                // The subscription is made before base.OnClick runs the command, so the switch to
                // true is observed when execution starts.
                _isExecutingSubscription = isExecutableCommand.IsExecuting.Subscribe(HandleCommandExecution);
            }

            base.OnClick();
        }

        private void HandleCommandExecution(bool isExecuting)
        {
            // While DisableLoading is true, incoming values are dropped and IsLoading keeps
            // whatever value it had.
            if (DisableLoading) return;

            IsLoading = isExecuting;
        }
    }
}
