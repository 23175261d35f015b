/*
 * Holds the label and on-screen layout of one domain cell. The owning view sets the position,
 * border, label size and label suppression, and each change raises a change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

/// <summary>One domain in a grid of domains. Positioned absolutely by the owning view.</summary>
public partial class DomainGridCellViewModel : ObservableObject
{
    public string Label { get; }

    [ObservableProperty]
    private double _left;

    [ObservableProperty]
    private double _top;

    [ObservableProperty]
    private double _borderSize;

    [ObservableProperty]
    private double _labelWidth;

    [ObservableProperty]
    private double _labelHeight;

    [ObservableProperty]
    private bool _isLabelSuppressed;

    public DomainGridCellViewModel(int domainX, int domainY)
    {
        // The label shows the domain's coordinates, so domain (3, 5) is shown as "3,5".
        Label = $"{domainX},{domainY}";
    }
}
