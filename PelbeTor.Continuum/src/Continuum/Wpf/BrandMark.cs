/*
 * Loads the embedded application image once and shares it as the window icon and as the source of
 * decorative image controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelbeTor.Continuum.Wpf;

/// <summary>Brand assets and reusable WPF representations.</summary>
internal static class BrandMark
{
    /// <summary>
    /// The first use triggers the load; OnLoad caching and Freeze leave the bitmap fully read and
    /// usable across threads.
    /// </summary>
    private static readonly Lazy<BitmapFrame> Embedded=new(()=>{var b=BitmapFrame.Create(new Uri("pack://application:,,,/PelbeTor.Continuum;component/Branding/continuum.png",UriKind.Absolute),BitmapCreateOptions.None,BitmapCacheOption.OnLoad);b.Freeze();return b;});
    internal static ImageSource WindowIcon=>Embedded.Value;
    /// <summary>
    /// Each call builds a new Image, because a WPF element can have only one parent.
    /// </summary>
    internal static Image Create(double size,Thickness margin)=>new(){Source=WindowIcon,Width=size,Height=size,Margin=margin,Stretch=Stretch.Uniform,Focusable=false,IsHitTestVisible=false,VerticalAlignment=VerticalAlignment.Center};
}
