/*
 * Serves the content studio's media endpoints: reading one file's metadata, listing a folder,
 * uploading into the media library, and uploading attachments for fields that use the "Attached"
 * editor. The library endpoints normalize the incoming path and answer 404 for attached-media
 * paths. Access needs both ManageMedia and ManageMediaFolder for the specific path, so each listed
 * entry and each target file is checked again. Listing walks folders breadth-first, filters the
 * entries, then hands them to MediaBrowsePaging for search and paging. Uploads check extension and
 * size against MediaOptions before writing, and stored files are returned with public URLs and a
 * content type guessed from the file name.
 */
using System.Runtime.CompilerServices;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Options;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.FileStorage;
using OrchardCore.Media;
using OrchardCore.Media.Fields;
using OrchardCore.Media.Settings;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

/// <summary>
/// The UseContentStudio policy only gates entry to the actions; each action still runs its own
/// media and folder permission checks against the concrete path.
/// </summary>
[ApiController]
[Authorize(Policy = "UseContentStudio")]
[Route("api/content-studio/v1")]
public sealed class MediaController : ContentStudioApiControllerBase
{
    private readonly IContentStudioFieldContextResolver _fieldContextResolver;
    private readonly IAuthorizationService _authorizationService;
    private readonly IMediaFileStore _mediaFileStore;
    private readonly IMediaNameNormalizerService _mediaNameNormalizer;
    private readonly IContentStudioAttachedMediaService _attachedMediaService;
    /// <summary>
    /// Guesses MIME types from file names, both for the images-only filter and for the content type
    /// reported on returned assets.
    /// </summary>
    private readonly IContentTypeProvider _contentTypeProvider;
    /// <summary>
    /// Read through Value at each use; it supplies the global extension whitelist and the per-file
    /// byte limit shared by both upload paths.
    /// </summary>
    private readonly IOptions<MediaOptions> _mediaOptions;

    public MediaController(
        IContentStudioFieldContextResolver fieldContextResolver,
        IAuthorizationService authorizationService,
        IMediaFileStore mediaFileStore,
        IMediaNameNormalizerService mediaNameNormalizer,
        IContentStudioAttachedMediaService attachedMediaService,
        IContentTypeProvider contentTypeProvider,
        IOptions<MediaOptions> mediaOptions)
    {
        _fieldContextResolver = fieldContextResolver;
        _authorizationService = authorizationService;
        _mediaFileStore = mediaFileStore;
        _mediaNameNormalizer = mediaNameNormalizer;
        _attachedMediaService = attachedMediaService;
        _contentTypeProvider = contentTypeProvider;
        _mediaOptions = mediaOptions;
    }

    /// <summary>
    /// An empty normalized path gives 404. Attached-media paths also give 404, so the reply matches
    /// that for a missing file. Permission is checked before the store is touched.
    /// </summary>
    [HttpGet("media/asset")]
    public async Task<ActionResult<MediaAsset>> GetMediaAsset([FromQuery] string path)
    {
        path = ContentStudioControllerUtilities.NormalizeDirectory(path);
        if (string.IsNullOrEmpty(path) || _attachedMediaService.IsAttachedMediaPath(path))
        {
            return NotFound();
        }
        if (!await CanManageMediaPathAsync(path))
        {
            return Forbid();
        }

        var file = await _mediaFileStore.GetFileInfoAsync(path);
        return file == null ? NotFound() : MapMedia(file);
    }

    [HttpGet("media")]
    public async Task<ActionResult<MediaBrowseResponse>> GetMedia(
        [FromQuery] string? directory = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 60,
        [FromQuery] string? q = null,
        [FromQuery] bool recursive = false,
        [FromQuery] bool imagesOnly = false,
        [FromQuery] string[]? extensions = null)
    {
        directory = ContentStudioControllerUtilities.NormalizeDirectory(directory);
        if (_attachedMediaService.IsAttachedMediaPath(directory))
        {
            return NotFound();
        }
        // Page must be 1–1000 and pageSize 1–100; for example page=0 or pageSize=101 yields 400
        // before any permission or store lookup.
        if (page < 1 || page > 1000 || pageSize < 1 || pageSize > 100)
        {
            return StudioProblem(StatusCodes.Status400BadRequest, "Invalid media page", "invalid_media_page");
        }
        // Authorization comes before the existence check, so a caller without rights gets 403
        // whether or not the directory exists.
        if (!await CanManageMediaPathAsync(directory))
        {
            return Forbid();
        }

        if (await _mediaFileStore.GetDirectoryInfoAsync(directory) == null)
        {
            return NotFound();
        }
        // All matching entries, across every subfolder when recursive, are collected in memory
        // before paging is applied.
        var (entries, recursiveFolders) = await BrowseEntriesAsync(directory, recursive, imagesOnly);
        var paginated = MediaBrowsePaging.Select(
            entries,
            ContentStudioControllerUtilities.TrimSearch(q),
            page,
            pageSize,
            extensions);
        // In recursive mode the folder list holds the requested directory's direct subfolders,
        // sorted case-insensitively and never passed through search or paging. Otherwise folders
        // come from the current page and take up pageSize slots.
        var response = new MediaBrowseResponse(
            true,
            directory,
            new SafeList<MediaFolder>(recursive
                ? recursiveFolders.OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(entry => new MediaFolder(entry.Path, entry.Name))
                : paginated.Entries.Where(entry => entry.IsDirectory).Select(entry => new MediaFolder(entry.Path, entry.Name))),
            new SafeList<MediaAsset>(paginated.Entries.Where(entry => !entry.IsDirectory).Select(MapMedia)),
            page,
            pageSize,
            paginated.HasMore,
            MediaConstraints());
        return response;
    }

    /// <summary>
    /// Breadth-first walk driven by a queue. Non-recursive: a single pass, and subfolders land in
    /// the allowed list. Recursive: subfolders are queued instead of listed, and only those that
    /// passed the visibility and permission filters are entered. Example: root holding c.png and
    /// folder a/b.jpg gives allowed [c.png, b.jpg] and folders [a].
    /// </summary>
    private async Task<(List<IFileStoreEntry> AllowedEntries, List<IFileStoreEntry> RecursiveFolders)> BrowseEntriesAsync(
        string directory,
        bool recursive,
        bool imagesOnly)
    {
        var allowed = new List<IFileStoreEntry>(); // Filtered entries from this request.
        var folders = new List<IFileStoreEntry>();
        var pending = new Queue<string>();
        pending.Enqueue(directory);
        while (pending.TryDequeue(out var currentDirectory))
        {
            await foreach (var entry in BrowseDirectoryAsync(currentDirectory, imagesOnly))
            {
                if (!recursive || !entry.IsDirectory)
                {
                    allowed.Add(entry);
                    continue;
                }
                pending.Enqueue(entry.Path);
                // Only subfolders found in the first pass, the requested directory itself, are
                // reported as folders; deeper ones are just walked.
                if (currentDirectory == directory)
                {
                    folders.Add(entry);
                }
            }
            if (!recursive)
            {
                break;
            }
        }
        return (allowed, folders);
    }

    private async IAsyncEnumerable<IFileStoreEntry> BrowseDirectoryAsync(string directory, bool imagesOnly)
    {
        await foreach (var entry in _mediaFileStore.GetDirectoryContentAsync(directory))
        {
            // Invisible entries are skipped before the per-entry authorization call, so no
            // permission check is made for them.
            if (!MediaBrowsePaging.IsVisible(entry, _attachedMediaService.IsAttachedMediaPath))
            {
                continue;
            }
            // The entry's own path is the resource, so folder permissions apply per file and per
            // subfolder, not just to the browsed directory.
            var authorized = await _authorizationService.AuthorizeAsync(
                User, MediaPermissions.ManageMediaFolder, (object)entry.Path);
            if (authorized && (entry.IsDirectory || !imagesOnly ||
                (_contentTypeProvider.TryGetContentType(entry.Name, out var contentType) &&
                    contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))))
            {
                yield return entry;
            }
        }
    }

    /// <summary>
    /// The 512 × 1024 × 1024 = 536,870,912 byte cap applies to the whole multipart body; each file
    /// is separately limited by MediaOptions.MaxFileSize.
    /// </summary>
    [HttpPost("media")]
    [ValidateAntiForgeryToken]
    [RequestFormLimits(MultipartBodyLengthLimit = 512L * 1024 * 1024)]
    public async Task<IActionResult> UploadMedia(
        [FromForm] IFormFileCollection files,
        [FromForm] string? directory = null,
        [FromForm] string? duplicateStrategy = null)
    {
        directory = ContentStudioControllerUtilities.NormalizeDirectory(directory);
        if (_attachedMediaService.IsAttachedMediaPath(directory))
        {
            return NotFound();
        }
        if (!await CanManageMediaPathAsync(directory))
        {
            return Forbid();
        }
        if (files.Count == 0)
        {
            return StudioProblem(StatusCodes.Status400BadRequest, "No files supplied", "files_required");
        }
        // Matching is case-sensitive: null and "reject" both refuse duplicates, "rename" picks a
        // free name, and any other value such as "Rename" gives 400.
        if (duplicateStrategy is not (null or "reject" or "rename"))
        {
            return StudioProblem(StatusCodes.Status400BadRequest, "Unsupported duplicate strategy", "invalid_duplicate_strategy");
        }

        var uploaded = new List<MediaAsset>();
        // Files are written in order and the first failure ends the request; files stored before
        // it are not removed.
        foreach (var file in files)
        {
            var (asset, failure) = await UploadMediaFileAsync(file, directory, duplicateStrategy);
            if (failure != null)
            {
                return failure;
            }
            // A null asset means the stored file could not be read back; it is left out of the
            // response without failing the request.
            if (asset != null)
            {
                uploaded.Add(asset);
            }
        }

        return Ok(MediaResponse(uploaded));
    }
    /// <summary>
    /// Attachments always go to the attached-media temp folder rather than a caller-chosen
    /// directory. The target field must be a MediaField whose editor is "Attached", compared
    /// case-insensitively.
    /// </summary>
    [HttpPost("attached-media")]
    [ValidateAntiForgeryToken]
    [RequestFormLimits(MultipartBodyLengthLimit = 512L * 1024 * 1024)]
    public async Task<IActionResult> UploadAttachedMedia(
        [FromForm] IFormFileCollection files,
        [FromForm] string contentType,
        [FromForm] string? part,
        [FromForm] string field)
    {
        var (context, failure) = await ResolveMediaFieldAsync(contentType, part, field);
        if (failure != null)
        {
            return failure;
        }
        var fieldDefinition = context!.Field;
        if (!string.Equals(fieldDefinition.Editor(), "Attached", StringComparison.OrdinalIgnoreCase))
        {
            return StudioProblem(StatusCodes.Status400BadRequest, "Attached media field not found", "attached_media_field_not_found");
        }
        if (files.Count == 0)
        {
            return StudioProblem(StatusCodes.Status400BadRequest, "No files supplied", "files_required");
        }

        var directory = _attachedMediaService.GetTempUploadFolder();
        if (!await CanManageMediaPathAsync(directory))
        {
            return Forbid();
        }
        // Makes sure the temp folder exists before any write; the result of the call is not
        // checked.
        await _mediaFileStore.TryCreateDirectoryAsync(directory);

        var settings = fieldDefinition.GetSettings<MediaFieldSettings>();
        // With Multiple off exactly one file is allowed; sending two gives 400 before anything is
        // written.
        if (!settings.Multiple && files.Count > 1)
        {
            return StudioProblem(
                StatusCodes.Status400BadRequest,
                "Only one attachment is allowed",
                "attached_media_multiple_forbidden");
        }
        var uploaded = new List<AttachedMediaAsset>();
        foreach (var file in files)
        {
            var (asset, rejection) = await UploadAttachedMediaFileAsync(file, directory, settings);
            if (rejection != null)
            {
                return rejection;
            }
            if (asset != null)
            {
                uploaded.Add(asset);
            }
        }
        // The reply is the bare list of attachments, without the constraints wrapper used for
        // library uploads.
        return Ok(uploaded);
    }

    /// <summary>
    /// Validates, normalizes the name, settles the target path under the duplicate strategy,
    /// authorizes that exact file path, then writes. On success Failure is null; Asset can also be
    /// null if readback fails.
    /// </summary>
    private async Task<(MediaAsset? Asset, IActionResult? Failure)> UploadMediaFileAsync(
        IFormFile file,
        string? directory,
        string? duplicateStrategy)
    {
        var failure = ValidateMediaFile(file, _mediaOptions.Value.AllowedFileExtensions);
        if (failure != null)
        {
            return (null, failure);
        }

        var fileName = _mediaNameNormalizer.NormalizeFileName(file.FileName);
        var path = await ResolveMediaPathAsync(directory, fileName, duplicateStrategy);
        // A null path means the reject strategy found a file already there, reported as 409.
        if (path == null)
        {
            return (null, MediaAlreadyExists(fileName));
        }
        if (!await CanManageMediaPathAsync(path))
        {
            return (null, Forbid());
        }

        try
        {
            await using var stream = file.OpenReadStream();
            var fileId = await _mediaFileStore.CreateFileFromStreamAsync(path, stream);
            var entry = await _mediaFileStore.GetFileInfoAsync(fileId);
            return (entry == null ? null : MapMedia(entry), null);
        }
        catch (ExistsFileStoreException)
        {
            return (null, MediaAlreadyExists(fileName));
        }
        catch (FileStoreException exception)
        {
            // For other store errors an existing file at the target is still treated as a
            // conflict; otherwise the store's message becomes the 400 detail.
            if (await _mediaFileStore.GetFileInfoAsync(path) != null)
            {
                return (null, MediaAlreadyExists(fileName));
            }
            return (null, MediaRejected(file.FileName, exception.Message));
        }
    }

    /// <summary>
    /// "rename" (ordinal) asks for the next free name. Any other value returns the combined path
    /// only when nothing exists there, else null.
    /// </summary>
    private async Task<string?> ResolveMediaPathAsync(
        string? directory,
        string fileName,
        string? duplicateStrategy)
    {
        if (string.Equals(
            duplicateStrategy, "rename", StringComparison.Ordinal))
        {
            return await GetAvailableMediaPathAsync(directory, fileName);
        }
        var path = _mediaFileStore.Combine(directory, fileName);
        return await _mediaFileStore.GetFileInfoAsync(path) == null
            ? path
            : null;
    }

    private async Task<(AttachedMediaAsset? Asset, IActionResult? Failure)>
        UploadAttachedMediaFileAsync(
            IFormFile file,
            string directory,
            MediaFieldSettings settings)
    {
        // A field with no extension list uses the global list; otherwise only extensions in both
        // lists count, compared case-insensitively. Example: field {.pdf, .exe} and global {.pdf,
        // .jpg} give {.pdf}. An empty intersection rejects every file.
        var allowedExtensions = settings.AllowedExtensions.Length == 0
            ? _mediaOptions.Value.AllowedFileExtensions
            : settings.AllowedExtensions.Intersect(
                _mediaOptions.Value.AllowedFileExtensions,
                StringComparer.OrdinalIgnoreCase);
        var failure = ValidateMediaFile(file, allowedExtensions, true);
        if (failure != null)
        {
            return (null, failure);
        }

        // Path.GetFileName drops any folder part of the client-supplied name; this original name
        // is kept for the response, while the stored name is normalized.
        var originalName = Path.GetFileName(file.FileName);
        var fileName = _mediaNameNormalizer.NormalizeFileName(originalName);
        // The "N" format gives 32 hex digits with no hyphens; the prefix makes each stored name
        // distinct, so this path has no duplicate handling.
        var path = _mediaFileStore.Combine(
            directory,
            $"{Guid.NewGuid():N}-{fileName}");
        if (!await CanManageMediaPathAsync(path))
        {
            return (null, Forbid());
        }

        try
        {
            await using var stream = file.OpenReadStream();
            var fileId = await _mediaFileStore.CreateFileFromStreamAsync(
                path,
                stream);
            var entry = await _mediaFileStore.GetFileInfoAsync(fileId);
            return (entry == null
                ? null
                : MapAttachedMedia(entry, originalName),
                null);
        }
        catch (FileStoreException exception)
        {
            return (null, MediaRejected(
                file.FileName,
                exception.Message,
                true));
        }
    }

    /// <summary>
    /// The extension, with its dot, is taken from the client's file name and compared
    /// case-insensitively. A size equal to MaxFileSize passes; only a larger size is rejected.
    /// Returns null when the file is acceptable.
    /// </summary>
    private ObjectResult? ValidateMediaFile(
        IFormFile file,
        IEnumerable<string> allowedExtensions,
        bool attached = false)
    {
        var extension = Path.GetExtension(file.FileName);
        if (!allowedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ||
            file.Length > _mediaOptions.Value.MaxFileSize)
        {
            return MediaRejected(file.FileName, null, attached);
        }
        return null;
    }

    private ObjectResult MediaAlreadyExists(string fileName)
        => StudioProblem(
            StatusCodes.Status409Conflict,
            "Media file already exists",
            "media_already_exists",
            fileName);

    /// <summary>
    /// With no store message, the detail names the file and gives both possible causes; the
    /// attached flag switches title and code so clients can tell the two upload flows apart.
    /// </summary>
    private ObjectResult MediaRejected(
        string fileName,
        string? detail = null,
        bool attached = false)
        => StudioProblem(
            StatusCodes.Status400BadRequest,
            attached ? "Attached file rejected" : "Media file rejected",
            attached ? "attached_media_file_rejected" : "media_file_rejected",
            detail ?? $"{fileName} has a disallowed extension or exceeds the configured size limit.");

    /// <summary>
    /// Returns both the stored name, with its GUID prefix, and the original client name; an unknown
    /// extension falls back to application/octet-stream.
    /// </summary>
    private AttachedMediaAsset MapAttachedMedia(
        IFileStoreEntry entry,
        string originalName)
    {
        _contentTypeProvider.TryGetContentType(entry.Name, out var contentType);
        return new AttachedMediaAsset(
            entry.Path,
            entry.Name,
            originalName,
            _mediaFileStore.MapPathToPublicUrl(entry.Path),
            contentType ?? "application/octet-stream",
            entry.Length);
    }

    /// <summary>
    /// Both checks must pass; the folder check runs only when ManageMedia succeeds. It is applied
    /// to directories and, before writing, to full file paths.
    /// </summary>
    private async Task<bool> CanManageMediaPathAsync(string? path)
        => await _authorizationService.AuthorizeAsync(User, MediaPermissions.ManageMedia) &&
            await _authorizationService.AuthorizeAsync(User, MediaPermissions.ManageMediaFolder, (object?)path);

    /// <summary>
    /// Tries the plain name, then stem-2, stem-3 … up to stem-9999, and throws once all are taken.
    /// Example: photo.jpg taken gives photo-2.jpg; for archive.tar.gz the stem is archive.tar,
    /// giving archive.tar-2.gz.
    /// </summary>
    private async Task<string> GetAvailableMediaPathAsync(string? directory, string fileName)
    {
        var path = _mediaFileStore.Combine(directory, fileName);
        if (await _mediaFileStore.GetFileInfoAsync(path) == null)
        {
            return path;
        }

        var extension = Path.GetExtension(fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        for (var suffix = 2; suffix < 10_000; suffix++)
        {
            path = _mediaFileStore.Combine(directory, $"{stem}-{suffix}{extension}");
            if (await _mediaFileStore.GetFileInfoAsync(path) == null)
            {
                return path;
            }
        }

        throw new FileStoreException("A unique media file name could not be generated.");
    }

    /// <summary>
    /// Library assets also carry their folder and last-modified time, which attachment results
    /// omit.
    /// </summary>
    private MediaAsset MapMedia(IFileStoreEntry entry)
    {
        _contentTypeProvider.TryGetContentType(entry.Name, out var contentType);
        return new MediaAsset(
            entry.Path,
            entry.Name,
            entry.DirectoryPath,
            _mediaFileStore.MapPathToPublicUrl(entry.Path),
            contentType ?? "application/octet-stream",
            entry.Length,
            entry.LastModifiedUtc);
    }

    private MediaAssetsResponse MediaResponse(IReadOnlyList<MediaAsset> items)
        => new(true, items, MediaConstraints());

    /// <summary>
    /// Extensions are sorted case-insensitively so clients get a stable order whatever order the
    /// options hold.
    /// </summary>
    private MediaUploadConstraints MediaConstraints()
        => new(
            new SafeList<string>(_mediaOptions.Value.AllowedFileExtensions.OrderBy(extension => extension, StringComparer.OrdinalIgnoreCase)),
            _mediaOptions.Value.MaxFileSize);

    /// <summary>
    /// Asks the resolver for a MediaField and maps failures: unknown content type gives 404,
    /// forbidden gives 403, and any other failure gives 400 content_field_not_found.
    /// </summary>
    private async Task<(ContentStudioFieldContext? Context, IActionResult? Failure)> ResolveMediaFieldAsync(
        string contentType,
        string? partDefinitionName,
        string fieldName)
    {
        var result = await _fieldContextResolver.ResolveAsync(
            User, contentType, partDefinitionName, fieldName, nameof(MediaField));
        return result.Failure switch
        {
            ContentStudioFieldContextFailure.None => (result.Context, null),
            ContentStudioFieldContextFailure.ContentTypeNotFound => (null, StudioProblem(
                StatusCodes.Status404NotFound,
                "Content type not found",
                "content_type_not_found")),
            ContentStudioFieldContextFailure.Forbidden => (null, Forbid()),
            _ => (null, StudioProblem(
                StatusCodes.Status400BadRequest,
                "Content field not found",
                "content_field_not_found"))
        };
    }
}
