/*
 * Avalonia user control code-behind, typed to UpdateViewModel through ReactiveUserControl.
 */
using Avalonia;
using Avalonia.Controls.Mixins;
using Avalonia.ReactiveUI;
using IxraRia.Presentation.ViewModels;

namespace IxraRia.Presentation.Views;

public partial class UpdateView : ReactiveUserControl<UpdateViewModel>
{
    public UpdateView()
    {
        // Loads the paired AXAML markup, so the control's visual content is built.
        this.InitializeComponent();
    }
}
