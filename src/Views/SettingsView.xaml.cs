/*
 * Code-behind for the settings page view, which also opens the folder holding the settings file in
 * the system shell.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BrinoVia.Models;

namespace BrinoVia.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();

    private void OpenConfigFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = Path.GetDirectoryName(AppSettings.FilePath)!;
        // The folder is created first so the shell has a directory to open even before settings
        // are saved; shell start failures are ignored.
        Directory.CreateDirectory(folder);
        try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
        catch { /* harmlos */ }
    }
}
