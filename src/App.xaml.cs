using System.Windows;

namespace BrinoVia;

/// <summary>
/// Start of the launcher: App.xaml opens MainWindow and holds the shared resources.
/// </summary>
public partial class App : Application
{
}
