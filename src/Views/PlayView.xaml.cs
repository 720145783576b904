using System.Windows;
using System.Windows.Controls;
using BrinoVia.Services;

namespace BrinoVia.Views;

public partial class PlayView : UserControl
{
    /// <summary>
    /// No logic here; the view works only through bindings in its XAML.
    /// </summary>
    public PlayView() => InitializeComponent();
}
