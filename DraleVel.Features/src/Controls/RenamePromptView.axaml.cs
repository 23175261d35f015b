using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace DraleVel.Controls;

/// <summary>
/// Modal overlay asking for a new name. Save and Cancel are bound to the
/// data context's CommitCommand / CancelCommand.
/// </summary>
public partial class RenamePromptView : UserControl
{
	public RenamePromptView()
	{
		InitializeComponent();
	}
}
