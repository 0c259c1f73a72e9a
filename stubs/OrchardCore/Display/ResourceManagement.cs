// Stand-in for Orchard Core's resource management (OrchardCore.ResourceManagement): named scripts and stylesheets defined in manifests, required per request and rendered as tags.
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace OrchardCore.ResourceManagement;

public sealed class ResourceManagementOptions
{
    public List<ResourceManifest> ResourceManifests { get; } = [];
}

public class ResourceManifest
{
    private readonly List<ResourceDefinition> _resources = [];

    internal IEnumerable<ResourceDefinition> Resources => _resources;

    public ResourceDefinition DefineScript(string name) => Define("script", name);

    public ResourceDefinition DefineStyle(string name) => Define("stylesheet", name);

    private ResourceDefinition Define(string type, string name)
    {
        var definition = new ResourceDefinition(type, name);
        _resources.Add(definition);
        return definition;
    }
}

public class ResourceDefinition
{
    internal ResourceDefinition(string type, string name)
    {
        Type = type;
        Name = name;
    }

    internal string Type { get; }

    internal string Name { get; }

    internal string? Url { get; private set; }

    /// <summary>
    /// The debug URL is ignored in this stub, while Orchard keeps it and uses it when rendering in
    /// debug mode.
    /// </summary>
    public ResourceDefinition SetUrl(string url, string? urlDebug = null)
    {
        Url = url;
        return this;
    }

    /// <summary>
    /// The version is dropped in this stub, while Orchard stores it on the definition.
    /// </summary>
    public ResourceDefinition SetVersion(string version)
    {
        return this;
    }
}

/// <summary>A resource required by the current request, with where and how to render it.</summary>
public class RequireSettings
{
    internal RequireSettings(string type, string name)
    {
        Type = type;
        Name = name;
    }

    internal string Type { get; }

    internal string Name { get; }

    internal bool Head { get; private set; }

    public RequireSettings AtHead()
    {
        Head = true;
        return this;
    }

    /// <summary>
    /// The argument is ignored in this stub, unlike Orchard, which uses it to choose whether to
    /// render the resource's CDN URL.
    /// </summary>
    public RequireSettings UseCdn(bool cdn)
    {
        return this;
    }
}

public interface IResourceManager
{
    RequireSettings RegisterResource(string resourceType, string resourceName);

    void RenderLocalStyle(RequireSettings settings, TextWriter writer);
}

internal sealed class ResourceManager(IOptions<ResourceManagementOptions> options, IHttpContextAccessor httpContextAccessor) : IResourceManager
{
    private readonly List<RequireSettings> _required = [];
    private readonly HashSet<RequireSettings> _rendered = [];

    public RequireSettings RegisterResource(string resourceType, string resourceName)
    {
        var settings = _required.FirstOrDefault(required => required.Type == resourceType && required.Name == resourceName);
        if (settings is null)
        {
            settings = new RequireSettings(resourceType, resourceName);
            _required.Add(settings);
        }

        return settings;
    }

    public void RenderLocalStyle(RequireSettings settings, TextWriter writer)
    {
        WriteTag(settings, writer);
        _rendered.Add(settings);
    }

    /// <summary>The stylesheets and the scripts required at the head, not yet rendered.</summary>
    internal IHtmlContent RenderHead()
        => Render(settings => settings.Type == "stylesheet" || settings.Head);

    /// <summary>The scripts required at the foot.</summary>
    internal IHtmlContent RenderFoot()
        => Render(settings => settings.Type == "script" && !settings.Head);

    private HtmlString Render(Func<RequireSettings, bool> predicate)
    {
        using var writer = new StringWriter();
        foreach (var settings in _required.Where(predicate).Where(settings => !_rendered.Contains(settings)).ToArray())
        {
            WriteTag(settings, writer);
            _rendered.Add(settings);
        }

        return new HtmlString(writer.ToString());
    }

    private void WriteTag(RequireSettings settings, TextWriter writer)
    {
        var definition = options.Value.ResourceManifests
            .SelectMany(manifest => manifest.Resources)
            .LastOrDefault(resource => resource.Type == settings.Type && resource.Name == settings.Name)
            ?? throw new InvalidOperationException($"Could not find a resource of type '{settings.Type}' named '{settings.Name}'.");
        var url = HtmlEncoder.Default.Encode(ResolveUrl(definition.Url ?? string.Empty));
        writer.WriteLine(settings.Type == "script"
            ? $"<script src=\"{url}\"></script>"
            : $"<link href=\"{url}\" rel=\"stylesheet\" type=\"text/css\" />");
    }

    private string ResolveUrl(string url)
        => url.StartsWith("~/", StringComparison.Ordinal)
            ? $"{httpContextAccessor.HttpContext?.Request.PathBase.Value}{url[1..]}"
            : url;
}
