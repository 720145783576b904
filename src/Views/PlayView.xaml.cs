/*
 * Code-behind for the play page view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrinoVia.Views;

public partial class PlayView : UserControl
{
    public PlayView() => InitializeComponent();
}
