/*
 * A section heading control with Title and Extra registered as dependency properties, so markup
 * can set or bind both. Extra takes any object, such as a button.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrinoVia.Controls;

/// <summary>Überschrift eines Abschnitts, rechts optional weiterer Inhalt (Extra), z. B. ein Button.</summary>
public partial class SectionHeader : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(SectionHeader), new PropertyMetadata(""));

    /// <summary>
    /// Extra has no default, so it stays null until something is set.
    /// </summary>
    public static readonly DependencyProperty ExtraProperty =
        DependencyProperty.Register(nameof(Extra), typeof(object), typeof(SectionHeader));

    public SectionHeader() => InitializeComponent();

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public object? Extra { get => GetValue(ExtraProperty); set => SetValue(ExtraProperty, value); }
}
