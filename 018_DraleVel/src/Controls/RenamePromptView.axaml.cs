using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace DraleVel.Controls;

/// <summary>
/// Modal overlay asking for a new name. Save and Cancel are bound to the
/// data context's CommitCommand / CancelCommand.
/// </summary>
public class RenamePromptView : UserControl
{
	public RenamePromptView()
	{
		InitializeComponent();
	}

	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.19.0"), ExcludeFromCodeCoverage]
	public void InitializeComponent(bool loadXaml = true)
	{
		if (loadXaml)
		{
			AvaloniaXamlLoader.Load(this);
		}
	}
}
