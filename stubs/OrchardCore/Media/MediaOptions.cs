// Stand-in for Orchard Core's media options (OrchardCore.Media): which file extensions may be uploaded and how large a file may be.
namespace OrchardCore.Media;

public class MediaOptions
{
    public string[] AllowedFileExtensions { get; set; } =
    [
        ".jpg", ".jpeg", ".png", ".gif", ".ico", ".svg", ".webp", ".avif",
        ".pdf", ".doc", ".docx", ".ppt", ".pptx", ".pps", ".ppsx", ".odt", ".xls", ".xlsx", ".psd", ".txt", ".csv",
        ".mp3", ".m4a", ".ogg", ".wav",
        ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mpg", ".ogv", ".3gp", ".webm",
    ];

    /// <summary>The largest accepted file, in bytes (30 MB).</summary>
    public long MaxFileSize { get; set; } = 30_000_000;
}
