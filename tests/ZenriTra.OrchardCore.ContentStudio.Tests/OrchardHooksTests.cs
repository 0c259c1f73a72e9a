/*
 * Checks what the module adds to ordinary Orchard Core pages and static files. This covers studio
 * links on the content item page, a cross-origin header on font files, titles filled in on
 * imported blocks, and module resource URLs that must resolve. All tests go through the shared
 * host's clients and compare raw HTML or response headers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace ZenriTra.OrchardCore.ContentStudio.Tests;

[Collection(StudioCollection.Name)]
public sealed class OrchardHooksTests(StudioHost host)
{
    private const string Font = "/OrchardCore.Resources/Fonts/fa-solid-900.woff2";

    [Fact]
    public async Task ContentPageShowsTheStudioMenuBeforeTheContent()
    {
        var html = await host.Client("editor").GetStringAsync("/Contents/ContentItems/article-welcome");

        // Both links must exist, in this order, and ahead of the first <article tag. The whole
        // HTML is passed as the failure message so a failing run shows what was rendered.
        var open = html.IndexOf("href=\"/content-studio#/content\">Open Content Studio</a>", StringComparison.Ordinal);
        var edit = html.IndexOf("href=\"/content-studio#/content/article-welcome\">Edit this item in Content Studio</a>", StringComparison.Ordinal);
        Assert.True(open >= 0 && edit > open, html);
        Assert.True(edit < html.IndexOf("<article", StringComparison.Ordinal));
    }

    [Fact]
    public async Task ModuleFontsAllowAnyOrigin()
    {
        var client = host.Client(null);

        var font = await client.GetAsync(Font);
        var stylesheet = await client.GetAsync("/OrchardCore.Resources/Styles/font-awesome.css");

        Assert.Equal(HttpStatusCode.OK, font.StatusCode);
        // The font gets exactly one header value, *, while a stylesheet from the same resources
        // gets none, so the rule covers fonts only.
        Assert.Equal("*", Assert.Single(font.Headers.GetValues("Access-Control-Allow-Origin")));
        Assert.Equal(HttpStatusCode.OK, stylesheet.StatusCode);
        Assert.False(stylesheet.Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task FontCorsCoversNotModifiedButNotMissingFonts()
    {
        var client = host.Client(null);
        // The ETag from a first fetch makes the second request conditional, so it should come back
        // 304.
        var etag = (await client.GetAsync(Font)).Headers.ETag!;

        using var conditional = new HttpRequestMessage(HttpMethod.Get, Font);
        conditional.Headers.IfNoneMatch.Add(etag);
        var notModified = await client.SendAsync(conditional);
        var missing = await client.GetAsync("/ZenriTra.OrchardCore.ContentStudio.Api/Fonts/missing.woff2");

        Assert.Equal(HttpStatusCode.NotModified, notModified.StatusCode);
        // The 304 still carries the header, but a 404 for a font file that does not exist gets
        // none.
        Assert.True(notModified.Headers.Contains("Access-Control-Allow-Origin"));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.False(missing.Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task ImportedBlocksWithoutTitlesGetTheirPatternTitles()
    {
        var item = await host.Client("editor").GetFromJsonAsync<JsonObject>("/api/content-studio/v1/content-items/home-page");

        var blocks = item!["contentItem"]!["Blocks"]!["ContentItems"]!.AsArray();
        Assert.NotEmpty(blocks);
        // For every block, DisplayText and the title both equal the block's body text.
        Assert.All(blocks, block =>
        {
            var text = block!["TextBlock"]!["Body"]!["Text"]!.GetValue<string>();
            Assert.Equal(text, block["DisplayText"]!.GetValue<string>());
            Assert.Equal(text, block["TitlePart"]!["Title"]!.GetValue<string>());
        });
    }

    [Fact]
    public async Task ModuleResourcesResolveToServedFiles()
    {
        var client = await host.WriterAsync("editor");
        // The preview link comes from a POST, so this test uses the client from WriterAsync.
        var preview = await client.PostAsJsonAsync("/api/content-studio/v1/content-items/article-welcome/preview", new
        {
            contentItem = new JsonObject { ["ContentItemId"] = "article-welcome", ["ContentType"] = "Article" },
        });
        var previewUrl = (await preview.Content.ReadFromJsonAsync<JsonObject>())!["url"]!.GetValue<string>();
        // The preview page and the content page are joined so one regex scan collects resources
        // from both.
        var html = await client.GetStringAsync(previewUrl) + await client.GetStringAsync("/Contents/ContentItems/article-welcome");

        var urls = Regex.Matches(html, "(?:src|href)=\"(/ZenriTra\\.OrchardCore\\.ContentStudio\\.Api/[^\"]+)\"")
            .Select(match => match.Groups[1].Value).Distinct().ToArray();

        // Exactly three distinct module URLs are expected across both pages, and each must answer
        // 200; adding or removing a resource changes this count.
        Assert.Equal(3, urls.Length);
        foreach (var url in urls)
        {
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(url)).StatusCode);
        }
    }
}
