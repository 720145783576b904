/*
 * Holds news data for the UI. A NewsItem is a list entry whose date text is built from Published
 * in local time. A NewsArticle carries an ordered list of ArticleBlocks, and each block exposes
 * one bool flag per kind for bindings.
 */
namespace BrinoVia.Models;

public enum BlockKind
{
    // Absatz
    Paragraph,

    // Zwischenüberschrift
    Heading,

    // Aufzählungspunkt
    Bullet,

    // Zitat
    Quote
}

public class ArticleBlock
{
    public BlockKind Kind { get; init; }
    public string Text { get; init; } = "";

    // XAML kann Enum-Vergleich nicht
    public bool IsParagraph => Kind == BlockKind.Paragraph;
    public bool IsHeading => Kind == BlockKind.Heading;
    public bool IsBullet => Kind == BlockKind.Bullet;
    public bool IsQuote => Kind == BlockKind.Quote;
}

public class NewsArticle
{
    public string Title { get; set; } = "";
    public string DateText { get; set; } = "";
    public string Author { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>
    /// Blocks is get-only, so content is added to the existing list rather than assigned.
    /// </summary>
    public List<ArticleBlock> Blocks { get; } = [];
}

public class NewsItem
{
    public string Title { get; set; } = "";
    public string Excerpt { get; set; } = "";
    public string Url { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    /// <summary>
    /// When this is null, DateText is an empty string instead of a formatted date.
    /// </summary>
    public DateTime? Published { get; set; }

    /// <summary>
    /// Veröffentlichungszeitpunkt in lokaler Zeit und 24-Stunden-Format.
    /// </summary>
    public string DateText
        => Published is { } p ? p.ToLocalTime().ToString("dd.MM.yyyy · HH:mm 'Uhr'") : "";
}
