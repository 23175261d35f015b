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

	/// <summary>
	/// Empty when no assignment is given. It is computed once here, so it does not follow later
	/// changes.
	/// </summary>
	public string AssetSummary { get; }

	public GameSpriteAssignment? MappedSprite { get; }

	public SpriteRosterRowViewModel(int index, string label, GameSpriteAssignment? mappedSprite = null)
	{
		Index = index;
		Label = label;
		MappedSprite = mappedSprite;
		AssetSummary = mappedSprite is null ? string.Empty : $"Graphic: {mappedSprite.GraphicName}";
	}
}

/// <summary>
/// The picture a sprite is drawn with: its MapSpritePicAssignment byte (NonMonsterBackgroundId) and
/// that sprite graphic's label.
/// </summary>
public sealed record GameSpriteAssignment(int NonMonsterBackgroundId, string GraphicName);
