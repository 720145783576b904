/*
 * A small figure tile. Setting Icon builds a pack URI under the application's Assets folder and
 * loads it into IconImage at once. Title, Caption and Tint are plain dependency properties for the
 * markup to show. A chip left at the empty Icon default never runs the callback, so its image
 * source stays unset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrinoVia.Controls;

/// <summary>Kleine Kennzahl mit Symbol aus Assets, Wert (Title) und Beschriftung (Caption).</summary>
public partial class StatChip : UserControl
{
    /// <summary>
    /// A file name under Assets, e.g. "online.png".
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(string), typeof(StatChip),
        new PropertyMetadata("", (d, e) => ((StatChip)d).IconImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/{e.NewValue}"))));

    /// <summary>
    /// Title and Caption default to empty strings rather than null.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(StatChip), new PropertyMetadata(""));

    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(StatChip), new PropertyMetadata(""));

    /// <summary>
    /// Gold unless a chip sets its own tint.
    /// </summary>
    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(nameof(Tint), typeof(Brush), typeof(StatChip), new PropertyMetadata(Brushes.Gold));

    public StatChip() => InitializeComponent();

    /// <summary>
    /// The image is loaded by IconProperty's change callback, not by this setter, so a binding that
    /// sets the property directly loads it too.
    /// </summary>
    public string Icon { get => (string)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    public Brush Tint { get => (Brush)GetValue(TintProperty); set => SetValue(TintProperty, value); }
}
