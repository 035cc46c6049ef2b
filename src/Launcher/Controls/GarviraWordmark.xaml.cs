/*
 * Control whose visuals come from its companion XAML markup.
 */
using System.Windows.Controls;

namespace Garvira.Launcher.Controls;

public partial class GarviraWordmark : UserControl
{
    public GarviraWordmark() => InitializeComponent();
}
