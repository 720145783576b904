/*
 * Feeds NewsService fixed HTML through TestProxy at the service's real page addresses. Checks the
 * news cards read from the list page, the blocks read from an article page, and the fallback used
 * when the page has no article body.
 */
using BrinoVia.Models;
using BrinoVia.Services;
using Xunit;

namespace BrinoVia.Tests;

/// <summary>The news list and articles, read from pages of the site.</summary>
public class NewsServiceTests
{
    private readonly NewsService _service = new();

    [Fact]
    public async Task GetNewsAsync_ReadsCards()
    {
        TestProxy.Serve(NewsService.NewsUrl, """
            <a class="card big" href="/news/erster/"><div style="background-image: url('/img/1.jpg')"></div>
              <time datetime="2026-03-01T18:30:00+01:00">1. März</time><b>Erster &amp; Bester</b><span class="ex">Kurz<br>gesagt</span></a>
            <a class="card" href="/news/ohne/"><span class="ex">kein Titel</span></a>
            <a class="card" href="https://seldevia.de/news/zweiter/"><b>Zweiter</b></a>
            <a class="card" href="/news/dritter/"><b>Dritter</b></a>
            """);

        // The untitled card is skipped and does not count toward the limit of 2. The limit
        // therefore cuts off the fourth card, not the third.
        var items = await _service.GetNewsAsync(2);

        Assert.Equal(["Erster & Bester", "Zweiter"], items.Select(i => i.Title));
        var first = items[0];
        // Entities are decoded, and a br tag inside the excerpt becomes a space.
        Assert.Equal("Kurz gesagt", first.Excerpt);
        // Relative links and background-image URLs are resolved against the site; an absolute link
        // stays as it is.
        Assert.Equal("https://seldevia.de/news/erster/", first.Url);
        Assert.Equal("https://seldevia.de/img/1.jpg", first.ImageUrl);
        // The time is converted to UTC, so 18:30 at +01:00 becomes 17:30 UTC. A card without a
        // time gives null, and one without an image gives an empty string.
        Assert.Equal(new DateTime(2026, 3, 1, 17, 30, 0, DateTimeKind.Utc), first.Published);
        Assert.Null(items[1].Published);
        Assert.Equal("", items[1].ImageUrl);
    }

    [Fact]
    public async Task GetArticleAsync_ReadsBlocks()
    {
        var item = new NewsItem { Title = "Liste", Url = "https://seldevia.de/news/update/", ImageUrl = "https://seldevia.de/img/klein.jpg" };
        TestProxy.Serve(item.Url, """
            <article><h1>Großes Update</h1><img class="lead" src="lead.jpg">
            <div class="body">
              <h2>Was ist neu?</h2>
              <p>Der Server ist offen.<br>Ab heute gilt:<br>alles neu</p>
              <ul><li>Neue Autos</li></ul>
              <blockquote>Endlich!</blockquote>
              <p><strong>Regeln</strong></p>
              <p><img src="bild.jpg"></p>
            </div></article>
            """);

        var article = await _service.GetArticleAsync(item);

        // The page's h1 replaces the list title. The lead image, resolved against the article's
        // URL, replaces the list image: lead.jpg becomes /news/update/lead.jpg.
        Assert.Equal("Großes Update", article.Title);
        Assert.Equal("https://seldevia.de/news/update/lead.jpg", article.ImageUrl);
        // In this paragraph the first br gives a line break and the second a space. A paragraph
        // holding only strong text becomes a heading. A paragraph holding only an image yields no
        // block.
        Assert.Equal(
            [(BlockKind.Heading, "Was ist neu?"), (BlockKind.Paragraph, "Der Server ist offen.\nAb heute gilt: alles neu"),
             (BlockKind.Bullet, "Neue Autos"), (BlockKind.Quote, "Endlich!"), (BlockKind.Heading, "Regeln")],
            article.Blocks.Select(b => (b.Kind, b.Text)));
    }

    [Fact]
    public async Task GetArticleAsync_WithoutBody_GivesExcerpt()
    {
        var item = new NewsItem { Title = "Kurz", Excerpt = "Nur der Anriss.", Url = "https://seldevia.de/news/kurz/", ImageUrl = "https://seldevia.de/img/k.jpg" };
        TestProxy.Serve(item.Url, "<html><p>Kein Artikel hier</p></html>");

        var article = await _service.GetArticleAsync(item);

        Assert.Equal(("Kurz", "https://seldevia.de/img/k.jpg"), (article.Title, article.ImageUrl));
        var block = Assert.Single(article.Blocks);
        // Without an article body, the list's title and image are kept and the excerpt becomes the
        // single paragraph.
        Assert.Equal((BlockKind.Paragraph, "Nur der Anriss."), (block.Kind, block.Text));
    }
}
