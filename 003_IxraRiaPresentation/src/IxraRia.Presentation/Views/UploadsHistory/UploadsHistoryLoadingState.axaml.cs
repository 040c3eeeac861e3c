using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using IxraRia.Presentation.Controls.ProgressBar;

namespace IxraRia.Presentation.Views.UploadsHistory;

public partial class UploadsHistoryLoadingState : UserControl
{
#if false // held out: a decompiled copy of the generator's output; the build generates it from UploadsHistoryLoadingState.axaml
	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
	internal Border LoadingStateBorder;
#endif

	public UploadsHistoryLoadingState()
	{
		InitializeComponent(loadXaml: true);
	}

#if false // held out: see above
	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
	[ExcludeFromCodeCoverage]
	public void InitializeComponent(bool loadXaml = true)
	{
		if (loadXaml)
		{
			AvaloniaXamlLoader.Load(this);
		}
		LoadingStateBorder = this.FindNameScope()?.Find<Border>("LoadingStateBorder");
	}
#endif
}
