#pragma warning disable

namespace IxraRia.Presentation.Views;

public partial class EditPageView : global::Avalonia.Controls.UserControl
{
    public EditPageView()
    {
        InitializeComponent();
    }

#if false // held out: a pasted copy of the generator's InitializeComponent; the build generates it from EditPageView.axaml
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
#endif
}
