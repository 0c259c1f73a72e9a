/*
 * Exercises the content studio's assistant endpoints over HTTP through the shared StudioHost:
 * reading the assistant configuration, sending chat turns, and acting on the proposals a chat turn
 * returns. Most tests first call ProposeAsync, which sends a chat message naming the
 * propose_content_changes tool followed by its JSON arguments, and takes the proposal object from
 * the reply. AcceptAsync then posts that proposal's id with a mode such as "editor" or "draft".
 * The class shares one host and its data with the rest of the collection. That is why proposals
 * target seeded items or new items by type, and why the budget test puts the configuration back in
 * a finally block.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ZenriTra.OrchardCore.ContentStudio.Tests;

/// <summary>Jobs 35-40: the assistant's configuration, a chat turn with tools, and its proposals.</summary>
[Collection(StudioCollection.Name)]
public sealed class AssistantTests(StudioHost host)
{
    /// <summary>
    /// Base path for the assistant API; the config, chat and proposals routes are appended to it.
    /// </summary>
    private const string Ai = "/api/content-studio/v1/ai";

    [Fact]
    public async Task Config_ReportsConfiguredProviderAndBudgetUsage()
    {
        // Read with host.Client() rather than the writer; the test still expects canUse to be true
        // for that client.
        var config = await host.Client().GetFromJsonAsync<JsonObject>($"{Ai}/config");

        Assert.True(config!["enabled"]!.GetValue<bool>());
        Assert.True(config["configured"]!.GetValue<bool>());
        Assert.True(config["canUse"]!.GetValue<bool>());
        Assert.Equal("stand-in-model", config["model"]!.GetValue<string>());
        // The expected budget is the configured default; the budget test changes it only for the
        // span of its try block.
        Assert.Equal(1000000, config["monthlyTokenUsage"]!["budget"]!.GetValue<long>());
    }

    [Fact]
    public async Task Chat_ProposeTool_ReturnsProposalWithPolicyChanges()
    {
        // contentType is null because the proposal edits an existing item rather than creating
        // one.
        var proposal = await ProposeAsync(await host.WriterAsync(), "home-page", null, "Home by assistant");

        Assert.Equal("home-page", proposal["contentItemId"]!.GetValue<string>());
        // One setTitle operation is expected to yield exactly one change, addressed by a path
        // under /content.
        var change = Assert.Single(proposal["changes"]!.AsArray());
        Assert.Equal("/content/TitlePart/Title", change!["path"]!.GetValue<string>());
        // Only the presence of the old value is checked, not what it is.
        Assert.NotNull(change["before"]);
        Assert.Equal("Home by assistant", change["after"]!.GetValue<string>());
    }

    [Fact]
    public async Task Chat_WhenTheMonthlyBudgetIsSpent_Is429()
    {
        // The host's shared IConfiguration is changed in place, so the chat endpoint must read the
        // budget on each request for this test to pass.
        var configuration = host.Services.GetRequiredService<IConfiguration>();
        var writer = await host.WriterAsync();
        // Current usage is read first so the new budget can be set just above it.
        var used = (await writer.GetFromJsonAsync<JsonObject>($"{Ai}/config"))!["monthlyTokenUsage"]!["used"]!.GetValue<long>();
        // Kept to restore afterwards; it may be null if the key was never set.
        var budget = configuration["ContentStudio:AI:MonthlyTokenBudget"];
        // With used at 500 the budget becomes 501: the first chat starts under the budget, and
        // once its tokens are counted the second finds the budget spent.
        configuration["ContentStudio:AI:MonthlyTokenBudget"] = (used + 1).ToString();
        try
        {
            var first = await writer.PostAsJsonAsync($"{Ai}/chat", new { message = "hello" });
            var second = await writer.PostAsJsonAsync($"{Ai}/chat", new { message = "hello" });

            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            Assert.Equal(HttpStatusCode.TooManyRequests, second.StatusCode);
        }
        finally
        {
            // Restores the old budget so tests that run later in the shared host see the
            // configured value again.
            configuration["ContentStudio:AI:MonthlyTokenBudget"] = budget;
        }
    }

    [Fact]
    public async Task Chat_EmptyMessage_Is400()
    {
        // A message of a single space is expected to count as empty.
        var response = await (await host.WriterAsync()).PostAsJsonAsync($"{Ai}/chat", new { message = " ", history = Array.Empty<object>() });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("ai_message_invalid", (await response.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());
    }

    [Fact]
    public async Task GetProposal_ReturnsStoredProposal()
    {
        var client = await host.WriterAsync();
        var proposal = await ProposeAsync(client, "about-page", null, "About by assistant");

        var stored = await client.GetFromJsonAsync<JsonObject>($"{Ai}/proposals/{proposal["id"]}");

        // The stored proposal carries the whole proposed content item, not just the list of
        // changes.
        Assert.Equal("About by assistant", stored!["title"]!.GetValue<string>());
        Assert.Equal("About by assistant", stored["content"]!["TitlePart"]!["Title"]!.GetValue<string>());
    }

    [Fact]
    public async Task AcceptEditorMode_MergesWithoutSaving()
    {
        var client = await host.WriterAsync();
        var proposal = await ProposeAsync(client, "home-page", null, "Home merged in editor");

        // Editor mode returns the merged content for the client editor to hold.
        var accepted = await AcceptAsync(client, proposal, "editor");

        Assert.False(accepted["saved"]!.GetValue<bool>());
        Assert.Equal("Home merged in editor", accepted["content"]!["TitlePart"]!["Title"]!.GetValue<string>());
        // Re-reading the item shows its stored DisplayText did not take the proposed title.
        var item = await client.GetFromJsonAsync<JsonObject>("/api/content-studio/v1/content-items/home-page");
        Assert.NotEqual("Home merged in editor", item!["contentItem"]!["DisplayText"]!.GetValue<string>());
    }

    [Fact]
    public async Task Preview_OpensRenderedProposal()
    {
        var client = await host.WriterAsync();
        var proposal = await ProposeAsync(client, "about-page", null, "About previewed by assistant");

        // Preview is a body-less POST whose reply holds a URL; the test then fetches that URL with
        // the same client.
        var response = await client.PostAsync($"{Ai}/proposals/{proposal["id"]}/preview", null);
        response.EnsureSuccessStatusCode();
        var preview = await response.Content.ReadFromJsonAsync<JsonObject>();

        var html = await client.GetStringAsync(preview!["previewUrl"]!.GetValue<string>());
        Assert.Contains("About previewed by assistant", html);
    }

    [Fact]
    public async Task Publish_AfterDraftAccept_PublishesNewItem()
    {
        var client = await host.WriterAsync();
        // No contentItemId but a content type, so the proposal describes a new Page that does not
        // exist yet.
        var proposal = await ProposeAsync(client, null, "Page", "Assistant page to publish");

        // Publishing before any accept is expected to be refused with 409, since there is no saved
        // item to publish yet.
        var early = await client.PostAsync($"{Ai}/proposals/{proposal["id"]}/publish", null);
        Assert.Equal(HttpStatusCode.Conflict, early.StatusCode);

        // Draft mode saves a new item, and the reply gives the id it was created under.
        var draft = await AcceptAsync(client, proposal, "draft");
        Assert.True(draft["saved"]!.GetValue<bool>());
        var id = draft["contentItemId"]!.GetValue<string>();
        Assert.Equal("draft", (await client.GetFromJsonAsync<JsonObject>($"/api/content-studio/v1/content-items/{id}"))!["status"]!.GetValue<string>());

        // The same proposal id is published again, now acting on the item the draft accept
        // created.
        var published = await client.PostAsync($"{Ai}/proposals/{proposal["id"]}/publish", null);
        published.EnsureSuccessStatusCode();
        Assert.True((await published.Content.ReadFromJsonAsync<JsonObject>())!["published"]!.GetValue<bool>());
        Assert.Equal("published", (await client.GetFromJsonAsync<JsonObject>($"/api/content-studio/v1/content-items/{id}"))!["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task Accept_SecondModeAfterApplied_Is409()
    {
        var client = await host.WriterAsync();
        var proposal = await ProposeAsync(client, "home-page", null, "Home accepted once");
        // An editor-mode accept saves nothing but still marks the proposal as applied.
        await AcceptAsync(client, proposal, "editor");

        // Posted directly rather than through AcceptAsync, whose EnsureSuccessStatusCode would
        // throw on the expected 409.
        var again = await client.PostAsJsonAsync($"{Ai}/proposals/{proposal["id"]}/accept", new { mode = "draft" });

        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        Assert.Equal("ai_proposal_applied", (await again.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());
    }

    /// <summary>Has the scripted model call propose_content_changes with one setTitle operation.</summary>
    private static async Task<JsonObject> ProposeAsync(HttpClient client, string? contentItemId, string? contentType, string title)
    {
        // The arguments become a JSON string sent after the tool name in the message; null ids
        // serialize as JSON null.
        var arguments = JsonSerializer.Serialize(new
        {
            contentItemId,
            contentType,
            operations = new[] { new { kind = "setTitle", value = title } },
            summary = "Retitle",
        });
        // An empty history makes this a first turn with no earlier context.
        var response = await client.PostAsJsonAsync($"{Ai}/chat", new { message = $"propose_content_changes {arguments}", history = Array.Empty<object>() });
        response.EnsureSuccessStatusCode();
        // If the reply has no proposal, AsObject is called on null and the test errors out.
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!["proposal"]!.AsObject();
    }

    private static async Task<JsonObject> AcceptAsync(HttpClient client, JsonObject proposal, string mode)
    {
        var response = await client.PostAsJsonAsync($"{Ai}/proposals/{proposal["id"]}/accept", new { mode });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }
}
