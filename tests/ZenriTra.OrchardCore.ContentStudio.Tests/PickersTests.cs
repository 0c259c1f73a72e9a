/*
 * Calls the picker endpoints that feed field editors for the Article type. Each call names its
 * target with the contentType, part and field query values built from ArticleField. Tests that
 * need fresh data create items through the content-items API with a random eight-character tag in
 * the titles. That way searches match only what the test made, even though the shared host keeps
 * data from other tests. GetArrayAsync reads a JSON array with host.Client(), writes go through
 * WriterAsync, and AssertProblemAsync checks a status together with its problem code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Tests;

[Collection(StudioCollection.Name)]
public sealed class PickersTests(StudioHost host)
{
    private const string Pickers = "/api/content-studio/v1/pickers";
    /// <summary>
    /// The value ends in field= so each call appends the field name directly.
    /// </summary>
    private const string ArticleField = "contentType=Article&part=Article&field=";

    [Fact]
    public async Task ContentPickerSearchesDisplayedTypesAndKeepsSelected()
    {
        var writer = await host.WriterAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        // In $$$ raw strings, single and double braces stay literal JSON and only {{{tag}}} is
        // filled in.
        var article = await CreateAsync(writer, $$$"""{"ContentType":"Article","TitlePart":{"Title":"PickContent {{{tag}}}"}}""");
        await CreateAsync(writer, $$$"""{"ContentType":"Snippet","TitlePart":{"Title":"PickContent {{{tag}}} snippet"}}""");

        // about-page does not match the search text, so it can be in the result only because it is
        // passed as selected.
        var options = await GetArrayAsync($"{Pickers}/content?{ArticleField}Related&q=PickContent%20{tag}&selected=about-page");

        var ids = options.Select(o => o!["id"]!.GetValue<string>()).ToHashSet();
        // The set must match exactly: the Snippet with the same title text is left out, while the
        // new article and the selected item are both present.
        Assert.True(ids.SetEquals([article, "about-page"]), string.Join(", ", ids));
    }

    [Fact]
    public async Task UserPickerListsConfiguredUsers()
    {
        // q=visit matches one configured user, which comes back with its id and display text and
        // is not disabled.
        var option = Assert.Single(await GetArrayAsync($"{Pickers}/users?{ArticleField}Reviewers&q=visit"))!;

        Assert.Equal("visitor-user-id", option["id"]!.GetValue<string>());
        Assert.Equal("visitor", option["displayText"]!.GetValue<string>());
        Assert.False(option["disabled"]!.GetValue<bool>());
    }

    [Fact]
    public async Task EditorJsPickerListsPublishedLinkableItemsWithUrls()
    {
        var writer = await host.WriterAsync();
        // The new Page also matches the search text; because only about-page comes back, this
        // newly created item is not offered.
        await CreateAsync(writer, """{"ContentType":"Page","TitlePart":{"Title":"About us draft twin"}}""");

        var options = await GetArrayAsync($"{Pickers}/editorjs-content?{ArticleField}Content&contentTypes=Page&q=About%20us");

        var option = Assert.Single(options)!;
        Assert.Equal("about-page", option["contentItemId"]!.GetValue<string>());
        Assert.EndsWith("/about-page", option["url"]!.GetValue<string>());
    }

    [Fact]
    public async Task LocalizationPickerGivesOneOptionPerSet()
    {
        var writer = await host.WriterAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        // Two items share one LocalizationSet in two cultures, and the picker answers a single
        // option whose id is the set.
        foreach (var culture in new[] { "en-US", "fr-FR" })
        {
            await CreateAsync(writer,
                $$$"""{"ContentType":"Article","TitlePart":{"Title":"PickLoc {{{tag}}} {{{culture}}}"},"LocalizationPart":{"LocalizationSet":"set-{{{tag}}}","Culture":"{{{culture}}}"}}""");
        }

        var option = Assert.Single(await GetArrayAsync($"{Pickers}/localizations?{ArticleField}Translations&q=PickLoc%20{tag}"))!;

        Assert.Equal($"set-{tag}", option["id"]!.GetValue<string>());
    }

    [Fact]
    public async Task TaxonomyPickerFlattensTheTermTree()
    {
        var options = await GetArrayAsync($"{Pickers}/taxonomy?{ArticleField}Category&q=news");

        // news sits at the top level and has a child; local news is a leaf one level down; guides
        // does not match the query and is left out.
        var news = options.Single(o => o!["id"]!.GetValue<string>() == "term-news")!;
        var local = options.Single(o => o!["id"]!.GetValue<string>() == "term-local-news")!;
        Assert.Equal((0, false), (news["level"]!.GetValue<int>(), news["leaf"]!.GetValue<bool>()));
        Assert.Equal((1, true), (local["level"]!.GetValue<int>(), local["leaf"]!.GetValue<bool>()));
        Assert.DoesNotContain(options, o => o!["id"]!.GetValue<string>() == "term-guides");
    }

    [Fact]
    public async Task CreatesATermOnceAndListsIt()
    {
        var writer = await host.WriterAsync();
        var name = "PickTerm " + Guid.NewGuid().ToString("N")[..8];

        var created = await PostTermAsync(writer, "Tags", name);
        // The upper-cased repeat returns the same id, so names match regardless of case and no
        // second term is made.
        var again = await PostTermAsync(writer, "Tags", name.ToUpperInvariant());

        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();
        Assert.Equal(id, (await again.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>());
        // The new term is listed at level 0 as a leaf.
        var listed = Assert.Single(await GetArrayAsync($"{Pickers}/taxonomy?{ArticleField}Tags&q={name}"))!;
        Assert.Equal((id, 0, true), (listed["id"]!.GetValue<string>(), listed["level"]!.GetValue<int>(), listed["leaf"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task RejectsEmptyNamesClosedFieldsAndWrongFields()
    {
        var writer = await host.WriterAsync();

        // The four cases are a whitespace name, the Category field refusing new terms, the users
        // picker asked about a field that is not a user field, and an unknown type. Each has its
        // own status and code.
        await AssertProblemAsync(await PostTermAsync(writer, "Tags", "  "), HttpStatusCode.BadRequest, "taxonomy_term_name_required");
        await AssertProblemAsync(await PostTermAsync(writer, "Category", "Closed"), HttpStatusCode.Conflict, "taxonomy_field_closed");
        await AssertProblemAsync(await writer.GetAsync($"{Pickers}/users?{ArticleField}Related"), HttpStatusCode.BadRequest, "content_field_not_found");
        await AssertProblemAsync(await writer.GetAsync($"{Pickers}/content?contentType=NoSuchType&part=Article&field=Related"),
            HttpStatusCode.NotFound, "content_type_not_found");
    }

    private async Task<JsonArray> GetArrayAsync(string url) =>
        (await host.Client().GetFromJsonAsync<JsonArray>(url))!;

    /// <summary>
    /// Posts a new term name for one Article field, and the field is sent under its own property
    /// name.
    /// </summary>
    private static Task<HttpResponseMessage> PostTermAsync(HttpClient writer, string field, string name) =>
        writer.PostAsJsonAsync($"{Pickers}/taxonomy/terms",
            new { contentType = "Article", part = "Article", field, displayText = name });

    private static async Task AssertProblemAsync(HttpResponseMessage response, HttpStatusCode status, string code)
    {
        Assert.Equal(status, response.StatusCode);
        Assert.Equal(code, (await response.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());
    }

    private static async Task<string> CreateAsync(HttpClient writer, string contentItem)
    {
        // In this $$ raw string, {{contentItem}} inserts the given JSON while single braces stay
        // literal.
        var response = await writer.PostAsync("/api/content-studio/v1/content-items",
            new StringContent($$"""{"contentItem":{{contentItem}}}""", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        // Returns the new item's id from the 201 body so tests can compare against it.
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!["contentItem"]!["ContentItemId"]!.GetValue<string>();
    }
}
