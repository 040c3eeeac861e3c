/*
 * Dialog controls set Result, then call InvokeClose to raise the Close event.
 */
using System;
using Avalonia.Controls;

namespace IxraRia.Presentation.Views.Dialogs;

public abstract class DialogBase : UserControl
{
    public event Action? Close;
    
    public bool Result { get; protected set; }

    protected void InvokeClose() => Close?.Invoke();
}
