/*
 * Scrapes the news listing page and single article pages with regular expressions into NewsItem
 * and NewsArticle objects. GetNewsAsync reads each card anchor for title, excerpt, link, thumbnail
 * and date; GetArticleAsync splits one article page's body into typed blocks. Every captured
 * fragment passes through Clean, and links and images pass through AbsoluteUrl. Network errors
 * from the shared client propagate to the caller.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using BrinoVia.Models;

namespace BrinoVia.Services;

/// <summary>
/// Holt News und Beiträge direkt aus der bestehenden Webseite.
/// Kein API-Schlüssel. Hinweis: das Erscheinungsbild der
/// Webseite kann sich ändern – nach einem Redesign ggf. die Muster unten anpassen.
/// </summary>
public partial class NewsService
{
    public const string NewsUrl = "https://seldevia.de/news/";
    /// <summary>
    /// Control character that stands in for br tags during cleaning; it is not whitespace, so the
    /// whitespace collapse in Clean leaves it intact.
    /// </summary>
    private const char BreakMarker = '\u0001';

    /// <summary>
    /// Matches anchors whose class begins with "card" and whose href directly follows the class
    /// attribute; the lazy body ends at the first closing anchor tag.
    /// </summary>
    [GeneratedRegex("<a\\s+class=\"card[^\"]*\"\\s+href=\"(?<href>[^\"]+)\"(?<body>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex CardRegex();
    [GeneratedRegex("background-image\\s*:\\s*url\\(['\"]?(?<url>[^'\")]+)['\"]?\\)", RegexOptions.IgnoreCase)]
    private static partial Regex ThumbRegex();
    [GeneratedRegex("<time[^>]*datetime=\"(?<dt>[^\"]+)", RegexOptions.IgnoreCase)]
    private static partial Regex TimeRegex();
    [GeneratedRegex("<b>(?<t>.*?)</b>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TitleRegex();
    [GeneratedRegex("<span\\s+class=\"ex\">(?<e>.*?)</span>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ExcerptRegex();
    [GeneratedRegex("<h1[^>]*>(?<t>.*?)</h1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex H1Regex();
    [GeneratedRegex("<img[^>]*class=\"lead\"[^>]*src=\"(?<src>[^\"]+)", RegexOptions.IgnoreCase)]
    private static partial Regex LeadImageRegex();
    /// <summary>
    /// The greedy body runs to the last closing div that is followed by &lt;/article&gt;, so nested
    /// divs inside the body stay in the capture.
    /// </summary>
    [GeneratedRegex("<div\\s+class=\"body\">(?<b>.*)</div>\\s*</article>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ArticleBodyRegex();
    /// <summary>
    /// The backreference requires the closing tag to match the opening one; the lazy content stops
    /// at the first such closing tag, so with same-name nesting the block ends at the inner closing
    /// tag.
    /// </summary>
    [GeneratedRegex("<(?<tag>p|h2|h3|h4|li|blockquote)[^>]*>(?<c>.*?)</\\k<tag>>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex BlockRegex();
    /// <summary>
    /// True only when the whole content is one strong element; the tempered pattern rejects content
    /// like "&lt;strong&gt;a&lt;/strong&gt; x &lt;strong&gt;b&lt;/strong&gt;".
    /// </summary>
    [GeneratedRegex("^<strong>(?<c>(?:(?!</strong>).)*)</strong>$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex OnlyStrongRegex();
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex TagRegex();
    [GeneratedRegex("<br\\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex BrRegex();
    [GeneratedRegex("\\s+")]
    private static partial Regex WhitespaceRegex();

    public async Task<List<NewsItem>> GetNewsAsync(int max = 12, CancellationToken ct = default)
    {
        var html = await Http.Client.GetStringAsync(NewsUrl, ct);
        var items = new List<NewsItem>();

        foreach (Match m in CardRegex().Matches(html))
        {
            var body = m.Groups["body"].Value;

            var title = Clean(TitleRegex().Match(body).Groups["t"].Value);
            // Cards without a title are skipped and do not count toward max.
            if (string.IsNullOrWhiteSpace(title)) continue;

            var item = new NewsItem
            {
                Title = title,
                Excerpt = Clean(ExcerptRegex().Match(body).Groups["e"].Value),
                Url = AbsoluteUrl(m.Groups["href"].Value),
                ImageUrl = AbsoluteUrl(ThumbRegex().Match(body).Groups["url"].Value),
            };

            // A missing or unparsable date leaves Published unset; a value without an offset is
            // read as UTC.
            if (DateTimeOffset.TryParse(TimeRegex().Match(body).Groups["dt"].Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var dt))
                item.Published = dt.UtcDateTime;

            items.Add(item);
            // The check runs after adding, so a max of 0 or less still returns the first titled
            // card.
            if (items.Count >= max) break;
        }

        return items;
    }

    /// <summary>Lädt einen einzelnen Artikel mit Titelbild, Titel und aufbereitetem Text.</summary>
    public async Task<NewsArticle> GetArticleAsync(NewsItem item, CancellationToken ct = default)
    {
        var html = await Http.Client.GetStringAsync(item.Url, ct);
        var leadImage = LeadImageRegex().Match(html).Groups["src"].Value;
        var heading = Clean(H1Regex().Match(html).Groups["t"].Value);
        // The lead image is resolved against the article's own URL, and the page's h1 replaces the
        // listing title; each falls back to the listing value when not found.
        var article = new NewsArticle
        {
            Url = item.Url,
            DateText = item.DateText,
            ImageUrl = leadImage.Length > 0 ? AbsoluteUrl(leadImage, item.Url) : item.ImageUrl,
            Title = heading.Length > 0 ? heading : item.Title,
        };

        var body = ArticleBodyRegex().Match(html).Groups["b"].Value;
        // Without a recognizable body, the article shows the listing excerpt as its only
        // paragraph.
        if (body.Length == 0)
        {
            article.Blocks.Add(new ArticleBlock { Kind = BlockKind.Paragraph, Text = item.Excerpt });
            return article;
        }

        foreach (Match b in BlockRegex().Matches(body))
        {
            var tag = b.Groups["tag"].Value.ToLowerInvariant();
            var content = b.Groups["c"].Value.Trim();
            if (content.Length == 0) continue;

            var kind = tag switch
            {
                "li" => BlockKind.Bullet,
                "blockquote" => BlockKind.Quote,
                "h2" or "h3" or "h4" => BlockKind.Heading,
                _ when OnlyStrongRegex().IsMatch(content) => BlockKind.Heading,
                _ => BlockKind.Paragraph,
            };

            var text = Clean(content);
            // Content is skipped when empty before cleaning and again after it, since markup-only
            // content can clean down to nothing.
            if (text.Length > 0) article.Blocks.Add(new ArticleBlock { Kind = kind, Text = text });
        }

        return article;
    }

    /// <summary>Relative Adressen gegen die Seite auflösen, auf der sie stehen; eine leere bleibt leer.</summary>
    private static string AbsoluteUrl(string href, string page = NewsUrl)
    {
        // Anything starting with "http" (https included) is already absolute; others resolve
        // against page, so "/news/a/" keeps the page's host and replaces its path, and page itself
        // is returned if resolution fails.
        if (href.Length == 0 || href.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return href;
        return Uri.TryCreate(new Uri(page), href, out var uri) ? uri.ToString() : page;
    }

    /// <summary>Zeilenumbrüche als Markierung erhalten, Tags entfernen, Entities und Leerraum normalisieren.</summary>
    private static string Clean(string s)
    {
        // The br tags must become markers before tag stripping removes them. Decoding after
        // stripping keeps "&lt;b&gt;" as literal text. Source newlines collapse to spaces, so only
        // br tags produce line breaks.
        s = BrRegex().Replace(s, BreakMarker.ToString());
        s = TagRegex().Replace(s, "");
        s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' ');
        s = WhitespaceRegex().Replace(s, " ");
        // Unwrap runs on text that is already single-spaced, and the final Trim removes spaces
        // left at either end.
        return Unwrap(s).Trim();
    }

    /// <summary>
    /// Setzt die an Umbruch-Markierungen getrennten Teile wieder zusammen: nach einem Satzende
    /// beginnt eine neue Zeile, sonst (oder wenn der nächste Teil kleingeschrieben beginnt)
    /// wird mit einem Leerzeichen angeschlossen. Leere Teile entfallen.
    /// </summary>
    private static string Unwrap(string s)
    {
        if (!s.Contains(BreakMarker)) return s;

        var parts = s.Split(BreakMarker);
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i].Trim();
            // The first part is always kept, even when empty; later empty parts are dropped.
            if (i == 0)
            {
                sb.Append(part);
                continue;
            }
            if (part.Length == 0) continue;

            var prev = sb.ToString().TrimEnd();
            // A break counts as a sentence end after ., !, ?, : or …. With a marker between the
            // parts, "Hallo." and "Welt" give "Hallo.\nWelt", "Das ist" and "ein Test" give "Das
            // ist ein Test", and "Ende." and "weiter" join with a space because the next part
            // starts lowercase.
            var endsSentence = prev.Length > 0 && ".!?:…".Contains(prev[prev.Length - 1]);
            var continues = char.IsLower(part[0]); // Satz geht nach dem Umbruch weiter

            sb.Append(endsSentence && !continues ? "\n" : " ").Append(part);
        }
        return sb.ToString();
    }
}
