/*
 * Exercises the authoring API the way a remote client would use it. It lists types, searches,
 * describes schemas, inspects items with a version tag, and proposes changes that can then be
 * previewed or saved as drafts. Proposals for existing items carry the version tag read on
 * inspection, new-item proposals carry none, and proposing alone stores nothing. The OpenAPI
 * document, the capability list and the sign-in rules are checked as well. ProposeAsync posts a
 * proposal and insists on success, and ProposeNewPageAsync covers the common new-page case.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Tests;

/// <summary>Jobs 41-48: the remote-authoring API of the RemoteManagement feature and its OpenAPI document.</summary>
[Collection(StudioCollection.Name)]
public sealed class RemoteAuthoringTests(StudioHost host)
{
    private const string Authoring = "/api/content-studio/authoring";

    [Fact]
    public async Task Types_ListRootTypesWithoutPublish()
    {
        // The list offers Page as creatable but without publishing, and leaves Menu and TextBlock
        // out.
        var types = await host.Client().GetFromJsonAsync<JsonArray>($"{Authoring}/types");

        var page = types!.Single(type => type!["name"]!.GetValue<string>() == "Page")!;
        Assert.True(page["canCreate"]!.GetValue<bool>());
        Assert.False(page["capabilities"]!["allowPublish"]!.GetValue<bool>());
        Assert.DoesNotContain(types!, type => type!["name"]!.GetValue<string>() is "Menu" or "TextBlock");
    }

    [Fact]
    public async Task Search_FindsItemByTitle()
    {
        var result = await host.Client().GetFromJsonAsync<JsonObject>($"{Authoring}/content?query=About");

        Assert.Contains(result!["items"]!.AsArray(), item => item!["contentItemId"]!.GetValue<string>() == "about-page");
    }

    [Fact]
    public async Task Schema_DescribesRequestedType_AndRejectsMoreThanFour()
    {
        var client = host.Client();
        // contentTypes is a repeated query value; one type answers one description, which includes
        // its Blocks part.
        var schema = await client.GetFromJsonAsync<JsonObject>($"{Authoring}/schema?contentTypes=Page");
        var page = Assert.Single(schema!["types"]!.AsArray())!;
        Assert.Contains(page["parts"]!.AsArray(), part => part!["name"]!.GetValue<string>() == "Blocks");

        // Five types is over the limit, and the request is refused with 422.
        var tooMany = await client.GetAsync($"{Authoring}/schema?contentTypes=Page&contentTypes=Article&contentTypes=Guide&contentTypes=GuideEntry&contentTypes=Snippet");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, tooMany.StatusCode);
    }

    [Fact]
    public async Task Inspect_ReturnsVersionTagAndRoute()
    {
        var item = await host.Client().GetFromJsonAsync<JsonObject>($"{Authoring}/content/about-page");

        // The version tag is a quoted string, like an HTTP ETag, and path is the item's route,
        // here about-us.
        Assert.StartsWith("\"", item!["versionTag"]!.GetValue<string>());
        Assert.Equal("about-us", item["path"]!.GetValue<string>());
        Assert.NotNull(item["data"]!["TitlePart"]);
    }

    [Fact]
    public async Task Propose_AppliesInMemoryOnly()
    {
        var client = host.Client();
        var inspected = await client.GetFromJsonAsync<JsonObject>($"{Authoring}/content/about-page");
        // The current versionTag is sent so the proposal matches the stored version; setTitle is
        // the only operation.
        var proposal = await ProposeAsync(client, new { contentItemId = "about-page", contentType = (string?)null, versionTag = inspected!["versionTag"]!.GetValue<string>(), summary = "Retitle", operations = new[] { new { kind = "setTitle", value = "About remotely" } } });

        var change = Assert.Single(proposal["changes"]!.AsArray())!;
        // The proposal reports the new title, yet a second inspection shows the same version tag,
        // so nothing was stored.
        Assert.Equal("About remotely", change["after"]!.GetValue<string>());
        var after = await client.GetFromJsonAsync<JsonObject>($"{Authoring}/content/about-page");
        Assert.Equal(inspected["versionTag"]!.GetValue<string>(), after!["versionTag"]!.GetValue<string>());
    }

    [Fact]
    public async Task Propose_StaleOrMissingVersionTag_Is412Or428()
    {
        var client = host.Client();
        // A version tag that is not the current one gives 412; a null tag on an existing item
        // gives 428.
        var stale = await client.PostAsJsonAsync($"{Authoring}/proposals", new { contentItemId = "about-page", contentType = (string?)null, versionTag = "\"stale\"", summary = "x", operations = new[] { new { kind = "setTitle", value = "Stale" } } });
        Assert.Equal(HttpStatusCode.PreconditionFailed, stale.StatusCode);

        var missing = await client.PostAsJsonAsync($"{Authoring}/proposals", new { contentItemId = "about-page", contentType = (string?)null, versionTag = (string?)null, summary = "x", operations = new[] { new { kind = "setTitle", value = "Missing" } } });
        Assert.Equal(HttpStatusCode.PreconditionRequired, missing.StatusCode);
    }

    [Fact]
    public async Task Preview_ReturnsPreviewAndReviewUrls()
    {
        var client = host.Client();
        var proposal = await ProposeNewPageAsync(client, "Remote preview page");

        // Preview is a POST without a body on the proposal's id.
        var response = await client.PostAsync($"{Authoring}/proposals/{proposal["id"]}/preview", null);
        response.EnsureSuccessStatusCode();
        var preview = await response.Content.ReadFromJsonAsync<JsonObject>();

        // previewUrl renders the proposed title, and reviewUrl opens the studio's content view for
        // this proposal's id.
        Assert.Contains("Remote preview page", await client.GetStringAsync(preview!["previewUrl"]!.GetValue<string>()));
        Assert.EndsWith($"/content-studio#/content?review={proposal["id"]}", preview["reviewUrl"]!.GetValue<string>());
    }

    [Fact]
    public async Task SaveDraft_SavesUnpublishedDraft()
    {
        var client = host.Client();
        var proposal = await ProposeNewPageAsync(client, "Remote draft page");

        // Saving a new-page proposal creates the item without publishing it.
        var response = await client.PostAsync($"{Authoring}/proposals/{proposal["id"]}/save-draft", null);
        response.EnsureSuccessStatusCode();
        var saved = await response.Content.ReadFromJsonAsync<JsonObject>();

        Assert.True(saved!["saved"]!.GetValue<bool>());
        Assert.False(saved["published"]!.GetValue<bool>());
        // The saved item is read back through the v1 content-items API, which reports it as a
        // draft carrying the proposed title.
        var item = await client.GetFromJsonAsync<JsonObject>($"/api/content-studio/v1/content-items/{saved["contentItemId"]}");
        Assert.Equal("draft", item!["status"]!.GetValue<string>());
        Assert.Equal("Remote draft page", item["contentItem"]!["DisplayText"]!.GetValue<string>());
    }

    [Fact]
    public async Task OpenApi_CarriesProposalSchema_AndCapabilityIsListed()
    {
        // The OpenAPI document is fetched with an anonymous client.
        var document = await host.Client(null).GetFromJsonAsync<JsonObject>("/openapi/v1.json");
        var schema = document!["paths"]![$"{Authoring}/proposals"]!["post"]!["requestBody"]!["content"]!["application/json"]!["schema"]!;
        // The proposal body schema has two oneOf branches and allows at most 50 operations.
        Assert.Equal(2, schema["oneOf"]!.AsArray().Count);
        Assert.Equal(50, schema["properties"]!["operations"]!["maxItems"]!.GetValue<int>());

        // The remote-management capability list must include content-studio-authoring.
        var capabilities = await host.Client().GetFromJsonAsync<JsonArray>("/api/remote-management/capabilities");
        Assert.Contains(capabilities!, capability => capability!["id"]!.GetValue<string>() == "content-studio-authoring");
    }

    [Fact]
    public async Task Authoring_WithoutSignInIs401_WithoutPermissionsIs403()
    {
        // No user gives 401; the visitor user, signed in but without the needed permissions, gives
        // 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client(null).GetAsync($"{Authoring}/types")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client("visitor").GetAsync($"{Authoring}/types")).StatusCode);
    }

    private static Task<JsonObject> ProposeNewPageAsync(HttpClient client, string title) =>
        ProposeAsync(client, new { contentItemId = (string?)null, contentType = "Page", versionTag = (string?)null, summary = "New page", operations = new[] { new { kind = "setTitle", value = title } } });

    private static async Task<JsonObject> ProposeAsync(HttpClient client, object request)
    {
        // EnsureSuccessStatusCode throws on any failure status, so callers only ever see a
        // successful proposal body.
        var response = await client.PostAsJsonAsync($"{Authoring}/proposals", request);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }
}
