using Avalonia.Controls;

namespace DraleVel.Controls;

/// <summary>One enemy slot of a battle: its thumbnail, the enemy it holds and its quantity range.</summary>
public partial class EnemySlotCell : UserControl
{
    public EnemySlotCell()
    {
        InitializeComponent();
    }
}
