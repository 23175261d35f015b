using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

/// <summary>One entry in the Sprite Dialogue editor's roster column.</summary>
public partial class SpriteRosterRowViewModel : ObservableObject
{
	public int Index { get; }
	public string Label { get; }

	/// <summary>
	/// The editor sets IsMapped together with HandlerAddr. It is true when the address matches a
	/// loaded routine's bankaddr.
	/// </summary>
	[ObservableProperty] private bool _isMapped;
	[ObservableProperty] private int _handlerAddr;

	public SpriteRosterRowViewModel(int index, string label)
	{
		Index = index;
		Label = label;
	}
}
