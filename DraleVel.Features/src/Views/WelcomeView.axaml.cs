/*
 * Code-behind for a user control whose constructor only loads its markup.
 */
using Avalonia.Controls;

namespace DraleVel.Views
{
    public partial class WelcomeView : UserControl
    {
        public WelcomeView()
        {
            // Builds the control's contents from its paired AXAML file.
            InitializeComponent();
        }
    }
}
