using System.Windows;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// One deletion label in the projection side column.
/// </summary>
/// <param name="Band">Band this label belongs to.</param>
/// <param name="Id">Label identifier.</param>
/// <param name="Anchor">Where the first character sits.</param>
/// <param name="Bounds">The label's box.</param>
public sealed record SideProjectionLabel(int Band, string Id, Point Anchor, Rect Bounds);
