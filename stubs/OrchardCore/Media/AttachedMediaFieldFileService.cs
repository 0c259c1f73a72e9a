// Stand-in for Orchard Core's attached media field file service (OrchardCore.Media.Services): a temp folder for uploads, and a folder per content item that the files are moved or copied into.
using OrchardCore.ContentManagement;

namespace OrchardCore.Media.Services;

public class AttachedMediaFieldFileService
{
    private readonly MediaFileStore _fileStore;

    internal AttachedMediaFieldFileService(MediaFileStore fileStore)
    {
        _fileStore = fileStore;
    }

    public string MediaFieldsFolder => "mediafields";

    public string GetMediaFieldsTempSubFolder() => _fileStore.Combine(MediaFieldsFolder, "temp");

    /// <summary>Moves a file into the content item's folder; returns its new path.</summary>
    public async Task<string> MoveFileToContentItemFolderAsync(string path, ContentItem contentItem)
    {
        var target = GetContentItemFilePath(path, contentItem);
        await _fileStore.MoveFileAsync(path, target);
        return target;
    }

    /// <summary>Copies files into the content item's folder; returns their new paths in the same order.</summary>
    public async Task<List<string>> CopyFilesAsync(IEnumerable<string> paths, ContentItem contentItem)
    {
        var targets = new List<string>();
        foreach (var path in paths)
        {
            var target = GetContentItemFilePath(path, contentItem);
            await _fileStore.CopyFileAsync(path, target);
            targets.Add(target);
        }

        return targets;
    }

    private string GetContentItemFilePath(string path, ContentItem contentItem)
        => _fileStore.Combine(MediaFieldsFolder, contentItem.ContentType, contentItem.ContentItemId, Path.GetFileName(_fileStore.NormalizePath(path)));
}
