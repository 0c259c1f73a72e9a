/*
 * Checks the studio entry points for a signed-in editor: the HTML shell at /content-studio and its
 * assets, and the manifest with tenant, user, workspace, capabilities and antiforgery token. It
 * also checks the schema listing of the example content types. An anonymous caller must get 401
 * and a signed-in visitor 403. These tests only read, so they use host.Client without the
 * antiforgery header.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZenriTra.OrchardCore.ContentStudio.Tests;

[Collection(StudioCollection.Name)]
public sealed class StudioTests(StudioHost host)
{
    private const string Api = "/api/content-studio/v1";

    [Fact]
    public async Task EditorPageIsTheShellWhoseAssetsAreServed()
    {
        var client = host.Client("editor");

        var page = await client.GetAsync("/content-studio");

        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        var html = await page.Content.ReadAsStringAsync();
        // Takes the src of the first module script tag; without a match the group is an empty
        // string and the next assertion fails.
        var script = Regex.Match(html, "<script type=\"module\" src=\"([^\"]+)\"").Groups[1].Value;
        // Collects the href of each stylesheet link in page order, wherever rel and href sit
        // inside the tag.
        var stylesheets = Regex.Matches(html, "<link[^>]*rel=\"stylesheet\"[^>]*>").Select(link => Regex.Match(link.Value, "href=\"([^\"]+)\"").Groups[1].Value).ToArray();
        Assert.Equal("/ZenriTra.OrchardCore.ContentStudio.Api/assets/content-studio.js", script);
        Assert.Contains("/ZenriTra.OrchardCore.ContentStudio.Api/assets/content-studio.css", stylesheets);
        Assert.Contains(stylesheets, href => href.Contains("font-awesome", StringComparison.Ordinal));
        Assert.Contains($"<meta name=\"content-studio-api\" content=\"{Api}\" />", html);
        // Every linked asset, including the font-awesome stylesheet, must be served with 200 to
        // the same signed-in client.
        foreach (var asset in stylesheets.Append(script))
        {
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(asset)).StatusCode);
        }
    }

    [Fact]
    public async Task ManifestDescribesTheTenantUserAndAntiforgeryToken()
    {
        var manifest = await host.Client("editor").GetFromJsonAsync<JsonObject>($"{Api}/manifest");

        Assert.Equal("Default", manifest!["tenant"]!.GetValue<string>());
        Assert.Equal("editor", manifest["user"]!["name"]!.GetValue<string>());
        // The site name can match here because the site update test in SettingsTests restores it
        // in its finally block.
        Assert.Equal("Content Studio Example", manifest["workspace"]!["siteName"]!.GetValue<string>());
        // The return URL is the studio path with '/' encoded as %2F.
        Assert.Equal("/Login?returnUrl=%2Fcontent-studio", manifest["workspace"]!["loginUrl"]!.GetValue<string>());
        Assert.True(manifest["capabilities"]!["canCreateContent"]!.GetValue<bool>());
        Assert.True(manifest["capabilities"]!["canManageMedia"]!.GetValue<bool>());
        // This is the header name WriterAsync copies onto writing clients.
        Assert.Equal("RequestVerificationToken", manifest["antiforgery"]!["headerName"]!.GetValue<string>());
        Assert.False(string.IsNullOrEmpty(manifest["antiforgery"]!["requestToken"]!.GetValue<string>()));
    }

    [Fact]
    public async Task SchemasListTheExampleTypesWithFlagsPartsAndFields()
    {
        var client = host.Client("editor");

        var response = await client.GetAsync($"{Api}/schemas");

        // The schemas reply must be marked no-store so it is not cached.
        Assert.True(response.Headers.CacheControl!.NoStore);
        var schemas = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
        var types = schemas["types"]!.AsObject();
        // Assert.Subset lets the host list more types than these seven, but each of them must be
        // present.
        Assert.Subset(types.Select(type => type.Key).ToHashSet(), new HashSet<string> { "Page", "Article", "Snippet", "Menu", "Taxonomy", "Guide", "StudioFooterSettings" });
        Assert.True(types["Page"]!["flags"]!["versionable"]!.GetValue<bool>());
        Assert.False(types["Snippet"]!["flags"]!["versionable"]!.GetValue<bool>());
        Assert.True(types["Page"]!["capabilities"]!["canPublish"]!.GetValue<bool>());
        var pageParts = types["Page"]!["parts"]!.AsArray().Select(part => part!["name"]!.GetValue<string>()).ToArray();
        Assert.Contains("Blocks", pageParts);
        // The studio's own part must not show among a type's parts.
        Assert.DoesNotContain("ContentStudioPart", pageParts);
        var body = types["Article"]!["parts"]!.AsArray().SelectMany(part => part!["fields"]!.AsArray()).Single(field => field!["name"]!.GetValue<string>() == "Body")!;
        // The Body field exposes exactly one value key, Html.
        Assert.Equal("Html", Assert.Single(body["valueKeys"]!.AsArray())!.GetValue<string>());

        var manifest = await client.GetFromJsonAsync<JsonObject>($"{Api}/manifest");
        // Both replies must carry the same definitionRevision.
        Assert.Equal(schemas["definitionRevision"]!.GetValue<string>(), manifest!["definitionRevision"]!.GetValue<string>());
    }

    [Fact]
    public async Task StudioNeedsASignedInUserWithUseContentStudio()
    {
        // Client(null) sends no Authorization header, and since redirects are off the 401 is seen
        // directly.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client(null).GetAsync($"{Api}/manifest")).StatusCode);

        // The visitor is signed in yet refused with 403 on the page, the manifest and the schemas.
        var visitor = host.Client("visitor");
        foreach (var path in new[] { "/content-studio", $"{Api}/manifest", $"{Api}/schemas" })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await visitor.GetAsync(path)).StatusCode);
        }
    }
}
