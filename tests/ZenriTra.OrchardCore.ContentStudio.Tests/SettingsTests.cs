/*
 * Exercises the studio settings API over HTTP against the shared host. It covers reading the site
 * block and its one footer section, updating the site name and time zone, and updating the footer.
 * It also covers rendering a page title and the error replies for a missing, stale or invalid
 * input. Every write uses a client from host.WriterAsync, which carries the antiforgery header,
 * and sends the current versionTag in If-Match, so write tests first read the settings to get that
 * tag. Only the site update is undone afterwards; footer writes stay in the shared host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Tests;

/// <summary>
/// The collection puts these tests on the same StudioHost instance as StudioTests, so both classes
/// share one set of stored settings and xUnit does not run them in parallel with each other.
/// </summary>
[Collection(StudioCollection.Name)]
public sealed class SettingsTests(StudioHost host)
{
    private const string Api = "/api/content-studio/v1";

    [Fact]
    public async Task Read_gives_the_site_time_zones_and_the_footer_section()
    {
        var settings = await host.Client("editor").GetFromJsonAsync<JsonObject>($"{Api}/settings");
        var site = settings!["site"]!;
        Assert.False(string.IsNullOrEmpty(site["siteName"]!.GetValue<string>()));
        Assert.Contains(site["timeZones"]!.AsArray(), zone => zone!["id"]!.GetValue<string>() == "Europe/Amsterdam");
        // The tag is sent back verbatim as If-Match, so it must be a quoted entity-tag string.
        Assert.StartsWith("\"", site["versionTag"]!.GetValue<string>());
        // Exactly one section is expected, which is why SectionTagAsync and the footer test can
        // index sections with [0].
        var section = Assert.Single(settings["sections"]!.AsArray())!;
        Assert.Equal("StudioFooterSettings", section["contentType"]!.GetValue<string>());
        Assert.Equal("StudioFooterSettings", section["contentItem"]!["ContentType"]!.GetValue<string>());
    }

    [Fact]
    public async Task Site_update_changes_name_and_time_zone()
    {
        var client = await host.WriterAsync();
        var before = await SiteAsync(client);
        try
        {
            // The tag was read just before, so the update should be accepted, and afterwards a
            // different tag must be issued.
            var response = await PutSiteAsync(client, before["versionTag"]!.GetValue<string>(), "Settings test site", "UTC");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            var after = await SiteAsync(client);
            Assert.Equal("Settings test site", after["siteName"]!.GetValue<string>());
            Assert.Equal("UTC", after["timeZoneId"]!.GetValue<string>());
            Assert.NotEqual(before["versionTag"]!.GetValue<string>(), after["versionTag"]!.GetValue<string>());
        }
        finally
        {
            // Re-reads the tag because a successful update above replaced it, and the earlier tag
            // would be refused as stale.
            var current = await SiteAsync(client);
            await PutSiteAsync(client, current["versionTag"]!.GetValue<string>(),
                before["siteName"]!.GetValue<string>(), before["timeZoneId"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task Section_update_stores_the_footer()
    {
        var client = await host.WriterAsync();
        var tag = await SectionTagAsync(client);
        // Formatting the Guid with "N" gives 32 hex digits without hyphens, making the text unique
        // so the check cannot pass on a value left by an earlier run.
        var copyright = $"(c) {Guid.NewGuid():N}";

        var response = await PutFooterAsync(client, tag, copyright);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var settings = await client.GetFromJsonAsync<JsonObject>($"{Api}/settings");
        var item = settings!["sections"]![0]!["contentItem"]!;
        Assert.Equal(copyright, item["StudioFooterSettings"]!["Copyright"]!["Text"]!.GetValue<string>());
        // Storing a change must issue a new section tag.
        Assert.NotEqual(tag, settings["sections"]![0]!["versionTag"]!.GetValue<string>());
    }

    [Fact]
    public async Task Page_title_renders_through_the_site_format()
    {
        var client = await host.WriterAsync();
        var siteName = (await SiteAsync(client))["siteName"]!.GetValue<string>();

        var response = await client.PostAsJsonAsync($"{Api}/page-title", new { title = "About <us>" });
        var title = (await response.Content.ReadFromJsonAsync<JsonObject>())!["title"]!.GetValue<string>();
        // Expected result is the site name, " - ", then the title exactly as sent, so "<us>" must
        // come back unencoded.
        Assert.Equal($"{siteName} - About <us>", title);
    }

    [Fact]
    public async Task Site_update_needs_the_current_version_tag()
    {
        var client = await host.WriterAsync();

        var missing = await PutSiteAsync(client, null, "No tag", "UTC");
        // With no If-Match header at all the reply is 428, while a present but outdated tag below
        // gets 412 with the version_conflict code.
        Assert.Equal((HttpStatusCode)428, missing.StatusCode);

        // A well-formed quoted tag that does not equal the current one.
        var stale = await PutSiteAsync(client, "\"0000\"", "Stale tag", "UTC");
        Assert.Equal(HttpStatusCode.PreconditionFailed, stale.StatusCode);
        Assert.Equal("version_conflict", (await stale.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());
    }

    [Fact]
    public async Task Site_update_rejects_an_empty_name_and_an_unknown_zone()
    {
        var client = await host.WriterAsync();
        var tag = (await SiteAsync(client))["versionTag"]!.GetValue<string>();

        // A name of only spaces is refused as site_name_required, so whitespace counts as missing.
        var empty = await PutSiteAsync(client, tag, "   ", "UTC");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, empty.StatusCode);
        Assert.Equal("site_name_required", (await empty.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());

        // Not a zone id the host knows, so the update is refused as time_zone_invalid.
        var zone = await PutSiteAsync(client, tag, "Zone test", "Mars/Olympus_Mons");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, zone.StatusCode);
        Assert.Equal("time_zone_invalid", (await zone.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());
        // An unchanged tag shows neither refused request stored anything, which is also why the
        // same tag could be reused for the second request.
        Assert.Equal(tag, (await SiteAsync(client))["versionTag"]!.GetValue<string>());
    }

    [Fact]
    public async Task Section_update_refuses_a_non_settings_type_and_a_stale_tag()
    {
        var client = await host.WriterAsync();
        var tag = await SectionTagAsync(client);

        // Article is not a settings section, so even a current tag and a matching body get 404.
        var request = new HttpRequestMessage(HttpMethod.Put, $"{Api}/settings/sections/Article")
        {
            Content = JsonContent.Create(new { contentItem = new { ContentType = "Article" } }),
        };
        // TryAddWithoutValidation adds the tag text as given, without typed entity-tag parsing.
        request.Headers.TryAddWithoutValidation("If-Match", tag);
        Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(request)).StatusCode);

        var stale = await PutFooterAsync(client, "\"0000\"", "stale");
        Assert.Equal(HttpStatusCode.PreconditionFailed, stale.StatusCode);
    }

    private static async Task<JsonNode> SiteAsync(HttpClient client)
        => (await client.GetFromJsonAsync<JsonObject>($"{Api}/settings"))!["site"]!;

    /// <summary>
    /// Takes the first section's tag, which the read test shows is the footer's.
    /// </summary>
    private static async Task<string> SectionTagAsync(HttpClient client)
        => (await client.GetFromJsonAsync<JsonObject>($"{Api}/settings"))!["sections"]![0]!["versionTag"]!.GetValue<string>();

    /// <summary>
    /// A null tag sends no If-Match header, the case the 428 test relies on.
    /// </summary>
    private static Task<HttpResponseMessage> PutSiteAsync(HttpClient client, string? tag, string siteName, string timeZoneId)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, $"{Api}/settings/site")
        {
            Content = JsonContent.Create(new { siteName, timeZoneId }),
        };
        if (tag is not null)
        {
            request.Headers.TryAddWithoutValidation("If-Match", tag);
        }
        return client.SendAsync(request);
    }

    private static Task<HttpResponseMessage> PutFooterAsync(HttpClient client, string tag, string copyright)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, $"{Api}/settings/sections/StudioFooterSettings")
        {
            Content = JsonContent.Create(new JsonObject
            {
                ["contentItem"] = new JsonObject
                {
                    ["ContentType"] = "StudioFooterSettings",
                    ["StudioFooterSettings"] = new JsonObject { ["Copyright"] = new JsonObject { ["Text"] = copyright } },
                },
            }),
        };
        request.Headers.TryAddWithoutValidation("If-Match", tag);
        return client.SendAsync(request);
    }
}
