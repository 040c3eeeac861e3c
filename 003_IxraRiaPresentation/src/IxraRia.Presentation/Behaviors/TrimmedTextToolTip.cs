/*
 * Shows a TextBlock's full text as its tooltip only while some line of its layout has been
 * collapsed by trimming. Setting the attached flag fires the class handler, which subscribes the
 * TextBlock to LayoutUpdated. Each layout pass then checks the text lines and sets or clears the
 * tip. Clearing the flag unsubscribes and removes the tip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.TextFormatting;
using System;

namespace IxraRia.Presentation.Behaviors
{
    /// <summary>
    /// Provides an attached property that enables tooltips on TextBlock controls when text is trimmed.
    /// </summary>
    public static class TrimmedTextToolTip
    {
        /// <summary>
        /// Identifies the ShowFullTextWhenTrimmed attached property.
        /// </summary>
        public static readonly AttachedProperty<bool> ShowFullTextWhenTrimmedProperty =
            AvaloniaProperty.RegisterAttached<TextBlock, bool>(
                "ShowFullTextWhenTrimmed",
                typeof(TrimmedTextToolTip),
                defaultValue: false);

        static TrimmedTextToolTip()
        {
            // Registered in the static constructor so one class handler serves every TextBlock
            // that sets the property.
            ShowFullTextWhenTrimmedProperty.Changed.AddClassHandler<TextBlock>(OnShowFullTextWhenTrimmedChanged);
        }

        /// <summary>
        /// Sets the ShowFullTextWhenTrimmed property value.
        /// </summary>
        public static void SetShowFullTextWhenTrimmed(TextBlock textBlock, bool value)
        {
            textBlock.SetValue(ShowFullTextWhenTrimmedProperty, value);
        }

        /// <summary>
        /// Gets the ShowFullTextWhenTrimmed property value.
        /// </summary>
        public static bool GetShowFullTextWhenTrimmed(TextBlock textBlock)
        {
            return textBlock.GetValue(ShowFullTextWhenTrimmedProperty);
        }

        private static void OnShowFullTextWhenTrimmedChanged(TextBlock textBlock, AvaloniaPropertyChangedEventArgs args)
        {
            // Unsubscribing first keeps a repeated true value from attaching the handler twice.
            textBlock.LayoutUpdated -= OnLayoutUpdated;

            if (args.GetNewValue<bool>())
            {
                textBlock.LayoutUpdated += OnLayoutUpdated;
            }
            else
            {
                // A tip set while the text was trimmed would otherwise stay after the flag is
                // turned off.
                ToolTip.SetTip(textBlock, null);
            }
        }

        /// <summary>
        /// Runs after every layout pass, so the tip follows resizing: widening until no line
        /// collapses clears it.
        /// </summary>
        private static void OnLayoutUpdated(object? sender, EventArgs args)
        {
            if (sender is not TextBlock textBlock)
            {
                return;
            }

            // Only set tooltip if text is trimmed
            ToolTip.SetTip(textBlock, IsTrimmed(textBlock) ? textBlock.Text : null);
        }

        private static bool IsTrimmed(TextBlock textBlock)
        {
            // One collapsed line is enough to count as trimmed.
            foreach (TextLine line in textBlock.TextLayout.TextLines)
            {
                if (line.HasCollapsed)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
