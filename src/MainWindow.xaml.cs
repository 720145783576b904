using System.Windows;
using BrinoVia.ViewModels;

namespace BrinoVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// The view model loads status and news once the window is shown, and saves the settings when
    /// it closes.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        var vm = new MainViewModel();
        DataContext = vm;
        Loaded += async (_, _) => await vm.InitializeAsync();
        Closing += (_, _) => vm.Shutdown();
    }
}
