/*
 * Setting the attached property to true on a TextBox creates an Attachment unless the app is in
 * design mode. The Attachment watches the box's DataContext, and whenever an
 * IInlineEditViewModel's IsEditing becomes true it queues a focus and select-all on the UI thread.
 * The subscription is rebuilt when the box is attached or its DataContext changes, and it is
 * disposed when the box is detached.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using ReactiveUI;
using IxraRia.Presentation.ViewModels.MultiFileUpload;

namespace IxraRia.Presentation.Controls.MultiFileUpload;

/// <summary>
/// Attached behaviour that focuses and selects an inline-edit TextBox whenever the bound
/// view-model transitions into editing mode.
/// </summary>
public sealed class InlineEditFocus
{
    public static readonly AttachedProperty<bool> AutoFocusWhenEditingProperty =
        AvaloniaProperty.RegisterAttached<InlineEditFocus, TextBox, bool>("AutoFocusWhenEditing");

    static InlineEditFocus()
    {
        AutoFocusWhenEditingProperty.Changed.AddClassHandler<TextBox>((box, e) =>
        {
            if (e.GetNewValue<bool>() && !Design.IsDesignMode)
                new Attachment(box);
        });
    }

    public static bool GetAutoFocusWhenEditing(TextBox target) => target.GetValue(AutoFocusWhenEditingProperty);

    public static void SetAutoFocusWhenEditing(TextBox target, bool value) => target.SetValue(AutoFocusWhenEditingProperty, value);

    private sealed class Attachment
    {
        private readonly TextBox _box;
        private IDisposable? _editingSubscription;

        public Attachment(TextBox box)
        {
            _box = box;
            // Re-subscribe across detach/reattach.
            box.AttachedToVisualTree += (_, _) => Subscribe();
            box.DetachedFromVisualTree += (_, _) => Unsubscribe();
            box.DataContextChanged += (_, _) => Subscribe();
            Subscribe();
        }

        private void Subscribe()
        {
            // Dropping the old subscription first keeps a replaced DataContext from still driving
            // focus; a DataContext that is not IInlineEditViewModel leaves no subscription.
            Unsubscribe();
            // WhenAnyValue also emits the current value, so a box bound to a model that is already
            // editing is focused straight away.
            _editingSubscription = (_box.DataContext as IInlineEditViewModel)?
                .WhenAnyValue(editable => editable.IsEditing)
                .Where(isEditing => isEditing)
                .Subscribe(_ => Dispatcher.UIThread.Post(FocusAndSelect, DispatcherPriority.Input));
        }

        private void Unsubscribe()
        {
            _editingSubscription?.Dispose();
            _editingSubscription = null;
        }

        private void FocusAndSelect()
        {
            // Selecting all after focusing lets typing replace the whole existing text.
            _box.Focus();
            _box.SelectAll();
        }
    }
}
