using System;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ReactiveUI;
using IxraRia.Common;
using IxraRia.Printer.External.Shared;

namespace IxraRia.Presentation.Views.UploadsHistory;

public partial class FinishedUploadRow : UploadRowControl
{
    public FinishedUploadRow()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private Control BuildAppliedActionBadge()
    {
        var badge = new Border();
        badge.Classes.Add("AppliedActionBadge");
        BindStatusClasses(badge);

        var text = new TextBlock();
        badge.Child = text;
        text.Bind(TextBlock.TextProperty, new Binding("AppliedActionText"));
        text.Classes.Add("AppliedActionText");
        BindStatusClasses(text);

        return badge;
    }

    private void BindStatusClasses(StyledElement element)
    {
        foreach (var status in new[] { "Pending", "Success", "Danger", "Info", "Warning" })
        {
            var binding = new Binding("AppliedActionStatus")
            {
                Converter = this.FindResource("EnumToBoolConverter") as IValueConverter,
                ConverterParameter = status
            };
            element.BindClass("Status" + status, binding, null);
        }
    }
}
