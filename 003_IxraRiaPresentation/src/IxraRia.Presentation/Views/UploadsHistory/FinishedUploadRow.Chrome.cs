/*
 * Builds parts of a finished-upload row in code rather than markup: a link-button template, status
 * badges for applied actions, and the wrap panel that holds them. Each link button's template is a
 * grid with an invisible frame under a padded content presenter, both tied to the button's own
 * properties and registered by name in the template's name scope. Badges and their text read
 * Status and StatusText from the inherited data context and switch one CSS-like class per status.
 */
using System;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ReactiveUI;
using IxraRia.Common;
using IxraRia.Printer.External.Shared;
using IxraRia.Presentation.ViewModels.UploadsHistory;

namespace IxraRia.Presentation.Views.UploadsHistory;

public partial class FinishedUploadRow : UploadRowControl
{
    public FinishedUploadRow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The badge takes its values from bindings to the data context it inherits, not from the
    /// arguments.
    /// </summary>
    private Control CreateAppliedActionBadge(AppliedAction action, INameScope nameScope) => BuildAppliedActionBadge();

    private Panel? CreateAppliedActionsPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    private Control CreateOpenLocationButtonChrome(Button button, INameScope nameScope) =>
        CreateLinkButtonChrome(button, nameScope, "OpenLocationButtonChrome");

    private Control CreateOpenFileButtonChrome(Button button, INameScope nameScope) =>
        CreateLinkButtonChrome(button, nameScope, "OpenFileButtonChrome");

    /// <summary>
    /// A link button's template, as the card templates of FinishedUploadRow.axaml: the content over a frame that
    /// shows while the pointer is over the button.
    /// </summary>
    private Control CreateLinkButtonChrome(Button button, INameScope nameScope, string chromeName)
    {
        // Opacity 0 hides the frame until a style changes it, and turning off hit testing lets
        // pointer input pass through to the button.
        var chrome = new Border
        {
            Name = chromeName,
            Background = LookupResource("BgDefault") as IBrush,
            BorderBrush = LookupResource("BorderFocusControl") as IBrush,
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
            Opacity = 0,
            [!Border.CornerRadiusProperty] = button[!TemplatedControl.CornerRadiusProperty],
        };
        // Registering the frame by name lets name-based lookups in the button's template scope
        // reach it.
        nameScope.Register(chromeName, chrome);

        var presenter = new ContentPresenter
        {
            // not PART_ContentPresenter: the theme's button styles would paint it as their own
            Name = "PART_LinkContentPresenter",
            [!ContentPresenter.ContentProperty] = button[!ContentControl.ContentProperty],
            [!ContentPresenter.ContentTemplateProperty] = button[!ContentControl.ContentTemplateProperty],
            [!Layoutable.HorizontalAlignmentProperty] = button[!ContentControl.HorizontalContentAlignmentProperty],
            [!Layoutable.VerticalAlignmentProperty] = button[!ContentControl.VerticalContentAlignmentProperty],
        };
        nameScope.Register(presenter.Name, presenter);

        // The transparent background makes the whole padded area respond to the pointer, and the
        // bound padding keeps the button's Padding between the frame edge and the content.
        var contentBorder = new Border
        {
            Background = Brushes.Transparent,
            Child = presenter,
            [!Decorator.PaddingProperty] = button[!TemplatedControl.PaddingProperty],
        };

        // Both children share the grid's single cell, and the later child draws on top, so the
        // content sits over the frame.
        return new Grid { Background = Brushes.Transparent, Children = { chrome, contentBorder } };
    }

    private Control BuildAppliedActionBadge()
    {
        var badge = new Border();
        badge.Classes.Add("AppliedActionBadge");
        // The badge and its text both get the status classes, so styles can target either one.
        BindStatusClasses(badge);

        var text = new TextBlock();
        badge.Child = text;
        text.Bind(TextBlock.TextProperty, new Binding(nameof(AppliedAction.StatusText)));
        text.Classes.Add("AppliedActionText");
        BindStatusClasses(text);

        return badge;
    }

    private void BindStatusClasses(StyledElement element)
    {
        // The class for each name is on while the converter, given that name, returns true; for
        // "Success" the class is "StatusSuccess".
        foreach (var status in new[] { "Pending", "Success", "Danger", "Info", "Warning" })
        {
            var binding = new Binding(nameof(AppliedAction.Status))
            {
                Converter = this.FindResource("EnumToBoolConverter") as IValueConverter,
                ConverterParameter = status
            };
            element.BindClass("Status" + status, binding, null);
        }
    }
}
