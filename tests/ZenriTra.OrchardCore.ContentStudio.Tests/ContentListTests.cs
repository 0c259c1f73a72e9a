/*
 * Checks the content-items listing endpoint: filtering by type, text, status and container, plus
 * sorting, paging, facets and the problem codes for bad query values. Each test stamps its titles
 * with a fresh 8-character tag and searches for "<prefix> <tag>", so only its own items match even
 * though the shared host holds other tests' data. Items are created through the writer with
 * CreateAsync, and lists are read through host.Client().
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Tests;

[Collection(StudioCollection.Name)]
public sealed class ContentListTests(StudioHost host)
{
    private const string Api = "/api/content-studio/v1";

    [Fact]
    public async Task ListsLatestItemsFilteredSortedAndPaged()
    {
        var writer = await host.WriterAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        // B is created before A, so with title-asc first place shows the sort is by title, not
        // creation order. In the $$$ raw string, {{{tag}}} is interpolated while single braces
        // stay JSON.
        await CreateAsync(writer, $$$"""{"ContentType":"Article","TitlePart":{"Title":"ListJob {{{tag}}} B"}}""");
        var first = await CreateAsync(writer, $$$"""{"ContentType":"Article","TitlePart":{"Title":"ListJob {{{tag}}} A"}}""");

        // pageSize=1 over two matches should give one item, a total of 2 and hasMore true.
        var page = await host.Client().GetFromJsonAsync<JsonObject>(
            $"{Api}/content-items?contentType=Article&q=ListJob%20{tag}&sort=title-asc&pageSize=1&includeFacets=true");

        Assert.Equal(2, page!["total"]!.GetValue<int>());
        Assert.True(page["hasMore"]!.GetValue<bool>());
        var item = Assert.Single(page["items"]!.AsArray())!;
        Assert.Equal(first, item["contentItemId"]!.GetValue<string>());
        Assert.Equal("draft", item["status"]!.GetValue<string>());
        // Items created through the writer are expected to list "editor" as author.
        Assert.Equal("editor", item["author"]!.GetValue<string>());
        Assert.Contains("editor", page["facets"]!["authors"]!.AsArray().Select(a => a!.GetValue<string>()));
    }

    [Fact]
    public async Task StatusFiltersSplitPublishedDraftsAndScheduled()
    {
        var writer = await host.WriterAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        var draft = await CreateAsync(writer, $$$"""{"ContentType":"Article","TitlePart":{"Title":"ListStatus {{{tag}}} draft"}}""");
        var withDraft = await CreateAsync(writer, $$$"""{"ContentType":"Article","TitlePart":{"Title":"ListStatus {{{tag}}} pwd"}}""");
        // A publish date far in the future keeps this item scheduled.
        var scheduled = await CreateAsync(writer,
            $$$"""{"ContentType":"Page","TitlePart":{"Title":"ListStatus {{{tag}}} sched"},"PublishLaterPart":{"ScheduledPublishUtc":"2099-01-01T00:00:00Z"}}""");

        // The ETag comes from a fresh read, since publishing needs the current tag.
        var (item, etag) = await GetAsync(writer, withDraft);
        var publish = new HttpRequestMessage(HttpMethod.Post, $"{Api}/content-items/{withDraft}/publish");
        publish.Headers.TryAddWithoutValidation("If-Match", etag);
        Assert.Equal(HttpStatusCode.OK, (await writer.SendAsync(publish)).StatusCode);
        (item, etag) = await GetAsync(writer, withDraft);
        // The new title keeps the search prefix, and it sorts between "draft" and "sched", which
        // fixes the expected order below.
        item["TitlePart"]!["Title"] = $"ListStatus {tag} pwd 2";
        var save = new HttpRequestMessage(HttpMethod.Put, $"{Api}/content-items/{withDraft}")
        {
            Content = JsonContent.Create(new JsonObject { ["contentItem"] = item }),
        };
        save.Headers.TryAddWithoutValidation("If-Match", etag);
        Assert.Equal(HttpStatusCode.OK, (await writer.SendAsync(save)).StatusCode);

        // Each result is reduced to "id:status" in title order, so one assertion checks both
        // membership and status.
        async Task<string[]> Ids(string status) =>
            (await host.Client().GetFromJsonAsync<JsonObject>($"{Api}/content-items?status={status}&q=ListStatus%20{tag}&sort=title-asc"))!
                ["items"]!.AsArray().Select(i => $"{i!["contentItemId"]}:{i["status"]}").ToArray();

        // "latest" is expected to list all three items in their current state.
        Assert.Equal([$"{draft}:draft", $"{withDraft}:published-with-draft", $"{scheduled}:scheduled"], await Ids("latest"));
        // The published item now has a newer draft, so it counts as published-with-draft, not
        // published.
        Assert.Empty(await Ids("published"));
        Assert.Equal([$"{withDraft}:published-with-draft"], await Ids("published-with-draft"));
        Assert.Equal([$"{draft}:draft"], await Ids("draft"));
        // "drafts" is expected to cover both plain drafts and published items that carry a draft.
        Assert.Equal([$"{draft}:draft", $"{withDraft}:published-with-draft"], await Ids("drafts"));
        Assert.Equal([$"{scheduled}:scheduled"], await Ids("scheduled"));
    }

    [Fact]
    public async Task CollectionListsOnlyTheItemsItsContainerHolds()
    {
        var writer = await host.WriterAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        var inside = await CreateAsync(writer,
            $$$"""{"ContentType":"GuideEntry","TitlePart":{"Title":"ListCol {{{tag}}} in"},"ContainedPart":{"ListContentItemId":"guide-handbook"}}""");
        // Same type and tag but no container, so the container filter must leave it out.
        await CreateAsync(writer, $$$"""{"ContentType":"GuideEntry","TitlePart":{"Title":"ListCol {{{tag}}} out"}}""");
        var client = host.Client();

        var page = await client.GetFromJsonAsync<JsonObject>($"{Api}/content-items?containerId=guide-handbook&q=ListCol%20{tag}");
        Assert.Equal(inside, Assert.Single(page!["items"]!.AsArray())!["contentItemId"]!.GetValue<string>());

        // article-welcome is not a container, so filtering by it is rejected.
        await AssertProblemAsync(client, "containerId=article-welcome", HttpStatusCode.BadRequest, "invalid_collection");
    }

    [Fact]
    public async Task RejectsBadScopeStatusSortAndUnknownType()
    {
        var client = host.Client();
        await AssertProblemAsync(client, "scope=everything", HttpStatusCode.BadRequest, "invalid_scope");
        await AssertProblemAsync(client, "status=archived", HttpStatusCode.BadRequest, "invalid_status");
        await AssertProblemAsync(client, "sort=random", HttpStatusCode.BadRequest, "invalid_sort");
        // contentTypes may repeat; one unknown name fails the whole query with 404.
        await AssertProblemAsync(client, "contentTypes=Article&contentTypes=NoSuchType", HttpStatusCode.NotFound, "content_type_not_found");
    }

    private static async Task AssertProblemAsync(HttpClient client, string query, HttpStatusCode status, string code)
    {
        var response = await client.GetAsync($"{Api}/content-items?{query}");
        Assert.Equal(status, response.StatusCode);
        Assert.Equal(code, (await response.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());
    }

    private static async Task<string> CreateAsync(HttpClient writer, string contentItem)
    {
        // In the $$ raw string, {{contentItem}} inserts the item JSON into the envelope.
        var response = await writer.PostAsync($"{Api}/content-items",
            new StringContent($$"""{"contentItem":{{contentItem}}}""", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!["contentItem"]!["ContentItemId"]!.GetValue<string>();
    }

    private static async Task<(JsonObject Item, string ETag)> GetAsync(HttpClient client, string id)
    {
        var response = await client.GetAsync($"{Api}/content-items/{id}");
        var body = await response.Content.ReadFromJsonAsync<JsonObject>();
        // DeepClone detaches the item from the parsed body so it can be edited and placed in a new
        // JsonObject; a node that still has a parent cannot be added there.
        return (body!["contentItem"]!.DeepClone().AsObject(), response.Headers.ETag!.ToString());
    }
}
