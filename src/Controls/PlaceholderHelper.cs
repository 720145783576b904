using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BrinoVia.Controls;

/// <summary>Hinweistext, der in einer leeren TextBox erscheint.</summary>
public static class PlaceholderHelper
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(PlaceholderHelper), new PropertyMetadata("", OnTextChanged));

    public static string GetText(DependencyObject o) => (string)o.GetValue(TextProperty);
    public static void SetText(DependencyObject o, string value) => o.SetValue(TextProperty, value);

    /// <summary>
    /// The hint is drawn by an adorner, added once the box is loaded. It is redrawn on every edit
    /// and when the box's page is shown or hidden, since an adorner does not follow its
    /// element's visibility.
    /// </summary>
    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        var hint = new Hint(box);
        box.Loaded += (_, _) => AdornerLayer.GetAdornerLayer(box)?.Add(hint);
        box.TextChanged += (_, _) => hint.InvalidateVisual();
        box.IsVisibleChanged += (_, _) => hint.InvalidateVisual();
    }

    private sealed class Hint : Adorner
    {
        public Hint(TextBox box) : base(box) => IsHitTestVisible = false;

        protected override void OnRender(DrawingContext dc)
        {
            var box = (TextBox)AdornedElement;
            if (box.Text.Length > 0 || !box.IsVisible) return;
            var text = new FormattedText(GetText(box), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch), box.FontSize, Brushes.Gray,
                VisualTreeHelper.GetDpi(box).PixelsPerDip);
            dc.DrawText(text, new Point(box.Padding.Left + box.BorderThickness.Left + 3, (box.ActualHeight - text.Height) / 2));
        }
    }
}
