/*
 * Factory helpers build the app's WPF controls, passing display text through UiText translation
 * and taking colours from named theme resources. Candidate combines Text, Card and Action into one
 * card for a PrimeCandidate. Motion switches the Appear fade on or off for all callers.
 */
using PelbeTor.Core;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PelbeTor.Prime.App;

internal static class StudioUi {
    public static TextBlock Text(string text,double size=13,bool strong=false)=>new(){Text=UiText.TranslateDisplay(text),FontSize=size,FontWeight=strong?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap,Margin=new(0,3,0,7)};
    /// <summary>
    /// SetResourceReference keeps each brush bound to its resource key, so replacing a theme
    /// resource restyles cards that already exist. accent chooses SoftBrush instead of PanelBrush.
    /// </summary>
    public static Border Card(UIElement body,bool accent=false){var b=new Border{Child=body,Padding=new(16),Margin=new(0,0,0,12),CornerRadius=new(12),BorderThickness=new(1)};b.SetResourceReference(Border.BackgroundProperty,accent?"SoftBrush":"PanelBrush");b.SetResourceReference(Border.BorderBrushProperty,"LineBrush");return b;}
    /// <summary>
    /// Any exception from the action is caught and shown in a dialog owned by the button's window.
    /// Handlers can therefore throw messages, such as those from Apply, without ending the app.
    /// </summary>
    public static Button Action(string title,Action action,bool primary=false){var b=new Button{Content=UiText.TranslateDisplay(title)};if(primary)b.SetResourceReference(FrameworkElement.StyleProperty,"Primary");b.Click+=(_,_)=>{try{action();}catch(Exception ex){Dialogs.Message(Window.GetWindow(b),UiText.TranslateDisplay(ex.Message),UiText.T("Prime · revise este paso"));}};return b;}
    /// <summary>
    /// Only absolute https URIs with no user info are opened; anything else throws
    /// ArgumentException, which an Action button reports as a dialog. UseShellExecute hands the URI
    /// to the system's default handler.
    /// </summary>
    public static void OpenUrl(string url){if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||uri.Scheme!="https"||!string.IsNullOrEmpty(uri.UserInfo))throw new ArgumentException("Fuente no HTTPS; revise la referencia.");Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});}
    public static bool Motion {get; set;} = true;
    public static void Appear(FrameworkElement element) {
        // Skipped when Motion is false or Windows has client-area animation turned off. Otherwise
        // opacity rises from 0.35 to 1 over 160 ms.
        if(!Motion||!SystemParameters.ClientAreaAnimation)return;
        element.BeginAnimation(UIElement.OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(.35,1,TimeSpan.FromMilliseconds(160)));
    }
    public static StackPanel Section(string label,string body)=>new(){Children={Text(label,14,true),Text(body)}};
    public static Window Shell(Window owner,string title,double width=1000,double height=760)=>new(){Owner=owner,Title=UiText.TranslateDisplay(title),Width=width,Height=height,MinWidth=690,MinHeight=520,WindowStartupLocation=WindowStartupLocation.CenterOwner};
    public static UIElement Candidate(PrimeCandidate c, bool compact=false) {
        var panel = new StackPanel();
        panel.Children.Add(Text(c.Title,compact?14:17,true));
        // Reads, for example, "3/5 ventanas compatibles", meaning matched over documented windows.
        var category = Text(UiText.F($"{UiText.TranslateDisplay(c.Category)}  ·  {c.MatchedWindows}/{c.DocumentedWindows} ventanas compatibles"),12);category.SetResourceReference(TextBlock.ForegroundProperty,"AccentTextBrush");panel.Children.Add(category);
        // Compact cards stop at the title and category line. Full cards add evidence, the check,
        // the source and, when Url is not blank, a button that opens it.
        if(!compact){
            panel.Children.Add(Text(c.Evidence));panel.Children.Add(Text(UiText.T("Qué comprobar · ")+c.Check));panel.Children.Add(Text(c.Source,11));
            if(!string.IsNullOrWhiteSpace(c.Url))panel.Children.Add(Action("Abrir fuente ↗",()=>OpenUrl(c.Url!)));
        }
        return Card(panel);
    }
}
