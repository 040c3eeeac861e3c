/*
 * Keeps the effectively-visible pseudo-class on a control in step with its own and its visual
 * ancestors' IsVisible values. Setting IsTracked hooks the control's tree attach and detach
 * events. On attach, StartTracking subscribes to IsVisible changes on the control and on each
 * ancestor it has at that moment, and each change re-runs Update. On detach, or when IsTracked
 * turns false, the subscriptions are disposed and the pseudo-class is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace IxraRia.Presentation.Behaviors;

/// <summary>
/// Attached behavior that mirrors whether a control is actually visible in the UI: the
/// <see cref="PseudoClass"/> pseudo-class is set only while the control and every visual
/// ancestor report <c>Visual.IsVisible=true</c>.
/// </summary>
public static class EffectiveVisibility
{
    public const string PseudoClass = ":effectively-visible";

    public static readonly AttachedProperty<bool> IsTrackedProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsTracked", typeof(EffectiveVisibility));

    private static readonly AttachedProperty<IDisposable?> AncestorSubscriptionsProperty =
        AvaloniaProperty.RegisterAttached<Control, IDisposable?>("AncestorSubscriptions", typeof(EffectiveVisibility));

    static EffectiveVisibility()
    {
        IsTrackedProperty.Changed.AddClassHandler<Control>(OnIsTrackedChanged);
    }

    /// <summary>Marker that a control should track its own effective visibility.</summary>
    public static void SetIsTracked(Control control, bool value) =>
        control.SetValue(IsTrackedProperty, value);

    public static bool GetIsTracked(Control control) =>
        control.GetValue(IsTrackedProperty);

    private static void OnIsTrackedChanged(Control control, AvaloniaPropertyChangedEventArgs args)
    {
        // Removing both handlers first makes a repeated true value harmless, since removing a
        // handler that was never added does nothing and the handlers are never added twice.
        control.AttachedToVisualTree -= OnAttachedToVisualTree;
        control.DetachedFromVisualTree -= OnDetachedFromVisualTree;

        // Clears any earlier subscriptions and the pseudo-class before the new value is applied.
        StopTracking(control);

        if (!args.GetNewValue<bool>())
        {
            return;
        }

        control.AttachedToVisualTree += OnAttachedToVisualTree;
        control.DetachedFromVisualTree += OnDetachedFromVisualTree;

        // The attach event has already fired for a control that is in the tree, so tracking must
        // start here instead.
        if (control.IsAttachedToVisualTree())
        {
            StartTracking(control);
        }
    }

    private static void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs args)
    {
        if (sender is Control control)
        {
            StartTracking(control);
        }
    }

    private static void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs args)
    {
        if (sender is Control control)
        {
            StopTracking(control);
        }
    }

    private static void StartTracking(Control control)
    {
        // A re-attach can put the control under different ancestors, so the old subscriptions are
        // dropped before new ones are made.
        StopTracking(control);

        IEnumerable<IDisposable> subscriptions = control.GetSelfAndVisualAncestors()
            .Select(visual => visual.GetPropertyChangedObservable(Visual.IsVisibleProperty)
                .Subscribe(_ => Update(control)));

        // The subscriptions are created while the CompositeDisposable enumerates the lazy
        // sequence, and they are stored so StopTracking can dispose them as one.
        control.SetValue(AncestorSubscriptionsProperty, new CompositeDisposable(subscriptions));
        // Sets the starting state without waiting for a visibility change.
        Update(control);
    }

    private static void StopTracking(Control control)
    {
        control.GetValue(AncestorSubscriptionsProperty)?.Dispose();
        control.ClearValue(AncestorSubscriptionsProperty);
        SetPseudoClass(control, false);
    }

    /// <summary>
    /// If the control is visible but its parent has IsVisible false, then All returns false and the
    /// pseudo-class is removed.
    /// </summary>
    private static void Update(Control control) =>
        SetPseudoClass(control, control.GetSelfAndVisualAncestors().All(visual => visual.IsVisible));

    private static void SetPseudoClass(Control control, bool value) =>
        ((IPseudoClasses)control.Classes).Set(PseudoClass, value);
}
