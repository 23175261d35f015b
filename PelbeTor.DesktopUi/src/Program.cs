/*
 * Declares a UniformGrid whose column count is set in its constructor.
 */
using PelbeTor.DesktopServices;

namespace PelbeTor.DesktopUi;

internal sealed class UniformGridPanel : System.Windows.Controls.Primitives.UniformGrid
{
    public UniformGridPanel(int columns) => Columns = columns;
}
