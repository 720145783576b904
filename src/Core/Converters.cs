using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BrinoVia.Core;

/// <summary>
/// true = Visible. Parameter "invert" kehrt das um und wirkt sich auf true und false aus.
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not a bool true counts as false, including null, so with "invert" it
    /// becomes Visible. Collapsed also frees the layout space.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool b = value is bool bb && bb;
        if (parameter is string s && s == "invert")
            b = !b;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}

/// <summary>
/// Visible, wenn der Wert nicht null bzw. kein leerer Text ist. Parameter "invert" kehrt das um.
/// </summary>
public class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A whitespace-only string counts as absent. Any other non-null value counts as present,
        // even 0 or false.
        bool present = value is string s ? !string.IsNullOrWhiteSpace(s) : value != null;
        if (parameter is string p && p == "invert")
            present = !present;
        return present ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>RadioButton IsChecked, ConvertBack schreibt nur bei true und trennt damit die Gruppe nicht.</summary>
public class EqualsConverter : IValueConverter
{
    /// <summary>
    /// Compared as text ignoring case, so an enum value matches a parameter like "cfxcode". A null
    /// value and a null parameter compare equal.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unchecking returns DoNothing, so the button losing its check does not overwrite the value
    /// the newly checked one just set.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b && parameter != null ? parameter : Binding.DoNothing;
}

/// <summary>Kehrt einen bool um, z. B. für IsEnabled. Alles außer true zählt als false.</summary>
public class InvertBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);
}

/// <summary>
/// Ordner, der die Datei eines Pfads enthält, z. B. für "Ordner öffnen". Ein leerer Pfad gibt "",
/// das nichts öffnet.
/// </summary>
public class DirectoryNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => System.IO.Path.GetDirectoryName(value as string) ?? "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
