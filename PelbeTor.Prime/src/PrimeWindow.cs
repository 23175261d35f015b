using System.Windows;

namespace PelbeTor.Prime.App;

/// <summary>
/// Window that takes the application's implicit Window style.
/// </summary>
public class PrimeWindow : Window
{
    /// <summary>
    /// A resource reference rather than a fixed Style lets the window follow later replacement of
    /// the implicit Window style.
    /// </summary>
    public PrimeWindow() => SetResourceReference(StyleProperty, typeof(Window));
}
