/*
 * Filters a file-store listing by extension and name text, puts directories first and then sorts
 * by name and path, and returns one page plus whether more entries follow.
 */
using OrchardCore.FileStorage;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

internal static class MediaBrowsePaging
{
    /// <summary>
    /// Hides an entry when the callback reports its path as attached media.
    /// </summary>
    public static bool IsVisible(IFileStoreEntry entry, Func<string, bool> isAttachedMediaPath)
        => !isAttachedMediaPath(entry.Path);

    public static (IReadOnlyList<IFileStoreEntry> Entries, bool HasMore) Select(
        IEnumerable<IFileStoreEntry> entries,
        string? query,
        int page,
        int pageSize,
        IEnumerable<string>? extensions = null)
    {
        // Blank extensions are dropped and the rest trimmed, and matching ignores case.
        // Path.GetExtension keeps the dot, so ".png" matches but "png" does not.
        var allowedExtensions = new HashSet<string>(
            (extensions ?? []).Where(static extension => !string.IsNullOrWhiteSpace(extension)).Select(static extension => extension.Trim()),
            StringComparer.OrdinalIgnoreCase);
        // Directories pass the extension filter, and an empty extension set lets every file
        // through.
        var ordered = entries.Where(entry =>
                (entry.IsDirectory || allowedExtensions.Count == 0 || allowedExtensions.Contains(
                    Path.GetExtension(entry.Name))) &&
                (string.IsNullOrWhiteSpace(query) || entry.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))).OrderByDescending(static entry => entry.IsDirectory).ThenBy(static entry => entry.Name, StringComparer.OrdinalIgnoreCase).ThenBy(static entry => entry.Path, StringComparer.Ordinal).ToArray();
        // Page numbers start at 1. With page 2 and size 20, this skips 20 entries and takes 21, so
        // a 21st entry sets HasMore.
        var mediaEntries = ordered.Skip((page - 1) * pageSize).Take(pageSize + 1).ToArray();

        return (mediaEntries.Take(pageSize).ToArray(), mediaEntries.Length > pageSize);
    }
}
