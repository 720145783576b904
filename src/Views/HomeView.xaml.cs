/*
 * Code-behind for the home page view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrinoVia.Views;

public partial class HomeView : UserControl
{
    public HomeView() => InitializeComponent();
}
