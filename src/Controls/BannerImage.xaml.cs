using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrinoVia.Controls;

/// <summary>Bild aus dem Web mit abgerundeten Ecken; ohne Bild ein Platzhalter in GlowColor mit dem Tag-Text.</summary>
public partial class BannerImage : UserControl
{
    public static readonly DependencyProperty ImageUrlProperty = DependencyProperty.Register(nameof(ImageUrl), typeof(string), typeof(BannerImage),
        new PropertyMetadata("", OnImageUrlChanged));

    public static readonly DependencyProperty GlowColorProperty = DependencyProperty.Register(nameof(GlowColor), typeof(Color), typeof(BannerImage),
        new PropertyMetadata(Colors.Transparent, (d, e) => ((BannerImage)d).Placeholder.Background = new SolidColorBrush((Color)e.NewValue)));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(BannerImage));

    public BannerImage() => InitializeComponent();

    public string ImageUrl { get => (string)GetValue(ImageUrlProperty); set => SetValue(ImageUrlProperty, value); }
    public Color GlowColor { get => (Color)GetValue(GlowColorProperty); set => SetValue(GlowColorProperty, value); }
    public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

    /// <summary>
    /// An image that is still loading or failed to load draws nothing, so the placeholder below
    /// stays visible. An empty or relative address loads nothing.
    /// </summary>
    private static void OnImageUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var banner = (BannerImage)d;
        banner.Photo.Background = null;
        if (!Uri.TryCreate(e.NewValue as string, UriKind.Absolute, out var uri)) return;
        try { banner.Photo.Background = new ImageBrush(new BitmapImage(uri)) { Stretch = Stretch.UniformToFill }; }
        catch { /* Platzhalter bleibt */ }
    }
}
