using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace ZenriTra.OrchardCore.ContentStudio.Tests;

/// <summary>
/// Starts the example host once on a free 127.0.0.1 port (the AI runtime calls the AI stand-in over HTTP),
/// with its media in a temporary folder, and signs users in with HTTP Basic.
/// </summary>
public sealed class StudioHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// The port is chosen in a field initializer so it exists before ConfigureWebHost builds the
    /// endpoint URL.
    /// </summary>
    private readonly int _port = FreePort();
    private readonly string _mediaRoot = Directory.CreateTempSubdirectory("content-studio-media-").FullName;

    public StudioHost()
    {
        UseKestrel(_port);
        // Starting here makes Kestrel listen on the port before any test sends a request.
        StartServer();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("OrchardCore:Media:Root", _mediaRoot);
        // The AI endpoint points back at this same server's port, so AI calls go over real HTTP to
        // the host itself.
        builder.UseSetting("ContentStudio:AI:Endpoint", $"http://127.0.0.1:{_port}/ai-stand-in/v1");
    }

    /// <summary>A client signed in as <paramref name="user"/> (password from the example's appsettings), null for anonymous.</summary>
    public HttpClient Client(string? user = "editor")
    {
        // Redirects are off so tests see the raw status, such as 401 or 403, instead of following
        // it.
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = ClientOptions.BaseAddress });
        if (user is not null)
        {
            // Credentials follow the pattern user:user-password, e.g. editor:editor-password.
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{user}-password"));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
        }

        return client;
    }

    /// <summary>A signed-in client that sends the antiforgery header the manifest reports.</summary>
    public async Task<HttpClient> WriterAsync(string user = "editor")
    {
        var client = Client(user);
        var manifest = await client.GetFromJsonAsync<JsonObject>("/api/content-studio/v1/manifest");
        var antiforgery = manifest!["antiforgery"]!;
        client.DefaultRequestHeaders.Add(antiforgery["headerName"]!.GetValue<string>(), antiforgery["requestToken"]!.GetValue<string>());
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // A folder that cannot be deleted must not fail teardown.
        try { Directory.Delete(_mediaRoot, true); } catch (IOException) { }
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Binding port 0 lets the OS pick a free port. The listener is disposed before Kestrel
        // binds it.
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

[CollectionDefinition(Name)]
public sealed class StudioCollection : ICollectionFixture<StudioHost>
{
    public const string Name = "Studio host";
}
