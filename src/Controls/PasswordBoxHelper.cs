using System.Windows;
using System.Windows.Controls;

namespace BrinoVia.Controls;

/// <summary>Macht PasswordBox.Password bindbar (in beide Richtungen).</summary>
public static class PasswordBoxHelper
{
    /// <summary>
    /// The default is null, so that a bound empty string still counts as a change and hooks the box.
    /// </summary>
    public static readonly DependencyProperty BoundPasswordProperty = DependencyProperty.RegisterAttached(
        "BoundPassword", typeof(string), typeof(PasswordBoxHelper),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged));

    public static string? GetBoundPassword(DependencyObject o) => (string?)o.GetValue(BoundPasswordProperty);
    public static void SetBoundPassword(DependencyObject o, string? value) => o.SetValue(BoundPasswordProperty, value);

    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;
        // Unhooked while the box is set, so this change is not written back.
        box.PasswordChanged -= PasswordChanged;
        var value = e.NewValue as string ?? "";
        if (box.Password != value) box.Password = value;
        box.PasswordChanged += PasswordChanged;
    }

    private static void PasswordChanged(object sender, RoutedEventArgs e)
        => SetBoundPassword((PasswordBox)sender, ((PasswordBox)sender).Password);
}
