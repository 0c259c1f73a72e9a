/*
 * Covers the two preview paths of the content-items API. A GET links to the host's own preview of
 * a saved item, and a POST of unsaved edits answers a token URL under content-preview. Token
 * previews are checked for what they render, who may open them, how tokens are reused and that
 * nothing is saved. Item builds the posted JSON, PreviewAsync posts it and returns the URL and
 * token, and AssertProblemAsync expects a 400 with a given code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ZenriTra.OrchardCore.ContentStudio.Tests;

[Collection(StudioCollection.Name)]
public sealed class PreviewTests(StudioHost host)
{
    private const string Api = "/api/content-studio/v1";

    [Fact]
    public async Task PreviewLinkPointsAtTheHostsItemPreviewThatOpens()
    {
        var client = host.Client("editor");

        var response = await client.GetFromJsonAsync<JsonObject>($"{Api}/content-items/article-welcome/preview");

        var url = response!["url"]!.GetValue<string>();
        // The link is the host's own route, not a studio API route, and it must open with 200; an
        // unknown id answers 404.
        Assert.Equal("/Contents/ContentItems/article-welcome/Preview", url);
        var page = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/content-items/preview-no-such-item/preview")).StatusCode);
    }

    [Fact]
    public async Task PreviewOfUnsavedEditsAnswersATokenUrlAndSavesNothing()
    {
        var client = await host.WriterAsync("editor");

        var (url, token) = await PreviewAsync(client, "article-welcome", "Article", "Preview-only title");

        // The token is 32 lowercase hex characters and is the last segment of the returned URL.
        Assert.Equal($"{Api}/content-preview/{token}", url);
        Assert.Matches("^[0-9a-f]{32}$", token);
        // Reading the stored item afterwards shows that the preview title was not saved.
        var stored = await client.GetFromJsonAsync<JsonObject>($"{Api}/content-items/article-welcome");
        Assert.NotEqual("Preview-only title", stored!["contentItem"]!["DisplayText"]!.GetValue<string>());
    }

    [Fact]
    public async Task ShowingAPreviewRendersTheDraftWithTheBridgeForItsOwnerOnly()
    {
        var client = await host.WriterAsync("editor");
        var (url, _) = await PreviewAsync(client, "article-welcome", "Article", "Bridge preview title");

        var html = await client.GetStringAsync(url);

        Assert.Contains("<h1>Bridge preview title</h1>", html);
        // The bridge script must sit inside the head, cut off at </head>, while the stylesheet may
        // appear anywhere in the page.
        var head = html[..html.IndexOf("</head>", StringComparison.Ordinal)];
        Assert.Contains("/ZenriTra.OrchardCore.ContentStudio.Api/Scripts/content-studio-preview-bridge.js", head);
        Assert.Contains("/ZenriTra.OrchardCore.ContentStudio.Api/Styles/content-studio-preview-bridge.css", html);
        // The context menu markup is not rendered in a preview.
        Assert.DoesNotContain("content-studio-context-menu\"", html);
        // Another signed-in user gets 404, as if the token did not exist, while an anonymous
        // request gets 401.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client("admin").GetAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client(null).GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task PreviewRejectsMismatchedIdsAndTypes()
    {
        var client = await host.WriterAsync("editor");

        // Three cases each give a 400 with their own code: a body id that differs from the route
        // id, a body type that differs from the stored item's type, and an unknown type for an
        // item that does not exist.
        await AssertProblemAsync(client, "article-welcome", Item("other-item", "Article", "x"), "content_item_mismatch");
        await AssertProblemAsync(client, "article-welcome", Item("article-welcome", "Page", "x"), "content_type_mismatch");
        await AssertProblemAsync(client, "preview-unsaved-x", Item("preview-unsaved-x", "NoSuchType", "x"), "invalid_content_type");
    }

    [Fact]
    public async Task PreviewOfInvalidContentIs422()
    {
        var client = await host.WriterAsync("editor");

        var response = await client.PostAsJsonAsync(
            $"{Api}/content-items/about-page/preview", new { contentItem = Item("about-page", "Page", "") });

        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
        var problem = await response.Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal("content_validation_failed", problem!["code"]!.GetValue<string>());
        // Errors are keyed by a JSON pointer into the posted content, here the empty title.
        Assert.NotNull(problem["errors"]!["/content/TitlePart/Title"]);
    }

    [Fact]
    public async Task PreviewTokenIsReusedOnlyByItsOwner()
    {
        var editor = await host.WriterAsync("editor");
        var (_, token) = await PreviewAsync(editor, "article-welcome", "Article", "First");

        // When the token is sent back, its owner gets the same token and another user gets a new
        // one.
        var (_, again) = await PreviewAsync(editor, "article-welcome", "Article", "Second", token);
        var (_, other) = await PreviewAsync(await host.WriterAsync("admin"), "article-welcome", "Article", "Admin's", token);

        Assert.Equal(token, again);
        Assert.NotEqual(token, other);
        // The owner's token now renders the second title, so reuse replaced its draft and the
        // admin's preview left it alone.
        Assert.Contains("<h1>Second</h1>", await editor.GetStringAsync($"{Api}/content-preview/{token}"));
    }

    [Fact]
    public async Task PreviewOfAnUnsavedNewItemRendersWithoutCreatingIt()
    {
        var client = await host.WriterAsync("editor");

        var (url, _) = await PreviewAsync(client, "preview-unsaved-article", "Article", "Never saved article");

        Assert.Contains("<h1>Never saved article</h1>", await client.GetStringAsync(url));
        // An item that was never saved can still be previewed, and previewing does not create it.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/content-items/preview-unsaved-article")).StatusCode);
    }

    private static JsonObject Item(string id, string type, string title) => new()
    {
        ["ContentItemId"] = id,
        ["ContentType"] = type,
        ["TitlePart"] = new JsonObject { ["Title"] = title },
    };

    /// <summary>
    /// Asserts 200 and returns the url and token from the body; a token is passed only when a test
    /// wants to reuse one.
    /// </summary>
    private static async Task<(string Url, string Token)> PreviewAsync(
        HttpClient client, string id, string type, string title, string? token = null)
    {
        var response = await client.PostAsJsonAsync(
            $"{Api}/content-items/{id}/preview", new { contentItem = Item(id, type, title), token });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonObject>();
        return (body!["url"]!.GetValue<string>(), body["token"]!.GetValue<string>());
    }

    private static async Task AssertProblemAsync(HttpClient client, string routeId, JsonObject item, string code)
    {
        var response = await client.PostAsJsonAsync($"{Api}/content-items/{routeId}/preview", new { contentItem = item });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var problem = await response.Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal(code, problem!["code"]!.GetValue<string>());
    }
}
