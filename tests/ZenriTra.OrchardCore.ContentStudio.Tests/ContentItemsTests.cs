/*
 * Drives the content-items REST API through the shared StudioHost. The tests cover create, read,
 * save, publish, unpublish, discard, clone, delete, version history, restore and menu-dependency
 * lookups, plus the problem codes each command maps to. SendAsync carries every command: it sends
 * an optional JSON body and If-Match header and returns the status, the parsed body and the
 * response ETag. Callers pass that ETag to the next command as its version precondition.
 * CreateAsync and PublishedAsync chain these calls to make fresh items, and Id gives each one its
 * own id so tests sharing the host's data do not collide. Reads use host.Client(), writes the
 * writer client.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Tests;

/// <summary>
/// Joins the shared collection, so items made here stay in the one host other test classes use;
/// hence the unique ids.
/// </summary>
[Collection(StudioCollection.Name)]
public sealed class ContentItemsTests(StudioHost host)
{
    private const string Api = "/api/content-studio/v1/content-items";

    [Fact]
    public async Task NewItemInCollectionIsUnsavedAndAttached()
    {
        // Asks for a template of a new item placed in a container, without saving anything.
        var page = await host.Client().GetFromJsonAsync<JsonObject>($"{Api}/new/GuideEntry?containerId=guide-handbook");

        var item = page!["contentItem"]!;
        Assert.Equal("GuideEntry", item["ContentType"]!.GetValue<string>());
        // No version id shows the template was never stored.
        Assert.Null(item["ContentItemVersionId"]);
        Assert.Equal("guide-handbook", item["ContainedPart"]!["ListContentItemId"]!.GetValue<string>());
        Assert.True(page["capabilities"]!["canEdit"]!.GetValue<bool>());
        // An unknown content type gives 404 instead of a template.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync($"{Api}/new/NoSuchType")).StatusCode);
    }

    [Fact]
    public async Task GetReturnsItemWithVersionTag()
    {
        var response = await host.Client().GetAsync($"{Api}/about-page");
        var body = await response.Content.ReadFromJsonAsync<JsonObject>();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("About us", body!["contentItem"]!["DisplayText"]!.GetValue<string>());
        // EntityTagHeaderValue.Tag keeps its quotes, so the body's versionTag is expected to be
        // the quoted form too.
        Assert.Equal(response.Headers.ETag!.Tag, body["versionTag"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync($"{Api}/no-such-item")).StatusCode);
    }

    [Fact]
    public async Task CreateStoresDraftWithCallerIdAndBlocks()
    {
        var writer = await host.WriterAsync();
        var id = Id("create");

        // The block id is sent with spaces around it; the reply is expected to hold it trimmed.
        var (status, body, etag) = await SendAsync(writer, HttpMethod.Post, Api, null, Item("""
            {"ContentItemId":"@id","ContentType":"Page","TitlePart":{"Title":"Created @id"},
             "Blocks":{"ContentItems":[{"ContentItemId":" @idb ","ContentType":"TextBlock","TextBlock":{"Body":{"Text":"Hi"}}}]}}
            """, id));

        Assert.Equal(HttpStatusCode.Created, status);
        Assert.Equal(id, body!["contentItem"]!["ContentItemId"]!.GetValue<string>());
        Assert.Equal("draft", body["status"]!.GetValue<string>());
        Assert.Equal("Hi", body["contentItem"]!["Blocks"]!["ContentItems"]![0]!["TextBlock"]!["Body"]!["Text"]!.GetValue<string>());
        Assert.Equal($"{id}b", body["contentItem"]!["Blocks"]!["ContentItems"]![0]!["ContentItemId"]!.GetValue<string>());
        // The save sends the block id in upper case. For id "it-create-1a2b3c4d5e" the block was
        // stored as "it-create-1a2b3c4d5eb"; the PUT sends "IT-CREATE-1A2B3C4D5EB" and expects the
        // stored lower-case id back. "@ID" is replaced here because Item's replacement of "@id" is
        // case-sensitive.
        var (_, saved, _) = await SendAsync(writer, HttpMethod.Put, $"{Api}/{id}", etag, Item("""
            {"ContentItemId":"@id","ContentType":"Page","TitlePart":{"Title":"Created @id"},
             "Blocks":{"ContentItems":[{"ContentItemId":"@ID","ContentType":"TextBlock"}]}}
            """.Replace("@ID", $"{id}B".ToUpperInvariant()), id));
        Assert.Equal($"{id}b", saved!["contentItem"]!["Blocks"]!["ContentItems"]![0]!["ContentItemId"]!.GetValue<string>());
        // No ContentItemId and an empty title: a 422 with errors keyed by the field's path under
        // /content.
        var (missing, problem, _) = await SendAsync(writer, HttpMethod.Post, Api, null, Item("""{"ContentType":"Page","TitlePart":{"Title":""}}"""));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, missing);
        Assert.NotNull(problem!["errors"]!["/content/TitlePart/Title"]);
    }

    [Fact]
    public async Task SaveDraftNeedsCurrentVersionTag()
    {
        var writer = await host.WriterAsync();
        var (id, etag) = await CreateAsync(writer, "Page", "save");
        var edit = Item("""{"ContentType":"Page","TitlePart":{"Title":"Saved @id"}}""", id);

        // Three saves in order: without If-Match, with a wrong tag, then with the real one. The
        // failed saves leave the tag unchanged, so the third still matches.
        var (none, _, _) = await SendAsync(writer, HttpMethod.Put, $"{Api}/{id}", null, edit);
        // The 412 reply is expected to carry the item's current ETag, which here is still the one
        // from the create.
        var (stale, _, current) = await SendAsync(writer, HttpMethod.Put, $"{Api}/{id}", "\"stale\"", edit);
        var (ok, body, _) = await SendAsync(writer, HttpMethod.Put, $"{Api}/{id}", etag, edit);

        Assert.Equal(HttpStatusCode.PreconditionRequired, none);
        Assert.Equal(HttpStatusCode.PreconditionFailed, stale);
        Assert.Equal(etag, current);
        Assert.Equal(HttpStatusCode.OK, ok);
        Assert.Equal($"Saved {id}", body!["contentItem"]!["DisplayText"]!.GetValue<string>());
    }

    [Fact]
    public async Task PublishCanSetHomepage()
    {
        var writer = await host.WriterAsync();
        // The extra JSON starts with a comma because CreateAsync appends it inside the item
        // object, after TitlePart.
        var (id, etag) = await CreateAsync(writer, "Page", "home",
            ""","AutoroutePart":{"Path":"items-home-test","SetHomepage":true}""");

        // Publish has no body; only the If-Match tag is sent.
        var (status, body, _) = await SendAsync(writer, HttpMethod.Post, $"{Api}/{id}/publish", etag);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("published", body!["status"]!.GetValue<string>());
        Assert.True(body["isHomepage"]!.GetValue<bool>());
        // Read again through a separate client to show the homepage flag was stored, not only
        // echoed back.
        var reread = await host.Client().GetFromJsonAsync<JsonObject>($"{Api}/{id}");
        Assert.True(reread!["isHomepage"]!.GetValue<bool>());
    }

    [Fact]
    public async Task UnpublishLeavesDraft()
    {
        var writer = await host.WriterAsync();
        // Uses the ETag from the publish reply, which is the tag the unpublish must match.
        var (id, etag) = await PublishedAsync(writer, "Article", "unpub");

        var (status, body, _) = await SendAsync(writer, HttpMethod.Post, $"{Api}/{id}/unpublish", etag);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("draft", body!["status"]!.GetValue<string>());
        Assert.False(body["contentItem"]!["Published"]!.GetValue<bool>());
    }

    [Fact]
    public async Task DiscardDraftFallsBackToPublishedOrRemovesItem()
    {
        var writer = await host.WriterAsync();
        // Publishes, then saves a changed title as a draft on top; etag is replaced by the draft's
        // tag.
        var (id, etag) = await PublishedAsync(writer, "Article", "discard");
        (_, _, etag) = await SendAsync(writer, HttpMethod.Put, $"{Api}/{id}", etag,
            Item("""{"ContentType":"Article","TitlePart":{"Title":"Changed"}}"""));

        // Discarding the draft is expected to leave the published version, still titled "Item
        // {id}" from CreateAsync.
        var (status, body, _) = await SendAsync(writer, HttpMethod.Post, $"{Api}/{id}/discard-draft", etag);
        // An item that was never published has nothing to fall back to, so discarding its draft
        // removes the item: 204, then 404 on read.
        var (draftOnly, draftTag) = await CreateAsync(writer, "Article", "discard2");
        var (removed, _, _) = await SendAsync(writer, HttpMethod.Post, $"{Api}/{draftOnly}/discard-draft", draftTag);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("published", body!["status"]!.GetValue<string>());
        Assert.Equal($"Item {id}", body["contentItem"]!["DisplayText"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.NoContent, removed);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync($"{Api}/{draftOnly}")).StatusCode);
    }

    [Fact]
    public async Task CloneCreatesNewDraft()
    {
        var writer = await host.WriterAsync();
        var (id, _) = await PublishedAsync(writer, "Article", "clone");

        // Clone takes no body and no If-Match.
        var (status, body, _) = await SendAsync(writer, HttpMethod.Post, $"{Api}/{id}/clone");

        Assert.Equal(HttpStatusCode.Created, status);
        // The copy gets a new id but keeps the display text.
        Assert.NotEqual(id, body!["contentItem"]!["ContentItemId"]!.GetValue<string>());
        Assert.Equal($"Item {id}", body["contentItem"]!["DisplayText"]!.GetValue<string>());
        Assert.Equal("draft", body["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task DeleteRemovesItem()
    {
        var writer = await host.WriterAsync();
        var (id, etag) = await PublishedAsync(writer, "Article", "delete");

        var (status, _, _) = await SendAsync(writer, HttpMethod.Delete, $"{Api}/{id}", etag);

        Assert.Equal(HttpStatusCode.NoContent, status);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client().GetAsync($"{Api}/{id}")).StatusCode);
    }

    [Fact]
    public async Task HistoryListsVersionsNewestFirst()
    {
        var writer = await host.WriterAsync();
        var (id, etag) = await PublishedAsync(writer, "Article", "history");
        // Adds a draft above the published version; its result is not needed.
        await SendAsync(writer, HttpMethod.Put, $"{Api}/{id}", etag, Item("""{"ContentType":"Article","TitlePart":{"Title":"Second"}}"""));

        var history = await host.Client().GetFromJsonAsync<JsonArray>($"{Api}/{id}/history");
        // history[1] is the older, published version because the list is expected newest first.
        var first = await host.Client().GetFromJsonAsync<JsonObject>($"{Api}/{id}/history/{history![1]!["contentItemVersionId"]}");

        Assert.Equal(["draft", "published"], history.Select(v => v!["status"]!.GetValue<string>()));
        Assert.Equal($"Item {id}", first!["contentItem"]!["DisplayText"]!.GetValue<string>());
        // The seeded snippet-footer-note is expected to answer 409 instead of a history list.
        Assert.Equal(HttpStatusCode.Conflict, (await host.Client().GetAsync($"{Api}/snippet-footer-note/history")).StatusCode);
    }

    [Fact]
    public async Task RestoreMakesNewDraftFromOldVersion()
    {
        var writer = await host.WriterAsync();
        var (id, etag) = await PublishedAsync(writer, "Article", "restore");
        // tag is the ETag after the draft save, which the restore must send.
        var (_, saved, tag) = await SendAsync(writer, HttpMethod.Put, $"{Api}/{id}", etag,
            Item("""{"ContentType":"Article","TitlePart":{"Title":"Later"}}"""));
        // Single fails the test unless exactly one published version is listed.
        var old = (await host.Client().GetFromJsonAsync<JsonArray>($"{Api}/{id}/history"))!
            .Single(v => v!["status"]!.GetValue<string>() == "published")!["contentItemVersionId"]!.GetValue<string>();

        var (status, body, _) = await SendAsync(writer, HttpMethod.Post, $"{Api}/{id}/history/{old}/restore", tag);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal($"Item {id}", body!["contentItem"]!["DisplayText"]!.GetValue<string>());
        // Restoring makes a new draft from the old version, so the item is now published with a
        // draft.
        Assert.Equal("published-with-draft", body["status"]!.GetValue<string>());
        var versionId = body["contentItem"]!["ContentItemVersionId"]!.GetValue<string>();
        // The restored draft has a version id of its own, unlike both the old published version
        // and the draft it replaces.
        Assert.NotEqual(old, versionId);
        Assert.NotEqual(saved!["contentItem"]!["ContentItemVersionId"]!.GetValue<string>(), versionId);
    }

    [Fact]
    public async Task MenuDependenciesListPublishedMenusLinkingTheItem()
    {
        var writer = await host.WriterAsync();
        var (target, _) = await PublishedAsync(writer, "Article", "target");
        // The replacement runs before CreateAsync, so "@idm" becomes the target's id plus "m" and
        // the link points at the target. CreateAsync then replaces the remaining "@id" with the
        // menu's own id.
        var (menu, menuTag) = await CreateAsync(writer, "Menu", "menu", """
            ,"MenuItemsListPart":{"MenuItems":[{"ContentItemId":"@idm","ContentType":"ContentMenuItem","DisplayText":"Go",
             "ContentMenuItemPart":{"Name":"Go","SelectedContentItem":{"ContentItemIds":["@id"]}}}]}
            """.Replace("@id", target));
        // Read while the menu is still a draft; a draft menu is expected not to count.
        var before = await host.Client().GetFromJsonAsync<JsonObject>($"{Api}/{target}/menu-dependencies");
        await SendAsync(writer, HttpMethod.Post, $"{Api}/{menu}/publish", menuTag);

        var after = await host.Client().GetFromJsonAsync<JsonObject>($"{Api}/{target}/menu-dependencies");

        Assert.Empty(before!["menus"]!.AsArray());
        var dependency = Assert.Single(after!["menus"]!.AsArray())!;
        Assert.Equal(menu, dependency["contentItemId"]!.GetValue<string>());
        Assert.Equal($"Item {menu}", dependency["displayText"]!.GetValue<string>());
        // The test expects a ContentMenuItem link to be flagged as hiding when the target is
        // unpublished.
        Assert.True(dependency["hidesWhenUnpublished"]!.GetValue<bool>());
    }

    [Fact]
    public async Task CreateKeepsServerMenuAndTaxonomyModelsAndCollections()
    {
        var writer = await host.WriterAsync();
        var id = Id("rules");
        // The posted EditorModel claims maxDepth 3, yet this two-level tree is expected to be
        // rejected. The depth rule therefore does not follow the client's posted model.
        var deepMenu = Item("""
            {"ContentType":"Menu","TitlePart":{"Title":"Deep"},"ContentStudioMenuPart":{"EditorModel":"{\"version\":1,\"maxDepth\":3}"},
             "MenuItemsListPart":{"MenuItems":[{"ContentItemId":"@ida","ContentType":"LinkMenuItem","DisplayText":"A","LinkMenuItemPart":{"Url":"/a"},
               "MenuItemsListPart":{"MenuItems":[{"ContentItemId":"@idb","ContentType":"LinkMenuItem","DisplayText":"B","LinkMenuItemPart":{"Url":"/b"}}]}}]}}
            """, id);
        var (menuStatus, menuProblem, _) = await SendAsync(writer, HttpMethod.Post, Api, null, deepMenu);
        // A Taxonomy with no term type is expected to fail with 422.
        var (taxStatus, taxProblem, _) = await SendAsync(writer, HttpMethod.Post, Api, null,
            Item("""{"ContentType":"Taxonomy","TitlePart":{"Title":"No term type"}}"""));
        // The server is expected to fill in ListContentType ("Guide") from the container.
        var (entryStatus, entry, _) = await SendAsync(writer, HttpMethod.Post, Api, null,
            Item("""{"ContentType":"GuideEntry","TitlePart":{"Title":"Entry"},"ContainedPart":{"ListContentItemId":"guide-handbook"}}"""));
        // about-page cannot hold GuideEntry items, so the container is rejected with 400.
        var (wrongStatus, wrong, _) = await SendAsync(writer, HttpMethod.Post, Api, null,
            Item("""{"ContentType":"GuideEntry","TitlePart":{"Title":"Entry"},"ContainedPart":{"ListContentItemId":"about-page"}}"""));

        Assert.Equal((HttpStatusCode.UnprocessableEntity, "menu_depth_exceeded"), (menuStatus, menuProblem!["code"]!.GetValue<string>()));
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "taxonomy_term_type_required"), (taxStatus, taxProblem!["code"]!.GetValue<string>()));
        Assert.Equal(HttpStatusCode.Created, entryStatus);
        Assert.Equal("Guide", entry!["contentItem"]!["ContainedPart"]!["ListContentType"]!.GetValue<string>());
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_collection"), (wrongStatus, wrong!["code"]!.GetValue<string>()));
    }

    [Fact]
    public async Task CommandFailuresMapToTheirStatuses()
    {
        var writer = await host.WriterAsync();
        // SetHomepage is set with no route Path, so the later publish cannot make the item the
        // homepage.
        var (id, etag) = await CreateAsync(writer, "Page", "fail", ""","AutoroutePart":{"SetHomepage":true}""");

        var (noRoute, problem, _) = await SendAsync(writer, HttpMethod.Post, $"{Api}/{id}/publish", etag);
        // Reuses the id just created, which should conflict.
        var (duplicate, conflict, _) = await SendAsync(writer, HttpMethod.Post, Api, null,
            Item("""{"ContentItemId":"@id","ContentType":"Page","TitlePart":{"Title":"Again"}}""", id));
        // An id with a space and "!" is expected to be refused as invalid.
        var (badId, invalid, _) = await SendAsync(writer, HttpMethod.Post, Api, null,
            Item("""{"ContentItemId":"bad id!","ContentType":"Page","TitlePart":{"Title":"Bad"}}"""));
        // The "visitor" client is expected to be forbidden even from reading.
        var forbidden = await host.Client("visitor").GetAsync($"{Api}/{id}");

        Assert.Equal((HttpStatusCode.UnprocessableEntity, "homepage_route_unavailable"), (noRoute, problem!["code"]!.GetValue<string>()));
        Assert.Equal((HttpStatusCode.Conflict, "content_item_id_conflict"), (duplicate, conflict!["code"]!.GetValue<string>()));
        Assert.Equal((HttpStatusCode.BadRequest, "content_item_id_invalid"), (badId, invalid!["code"]!.GetValue<string>()));
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
    }

    /// <summary>
    /// Cuts "it-{name}-{hex}" to 20 characters. For "create" that keeps "it-create-" plus 10 hex
    /// digits; longer names leave fewer random digits.
    /// </summary>
    private static string Id(string name) => $"it-{name}-{Guid.NewGuid():N}"[..20];

    private static JsonObject Item(string json, string? id = null) =>
        new() { ["contentItem"] = JsonNode.Parse(id is null ? json : json.Replace("@id", id)) };

    /// <summary>
    /// Builds an unclosed item object, applies the type, appends extra and closes it. It asserts
    /// 201 and returns the create's ETag for the next command.
    /// </summary>
    private static async Task<(string Id, string? ETag)> CreateAsync(HttpClient writer, string type, string name, string extra = "")
    {
        var id = Id(name);
        var (status, _, etag) = await SendAsync(writer, HttpMethod.Post, Api, null,
            Item("""{"ContentItemId":"@id","ContentType":"@type","TitlePart":{"Title":"Item @id"}""".Replace("@type", type) + extra + "}", id));
        Assert.Equal(HttpStatusCode.Created, status);
        return (id, etag);
    }

    /// <summary>
    /// Returns the ETag from the publish reply rather than the create, since callers send it as
    /// If-Match on their next command.
    /// </summary>
    private static async Task<(string Id, string? ETag)> PublishedAsync(HttpClient writer, string type, string name)
    {
        var (id, etag) = await CreateAsync(writer, type, name);
        var (status, _, published) = await SendAsync(writer, HttpMethod.Post, $"{Api}/{id}/publish", etag);
        Assert.Equal(HttpStatusCode.OK, status);
        return (id, published);
    }

    private static async Task<(HttpStatusCode Status, JsonObject? Body, string? ETag)> SendAsync(
        HttpClient client, HttpMethod method, string path, string? ifMatch = null, JsonObject? body = null)
    {
        // With no body the request goes without content.
        var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (ifMatch is not null)
        {
            // Added without header validation so the value goes out exactly as the test gives it.
            request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        }

        var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body (such as a 204) gives null, as does JSON that is not an object; the ETag
        // keeps its quotes.
        return (response.StatusCode, text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null, response.Headers.ETag?.Tag);
    }
}
