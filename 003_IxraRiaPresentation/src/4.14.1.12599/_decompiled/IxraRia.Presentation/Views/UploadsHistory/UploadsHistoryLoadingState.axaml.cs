using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using IxraRia.Presentation.Controls.ProgressBar;
using IxraRia.Presentation.Extensions;

namespace IxraRia.Presentation.Views.UploadsHistory;

public class UploadsHistoryLoadingState : UserControl
{
	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
	internal Border LoadingStateBorder;

	public UploadsHistoryLoadingState()
	{
		InitializeComponent(loadXaml: true);
	}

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
}
