/*
 * Drives the studio's media endpoints end to end. It covers folder listing with paging and
 * filters, single-asset details, multipart uploads with name-clash handling, and attached uploads.
 * An attached upload lands under mediafields/temp and moves into the item's own folder once the
 * item is created. Every test works in a fresh folder named from a GUID, so tests on the shared
 * host don't see each other's files. Form builds the multipart body, and UploadAsync and
 * AttachAsync post it and assert success. CreateArticleAsync saves an Article whose Attachments
 * field points at a given path.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Tests;

[Collection(StudioCollection.Name)]
public sealed class MediaTests(StudioHost host)
{
    private const string Api = "/api/content-studio/v1";

    [Fact]
    public async Task Browse_pages_a_folder_and_rejects_a_bad_page()
    {
        var client = await host.WriterAsync();
        var directory = Folder();
        // Two files are uploaded so that a page size of one must leave more to fetch.
        await UploadAsync(client, directory, ("a.txt", "one"), ("b.txt", "two"));

        var page = await client.GetFromJsonAsync<JsonObject>($"{Api}/media?directory={directory}&pageSize=1");
        // The first page of one holds a.txt, and hasMore reports that b.txt remains.
        Assert.Equal($"{directory}/a.txt", Assert.Single(page!["items"]!.AsArray())!["path"]!.GetValue<string>());
        Assert.True(page["hasMore"]!.GetValue<bool>());

        // Page numbers start at one; zero is refused with a problem code.
        var bad = await client.GetAsync($"{Api}/media?directory={directory}&page=0");
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("invalid_media_page", (await bad.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());
    }

    [Fact]
    public async Task Asset_describes_one_file()
    {
        var client = await host.WriterAsync();
        var directory = Folder();
        // The content is not a real image, so the image/png type checked below comes from the .png
        // name.
        await UploadAsync(client, directory, ("logo.png", "png-bytes"));

        var asset = await client.GetFromJsonAsync<JsonObject>($"{Api}/media/asset?path={directory}/logo.png");
        Assert.Equal("image/png", asset!["mimeType"]!.GetValue<string>());
        // png-bytes is nine UTF-8 bytes, so length counts the bytes of the stored file.
        Assert.Equal(9, asset["length"]!.GetValue<long>());
        Assert.Equal(directory, asset["directoryPath"]!.GetValue<string>());
    }

    [Fact]
    public async Task Upload_stores_a_file_served_at_its_url_and_rejects_a_disallowed_extension()
    {
        var client = await host.WriterAsync();
        var directory = Folder();
        var response = await UploadAsync(client, directory, ("hello.txt", "hello media"));
        var url = Assert.Single(response["items"]!.AsArray())!["url"]!.GetValue<string>();
        // The returned url is fetched with an anonymous client, showing the file is served
        // publicly with its exact text.
        Assert.Equal("hello media", await host.Client(null).GetStringAsync(url));

        // No duplicateStrategy is sent, so the .exe extension alone causes the 400.
        var rejected = await client.PostAsync($"{Api}/media", Form(directory, null, ("tool.exe", "MZ")));
        Assert.Equal(HttpStatusCode.BadRequest, rejected.StatusCode);
        Assert.Equal("media_file_rejected", (await rejected.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());
    }

    [Fact]
    public async Task Attached_upload_moves_into_the_item_folder_when_the_item_is_created()
    {
        var client = await host.WriterAsync();
        // AttachAsync uploads into mediafields/temp and returns that temporary path.
        var temp = await AttachAsync(client, "notes.txt", "attached");

        var created = await CreateArticleAsync(client, temp);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var item = (await created.Content.ReadFromJsonAsync<JsonObject>())!["contentItem"]!;
        var field = item["Article"]!["Attachments"]!;
        var path = field["Paths"]![0]!.GetValue<string>();
        // On creation the file moves to mediafields/Article/{id}/ and keeps its temporary file
        // name. The original name survives in AttachedFileNames, and the Anchors sent in the
        // request are absent from the saved field.
        Assert.Equal($"mediafields/Article/{item["ContentItemId"]}/{Path.GetFileName(temp)}", path);
        Assert.Equal("notes.txt", field["AttachedFileNames"]![0]!.GetValue<string>());
        Assert.Null(field["Anchors"]);
        Assert.Equal("attached", await host.Client(null).GetStringAsync($"/media/{path}"));
        // The temporary copy is gone after the move, so its old URL answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client(null).GetAsync($"/media/{temp}")).StatusCode);
    }

    [Fact]
    public async Task Name_clash_is_409_unless_renamed()
    {
        var client = await host.WriterAsync();
        var directory = Folder();
        await UploadAsync(client, directory, ("same.txt", "first"));

        // A second upload with the same name and no strategy is refused with 409.
        var clash = await client.PostAsync($"{Api}/media", Form(directory, null, ("same.txt", "second")));
        Assert.Equal(HttpStatusCode.Conflict, clash.StatusCode);

        // With rename the server adds -2 before the extension, so same.txt becomes same-2.txt.
        var renamed = await client.PostAsync($"{Api}/media", Form(directory, "rename", ("same.txt", "second")));
        var item = (await renamed.Content.ReadFromJsonAsync<JsonObject>())!["items"]![0]!;
        Assert.Equal($"{directory}/same-2.txt", item["path"]!.GetValue<string>());
    }

    [Fact]
    public async Task Recursive_images_only_lists_nested_images_and_top_folders()
    {
        var client = await host.WriterAsync();
        var directory = Folder();
        // The files sit two levels below the test folder, so only a recursive listing can reach
        // them.
        await UploadAsync(client, $"{directory}/inner/deep", ("photo.jpg", "jpg"), ("readme.txt", "txt"));

        // imagesOnly drops readme.txt, and the folders list holds only the direct child inner, not
        // inner/deep.
        var page = await client.GetFromJsonAsync<JsonObject>($"{Api}/media?directory={directory}&recursive=true&imagesOnly=true");
        Assert.Equal($"{directory}/inner/deep/photo.jpg", Assert.Single(page!["items"]!.AsArray())!["path"]!.GetValue<string>());
        Assert.Equal($"{directory}/inner", Assert.Single(page["folders"]!.AsArray())!["path"]!.GetValue<string>());
    }

    [Fact]
    public async Task Attached_media_folders_stay_hidden_from_the_library()
    {
        var client = await host.WriterAsync();
        var temp = await AttachAsync(client, "hidden.txt", "secret");

        // Both the asset lookup and the folder listing treat the temporary upload area as absent
        // and answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/media/asset?path={temp}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/media?directory=mediafields/temp")).StatusCode);
        // A page size of 100 makes the root listing wide enough that a mediafields entry would
        // show if it were listed.
        var root = await client.GetFromJsonAsync<JsonObject>($"{Api}/media?pageSize=100");
        Assert.DoesNotContain(root!["folders"]!.AsArray(), folder => folder!["path"]!.GetValue<string>() == "mediafields");
    }

    [Fact]
    public async Task Saving_a_path_from_outside_the_upload_folder_is_422()
    {
        var client = await host.WriterAsync();
        var directory = Folder();
        await UploadAsync(client, directory, ("library.txt", "library"));

        // The path names a library file rather than one under mediafields/temp, so the save is
        // refused with 422.
        var created = await CreateArticleAsync(client, $"{directory}/library.txt");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, created.StatusCode);
        Assert.Equal("attached_media_path_rejected", (await created.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());
    }

    [Fact]
    public async Task Attached_upload_refuses_a_field_that_is_not_a_media_field()
    {
        var client = await host.WriterAsync();
        // Summary is not accepted as the target media field, and the answer carries
        // content_field_not_found.
        var form = Form(null, null, ("x.txt", "x"));
        form.Add(new StringContent("Article"), "contentType");
        form.Add(new StringContent("Article"), "part");
        form.Add(new StringContent("Summary"), "field");

        var response = await client.PostAsync($"{Api}/attached-media", form);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("content_field_not_found", (await response.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());
    }

    /// <summary>
    /// A GUID in N format gives a 32-character hex name unique to each call.
    /// </summary>
    private static string Folder() => $"media-tests-{Guid.NewGuid():N}";

    /// <summary>
    /// Each file goes under the form key files with its name as the multipart file name. directory
    /// and duplicateStrategy are added only when not null, so null means the field is left out
    /// rather than sent empty.
    /// </summary>
    private static MultipartFormDataContent Form(string? directory, string? duplicateStrategy, params (string Name, string Text)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, text) in files)
        {
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "files", name);
        }
        if (directory is not null)
        {
            form.Add(new StringContent(directory), "directory");
        }
        if (duplicateStrategy is not null)
        {
            form.Add(new StringContent(duplicateStrategy), "duplicateStrategy");
        }
        return form;
    }

    private static async Task<JsonObject> UploadAsync(HttpClient client, string directory, params (string Name, string Text)[] files)
    {
        var response = await client.PostAsync($"{Api}/media", Form(directory, null, files));
        // Plain uploads answer 200, not 201, and the body lists the stored items.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    private static async Task<string> AttachAsync(HttpClient client, string name, string text)
    {
        // The contentType, part and field values tie the upload to Article's Attachments field.
        var form = Form(null, null, (name, text));
        form.Add(new StringContent("Article"), "contentType");
        form.Add(new StringContent("Article"), "part");
        form.Add(new StringContent("Attachments"), "field");
        var response = await client.PostAsync($"{Api}/attached-media", form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The response is an array with one entry per file; only the first path is used.
        var path = (await response.Content.ReadFromJsonAsync<JsonArray>())![0]!["path"]!.GetValue<string>();
        Assert.StartsWith("mediafields/temp/", path);
        return path;
    }

    /// <summary>
    /// Builds a new Article whose Attachments field names one path. The attached name is the text
    /// after the last hyphen of the file name, so a name like abc-notes.txt gives notes.txt, and a
    /// name without a hyphen is kept whole.
    /// </summary>
    private static Task<HttpResponseMessage> CreateArticleAsync(HttpClient client, string path)
        => client.PostAsJsonAsync($"{Api}/content-items", new JsonObject
        {
            ["contentItem"] = new JsonObject
            {
                ["ContentType"] = "Article",
                ["TitlePart"] = new JsonObject { ["Title"] = $"Media test {Guid.NewGuid():N}" },
                ["Article"] = new JsonObject
                {
                    ["Attachments"] = new JsonObject
                    {
                        ["Paths"] = new JsonArray(path),
                        ["AttachedFileNames"] = new JsonArray(Path.GetFileName(path).Split('-').Last()),
                        ["Anchors"] = new JsonArray(new JsonObject { ["X"] = 2, ["Y"] = 0.2 }),
                    },
                },
            },
        });
}
