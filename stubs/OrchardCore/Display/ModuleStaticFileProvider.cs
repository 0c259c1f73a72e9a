// Stand-in for Orchard Core's module static file provider (OrchardCore.Modules): serves each module's embedded `wwwroot>...` resources at /<AssemblyName>/..., and the host's own assets.
using System.Reflection;
using System.Text;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Embedded;
using Microsoft.Extensions.Primitives;
using OrchardCore.Modules.Manifest;

namespace OrchardCore.Modules;

public interface IModuleStaticFileProvider : IFileProvider;

internal sealed class ModuleStaticFileProvider : IModuleStaticFileProvider
{
    /// <summary>The path under which the host's own assets are served, like a module of its own.</summary>
    internal const string HostAssetsPath = "OrchardCore.Resources";

    // The host's font-awesome: a plain stylesheet with one blank font file.
    private static readonly Dictionary<string, byte[]> HostAssets = new(StringComparer.Ordinal)
    {
        ["Styles/font-awesome.css"] = Encoding.UTF8.GetBytes("""
            @font-face {
              font-family: "Font Awesome";
              font-weight: 900;
              src: url("../Fonts/fa-solid-900.woff2") format("woff2");
            }

            .fa, .fas, .fa-solid {
              font-family: "Font Awesome";
              font-weight: 900;
            }
            """),
        ["Fonts/fa-solid-900.woff2"] = [],
    };

    private static readonly DateTimeOffset HostAssetsModified = File.GetLastWriteTimeUtc(typeof(ModuleStaticFileProvider).Assembly.Location);

    public IFileInfo GetFileInfo(string subpath)
    {
        var parts = subpath.TrimStart('/').Split('/', 2);
        if (parts.Length < 2 || parts[1].Length == 0)
        {
            return new NotFoundFileInfo(subpath);
        }

        var (module, path) = (parts[0], parts[1]);
        // Host assets come from the in-memory table, whose font file is zero bytes, so icons get
        // no glyphs, unlike the Font Awesome files Orchard Core's resources module serves.
        if (module == HostAssetsPath)
        {
            return HostAssets.TryGetValue(path, out var content)
                ? new HostAssetFileInfo(Path.GetFileName(path), content, HostAssetsModified)
                : new NotFoundFileInfo(subpath);
        }

        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly =>
            !assembly.IsDynamic && assembly.GetName().Name == module && assembly.IsDefined(typeof(ModuleAttribute)));
        var resourceName = $"{module}.wwwroot>{path.Replace('/', '>')}";
        return assembly?.GetManifestResourceInfo(resourceName) is null
            ? new NotFoundFileInfo(subpath)
            : new EmbeddedResourceFileInfo(assembly, resourceName, Path.GetFileName(path), File.GetLastWriteTimeUtc(assembly.Location));
    }

    public IDirectoryContents GetDirectoryContents(string subpath) => NotFoundDirectoryContents.Singleton;

    public IChangeToken Watch(string filter) => NullChangeToken.Singleton;

    private sealed class HostAssetFileInfo(string name, byte[] content, DateTimeOffset lastModified) : IFileInfo
    {
        public bool Exists => true;

        public long Length => content.Length;

        public string? PhysicalPath => null;

        public string Name => name;

        public DateTimeOffset LastModified => lastModified;

        public bool IsDirectory => false;

        public Stream CreateReadStream() => new MemoryStream(content, writable: false);
    }
}
