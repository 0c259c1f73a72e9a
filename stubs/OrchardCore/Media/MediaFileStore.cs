// Stand-in for Orchard Core's media file store (OrchardCore.Media): a folder (`OrchardCore:Media:Root`, default App_Data/Media under the content root) whose files are public at /media/.
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using OrchardCore.FileStorage;

namespace OrchardCore.Media;

/// <summary>
/// Orchard Core's media store interface also has members to delete, move, copy and read files. This
/// stub exposes only these; moving and copying are internal methods of the class.
/// </summary>
public interface IMediaFileStore
{
    Task<IFileStoreEntry?> GetFileInfoAsync(string path);

    Task<IFileStoreEntry?> GetDirectoryInfoAsync(string path);

    /// <summary>
    /// Orchard Core also takes a flag to list subfolders recursively. This stub has no such flag
    /// and lists only the folder's direct children, folders first.
    /// </summary>
    IAsyncEnumerable<IFileStoreEntry> GetDirectoryContentAsync(string path);

    Task<bool> TryCreateDirectoryAsync(string path);

    /// <summary>
    /// Orchard Core takes an overwrite flag that defaults to false. This stub has no such flag and
    /// always throws when the file already exists.
    /// </summary>
    Task<string> CreateFileFromStreamAsync(string path, Stream inputStream);

    string Combine(params string?[] paths);

    string NormalizePath(string path);

    string MapPathToPublicUrl(string path);
}

internal sealed class MediaFileStore : IMediaFileStore
{
    internal const string PublicPath = "/media";

    private readonly IHttpContextAccessor _httpContextAccessor;

    public MediaFileStore(IConfiguration configuration, IWebHostEnvironment environment, IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
        Root = Path.GetFullPath(Path.Combine(environment.ContentRootPath, configuration["OrchardCore:Media:Root"] ?? Path.Combine("App_Data", "Media")));
        Directory.CreateDirectory(Root);
    }

    /// <summary>The physical folder of the store.</summary>
    internal string Root { get; }

    public Task<IFileStoreEntry?> GetFileInfoAsync(string path)
    {
        var physicalPath = GetPhysicalPath(path);
        return Task.FromResult(File.Exists(physicalPath) ? Entry(new FileInfo(physicalPath)) : null);
    }

    public Task<IFileStoreEntry?> GetDirectoryInfoAsync(string path)
    {
        var physicalPath = GetPhysicalPath(path);
        return Task.FromResult(Directory.Exists(physicalPath) ? Entry(new DirectoryInfo(physicalPath)) : null);
    }

    public async IAsyncEnumerable<IFileStoreEntry> GetDirectoryContentAsync(string path)
    {
        var directory = new DirectoryInfo(GetPhysicalPath(path));
        if (!directory.Exists)
        {
            yield break;
        }

        foreach (var entry in directory.EnumerateDirectories().Cast<FileSystemInfo>().Concat(directory.EnumerateFiles()))
        {
            yield return Entry(entry);
        }

        await Task.CompletedTask;
    }

    public Task<bool> TryCreateDirectoryAsync(string path)
    {
        var physicalPath = GetPhysicalPath(path);
        if (File.Exists(physicalPath))
        {
            throw new FileStoreException($"Cannot create directory because the path '{path}' already exists and is a file.");
        }

        if (Directory.Exists(physicalPath))
        {
            return Task.FromResult(false);
        }

        Directory.CreateDirectory(physicalPath);
        return Task.FromResult(true);
    }

    public async Task<string> CreateFileFromStreamAsync(string path, Stream inputStream)
    {
        var physicalPath = GetPhysicalPath(path);
        if (File.Exists(physicalPath))
        {
            throw new ExistsFileStoreException($"Cannot create file '{path}' because it already exists.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(physicalPath)!);
        await using (var output = new FileStream(physicalPath, FileMode.CreateNew))
        {
            await inputStream.CopyToAsync(output);
        }

        return NormalizePath(path);
    }

    public string Combine(params string?[] paths)
        => NormalizePath(string.Join('/', paths.Where(path => !string.IsNullOrEmpty(path))));

    public string NormalizePath(string path)
        => string.Join('/', (path ?? string.Empty).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));

    public string MapPathToPublicUrl(string path)
        => $"{_httpContextAccessor.HttpContext?.Request.PathBase.Value}{PublicPath}/" +
            string.Join('/', NormalizePath(path).Split('/').Select(Uri.EscapeDataString));

    /// <summary>Moves a file inside the store, creating the target's folder.</summary>
    internal Task MoveFileAsync(string oldPath, string newPath)
    {
        var target = GetPhysicalPath(newPath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(GetPhysicalPath(oldPath), target);
        return Task.CompletedTask;
    }

    /// <summary>Copies a file inside the store, creating the target's folder.</summary>
    internal Task CopyFileAsync(string sourcePath, string destinationPath)
    {
        var target = GetPhysicalPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Orchard Core's file system store refuses to copy onto an existing file, while this stub
        // overwrites it.
        File.Copy(GetPhysicalPath(sourcePath), target, overwrite: true);
        return Task.CompletedTask;
    }

    private string GetPhysicalPath(string path)
    {
        var physicalPath = Path.GetFullPath(Path.Combine(Root, NormalizePath(path)));
        return physicalPath == Root || physicalPath.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? physicalPath
            : throw new FileStoreException($"The path '{path}' is outside the media store.");
    }

    private IFileStoreEntry Entry(FileSystemInfo info)
    {
        var path = NormalizePath(Path.GetRelativePath(Root, info.FullName) is "." ? string.Empty : Path.GetRelativePath(Root, info.FullName));
        var separator = path.LastIndexOf('/');
        return new FileStoreEntry(
            path,
            info.Name,
            separator < 0 ? string.Empty : path[..separator],
            info is FileInfo file ? file.Length : 0,
            info.LastWriteTimeUtc,
            info is DirectoryInfo);
    }

    private sealed record FileStoreEntry(string Path, string Name, string DirectoryPath, long Length, DateTime LastModifiedUtc, bool IsDirectory)
        : IFileStoreEntry;
}
