/*
 * Finalizes attached media fields on a content item and on the items nested in its contained
 * collections, at any depth. Every field is checked first: its path count and file extensions, and
 * whether each path is a temporary upload, already sits in the owner's folder, or may be copied
 * from a folder of an item nested in the authoritative item. Each step returns at the first
 * failure, with a coded message. Only if all fields pass does FinalizeAsync move or copy the files
 * and write the new paths into the field JSON. The list of pending moves and a cache of type
 * definitions are shared across the recursive calls.
 */
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.FileStorage;
using OrchardCore.Media;
using OrchardCore.Media.Services;
using OrchardCore.Media.Settings;
using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal sealed class ContentStudioAttachedMediaService(
    IContentDefinitionManager contentDefinitionManager,
    IContentStudioContentGraph contentGraph,
    IMediaFileStore mediaFileStore,
    AttachedMediaFieldFileService attachedMediaFieldFileService) : IContentStudioAttachedMediaService
{
    private readonly IContentDefinitionManager _contentDefinitionManager = contentDefinitionManager;
    private readonly IContentStudioContentGraph _contentGraph = contentGraph;
    private readonly IMediaFileStore _mediaFileStore = mediaFileStore;
    private readonly AttachedMediaFieldFileService _attachedMediaFieldFileService = attachedMediaFieldFileService;

    /// <summary>
    /// Paths under this folder count as uploads from the current session. ProcessPathAsync
    /// schedules them to be moved rather than copied.
    /// </summary>
    public string GetTempUploadFolder() => _attachedMediaFieldFileService.GetMediaFieldsTempSubFolder();

    /// <summary>
    /// Matches the media-fields root itself or anything beneath it, case-insensitively, after both
    /// sides go through Normalize. For example, with root "A", both "A" and "/A/t/1/x.png" return
    /// true.
    /// </summary>
    public bool IsAttachedMediaPath(string path)
        => string.Equals(Normalize(path), Normalize(_attachedMediaFieldFileService.MediaFieldsFolder), StringComparison.OrdinalIgnoreCase)
            || IsInFolder(path, _attachedMediaFieldFileService.MediaFieldsFolder);

    public async Task<AttachedMediaProcessingResult> FinalizeAsync(
        ContentItem contentItem,
        ContentTypeDefinition contentTypeDefinition,
        ContentItem? authoritativeContentItem)
    {
        var moves = new List<PendingMove>();
        // Seeded with the root type, so nested children of the same type reuse this definition
        // instead of asking the definition manager again.
        var definitions = new Dictionary<string, ContentTypeDefinition>(StringComparer.Ordinal)
        {
            [contentTypeDefinition.Name] = contentTypeDefinition
        };
        // Holds only the folders of items nested inside the authoritative item, never the root
        // item's own folder. With a null authoritative item the set is empty, so no file can be
        // copied.
        var allowedCopyFolders = await CollectAuthoritativeOwnerFoldersAsync(
            authoritativeContentItem,
            contentTypeDefinition,
            definitions);
        var result = await CollectFieldsAsync(
            (JsonObject)contentItem.Content,
            contentTypeDefinition,
            contentItem,
            moves,
            allowedCopyFolders);
        // Both collection passes finish before any file is touched. A failure here leaves storage
        // unchanged, although the field arrays may already have been rebuilt.
        if (!result.Succeeded)
        {
            return result;
        }

        result = await CollectContainedItemsAsync(
            (JsonObject)contentItem.Content,
            contentTypeDefinition,
            moves,
            definitions,
            allowedCopyFolders);
        if (!result.Succeeded)
        {
            return result;
        }

        // Maps a temporary path to the location it was moved to. If the same upload appears again
        // in another position or field, the file is no longer in the temp folder, so later entries
        // copy it from its new location.
        var relocatedTemporaryFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var move in moves)
        {
            // currentPath stays null until this source has been moved once in an earlier
            // iteration.
            relocatedTemporaryFiles.TryGetValue(move.SourcePath, out var currentPath);
            if (move.Copy || currentPath is not null)
            {
                // Example: "tmp/a.png" is listed for owners X and Y. X's entry moves it to X's
                // folder. Y's entry finds that moved path and copies it into Y's folder.
                var copiedPaths = await _attachedMediaFieldFileService.CopyFilesAsync(
                    [currentPath ?? move.SourcePath],
                    move.Owner);
                // A single path is passed in, so the one returned path sits at index 0. It
                // overwrites the slot that was reserved in the live Paths array.
                move.Paths[move.Index] = copiedPaths[0];
            }
            else
            {
                var movedPath = await _attachedMediaFieldFileService.MoveFileToContentItemFolderAsync(move.SourcePath, move.Owner);
                move.Paths[move.Index] = movedPath;
                relocatedTemporaryFiles[move.SourcePath] = movedPath;
            }
        }

        return AttachedMediaProcessingResult.Success;
    }

    /// <summary>
    /// Asks the content graph for the nested collections in this content and recurses into each
    /// one. Collections with no items array are skipped.
    /// </summary>
    private async Task<AttachedMediaProcessingResult> CollectContainedItemsAsync(
        JsonObject content,
        ContentTypeDefinition definition,
        ICollection<PendingMove> moves,
        IDictionary<string, ContentTypeDefinition> definitions,
        IReadOnlyCollection<string> allowedCopyFolders)
    {
        foreach (var collection in _contentGraph.GetContainedCollections(content, definition))
        {
            if (collection.Items is not { } items)
            {
                continue;
            }

            var result = await CollectContainedItemsFromCollectionAsync(items, moves, definitions, allowedCopyFolders);
            if (!result.Succeeded)
            {
                return result;
            }
        }

        return AttachedMediaProcessingResult.Success;
    }

    private async Task<AttachedMediaProcessingResult> CollectContainedItemsFromCollectionAsync(
        JsonArray items,
        ICollection<PendingMove> moves,
        IDictionary<string, ContentTypeDefinition> definitions,
        IReadOnlyCollection<string> allowedCopyFolders)
    {
        // Entries that are not JSON objects are ignored.
        foreach (var child in items.OfType<JsonObject>())
        {
            var result = await CollectContainedItemAsync(child, moves, definitions, allowedCopyFolders);
            if (!result.Succeeded)
            {
                return result;
            }
        }

        return AttachedMediaProcessingResult.Success;
    }

    /// <summary>
    /// Treats a nested entry as its own owner, so its files go to its own type and id folder. An
    /// entry with a blank type or id, or an unknown type, is skipped as a success.
    /// </summary>
    private async Task<AttachedMediaProcessingResult> CollectContainedItemAsync(
        JsonObject child,
        ICollection<PendingMove> moves,
        IDictionary<string, ContentTypeDefinition> definitions,
        IReadOnlyCollection<string> allowedCopyFolders)
    {
        var contentType = child["ContentType"]?.GetValue<string>();
        var contentItemId = child["ContentItemId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(contentType) || string.IsNullOrWhiteSpace(contentItemId))
        {
            return AttachedMediaProcessingResult.Success;
        }

        var definition = await GetTypeDefinitionAsync(contentType, definitions);
        if (definition is null)
        {
            return AttachedMediaProcessingResult.Success;
        }

        // A minimal item that carries only type and id is enough, because GetOwnerFolder reads
        // just those two values.
        var owner = new ContentItem { ContentType = contentType, ContentItemId = contentItemId };
        var result = await CollectFieldsAsync(child, definition, owner, moves, allowedCopyFolders);
        // Depth-first: this child's own fields come first, then the collections nested inside it.
        return result.Succeeded
            ? await CollectContainedItemsAsync(child, definition, moves, definitions, allowedCopyFolders)
            : result;
    }

    /// <summary>
    /// A lookup that returns null is cached as well, so an unknown type is requested from the
    /// definition manager only once.
    /// </summary>
    private async Task<ContentTypeDefinition?> GetTypeDefinitionAsync(
        string contentType,
        IDictionary<string, ContentTypeDefinition> definitions)
    {
        if (!definitions.TryGetValue(contentType, out var definition))
        {
            definition = await _contentDefinitionManager.GetTypeDefinitionAsync(contentType);
            definitions[contentType] = definition;
        }

        return definition;
    }

    private async Task<AttachedMediaProcessingResult> CollectFieldsAsync(
        JsonObject content,
        ContentTypeDefinition definition,
        ContentItem owner,
        ICollection<PendingMove> moves,
        IReadOnlyCollection<string> allowedCopyFolders)
    {
        foreach (var context in GetAttachedMediaFields(content, definition))
        {
            var result = await ProcessFieldAsync(context, owner, moves, allowedCopyFolders);
            if (!result.Succeeded)
            {
                return result;
            }
        }

        return AttachedMediaProcessingResult.Success;
    }

    /// <summary>
    /// Yields lazily, one entry per attached media field that has JSON data. The field definition
    /// must be named "MediaField" and the editor must be "Attached", with the editor matched
    /// case-insensitively. A part or field missing from the JSON, or not an object, is skipped.
    /// </summary>
    private static IEnumerable<AttachedFieldContext> GetAttachedMediaFields(JsonObject content, ContentTypeDefinition definition)
    {
        foreach (var typePart in definition.Parts)
        {
            if (content[typePart.Name] is not JsonObject part)
            {
                continue;
            }

            var attachedFields = typePart.PartDefinition.Fields
                .Where(field => string.Equals(field.FieldDefinition.Name, "MediaField", StringComparison.Ordinal)
                    && string.Equals(field.Editor(), "Attached", StringComparison.OrdinalIgnoreCase));
            foreach (var fieldDefinition in attachedFields)
            {
                if (part[fieldDefinition.Name] is JsonObject fieldJson)
                {
                    yield return new AttachedFieldContext(
                        definition.Name,
                        typePart.Name,
                        fieldDefinition,
                        fieldJson);
                }
            }
        }
    }

    private async Task<AttachedMediaProcessingResult> ProcessFieldAsync(
        AttachedFieldContext context,
        ContentItem owner,
        ICollection<PendingMove> moves,
        IReadOnlyCollection<string> allowedCopyFolders)
    {
        var settings = context.Definition.GetSettings<MediaFieldSettings>();
        // Read before PrepareNormalizedField replaces the Paths array. Indexes into this list
        // therefore still match the source names, texts and anchors.
        var sourcePaths = ReadStrings(context.Field["Paths"]);
        var cardinalityResult = ValidateCardinality(context, settings, sourcePaths);
        if (!cardinalityResult.Succeeded)
        {
            return cardinalityResult;
        }

        // From here the field holds fresh arrays that receive one entry for each non-blank path.
        // Blank paths are dropped and the later entries move up. Example: Paths ["", "b.jpg"] with
        // names ["x", "y"] become Paths ["b.jpg"] and names ["y"].
        var normalized = PrepareNormalizedField(context.Field, settings);
        for (var sourceIndex = 0; sourceIndex < sourcePaths.Count; sourceIndex++)
        {
            var path = sourcePaths[sourceIndex];
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            var pathResult = await ProcessPathAsync(
                context,
                normalized,
                settings,
                owner,
                path,
                sourceIndex,
                moves,
                allowedCopyFolders);
            if (!pathResult.Succeeded)
            {
                return pathResult;
            }
        }

        return AttachedMediaProcessingResult.Success;
    }

    private static AttachedMediaProcessingResult ValidateCardinality(
        AttachedFieldContext context,
        MediaFieldSettings settings,
        IReadOnlyCollection<string> sourcePaths)
    {
        // Blank entries do not count. A required field whose paths are all blank fails.
        var pathCount = sourcePaths.Count(path => !string.IsNullOrWhiteSpace(path));
        if (settings.Required && pathCount == 0)
        {
            return Failure(context, "attached_media_required", "A file is required.");
        }

        return !settings.Multiple && pathCount > 1
            ? Failure(context, "attached_media_multiple_forbidden", "Only one file can be attached.")
            : AttachedMediaProcessingResult.Success;
    }

    /// <summary>
    /// Snapshots the source names, texts and anchors, then puts the new arrays into the field JSON.
    /// When media text is off, the field gets an empty array, so texts gathered later are not
    /// stored. When anchors are off, the property is removed.
    /// </summary>
    private static NormalizedAttachedField PrepareNormalizedField(JsonObject field, MediaFieldSettings settings)
    {
        var normalized = new NormalizedAttachedField(
            new JsonArray(),
            new JsonArray(),
            new JsonArray(),
            new JsonArray(),
            ReadStrings(field["AttachedFileNames"]),
            ReadStrings(field["MediaTexts"]),
            field["Anchors"] as JsonArray);
        field["Paths"] = normalized.Paths;
        field["AttachedFileNames"] = normalized.Names;
        field["MediaTexts"] = settings.AllowMediaText ? normalized.MediaTexts : [];
        if (settings.AllowAnchors)
        {
            field["Anchors"] = normalized.Anchors;
        }
        else
        {
            field.Remove("Anchors");
        }

        return normalized;
    }

    private async Task<AttachedMediaProcessingResult> ProcessPathAsync(
        AttachedFieldContext context,
        NormalizedAttachedField normalized,
        MediaFieldSettings settings,
        ContentItem owner,
        string path,
        int sourceIndex,
        ICollection<PendingMove> moves,
        IReadOnlyCollection<string> allowedCopyFolders)
    {
        // Path.GetExtension keeps the leading dot, as in ".jpg". A path with no extension gives an
        // empty string, which is rejected whenever the allowed list is not empty. An empty list
        // allows every extension.
        var extension = Path.GetExtension(path);
        if (settings.AllowedExtensions.Length > 0
            && !settings.AllowedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            return Failure(
                context,
                "attached_media_extension_rejected",
                $"The {extension} extension is not allowed.");
        }

        // The path is added to the rebuilt arrays before ownership is checked. Its index is what
        // the pending move later overwrites.
        var targetIndex = AddNormalizedPath(normalized, path, sourceIndex);
        var isTemporary = IsInFolder(path, GetTempUploadFolder());
        var isAlreadyOwned = IsInFolder(path, GetOwnerFolder(owner));
        // A path in the temp folder is moved. A path already in the owner's folder is kept as it
        // is. A path in an allowed copy folder is copied. Any other path is rejected. Temp status
        // takes precedence, so a temporary path is never copied here.
        var canCopy = !isTemporary
            && !isAlreadyOwned
            && allowedCopyFolders.Any(folder => IsInFolder(path, folder));
        if (!isTemporary && !isAlreadyOwned && !canCopy)
        {
            return Failure(
                context,
                "attached_media_path_rejected",
                "The file does not belong to this content item or the current upload session.");
        }

        // An already-owned path needs no file operation, and its existence is not checked.
        if (!isTemporary && !canCopy)
        {
            return AttachedMediaProcessingResult.Success;
        }

        // The file's existence is checked now, so a missing file fails before FinalizeAsync starts
        // moving anything.
        var fileInfo = await _mediaFileStore.GetFileInfoAsync(path);
        if (fileInfo is null)
        {
            return Failure(
                context,
                "attached_media_not_found",
                $"The uploaded file {Path.GetFileName(path)} was not found.");
        }

        // Holds a reference to the live Paths array plus the index, so FinalizeAsync can write the
        // final path straight into the field JSON.
        moves.Add(new PendingMove(normalized.Paths, targetIndex, path, owner, canCopy));
        return AttachedMediaProcessingResult.Success;
    }

    private async Task<HashSet<string>> CollectAuthoritativeOwnerFoldersAsync(
        ContentItem? authoritativeContentItem,
        ContentTypeDefinition contentTypeDefinition,
        IDictionary<string, ContentTypeDefinition> definitions)
    {
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (authoritativeContentItem is null)
        {
            return folders;
        }

        await CollectOwnerFoldersAsync(
            (JsonObject)authoritativeContentItem.Content,
            contentTypeDefinition,
            folders,
            definitions);
        return folders;
    }

    private async Task CollectOwnerFoldersAsync(
        JsonObject content,
        ContentTypeDefinition definition,
        ISet<string> folders,
        IDictionary<string, ContentTypeDefinition> definitions)
    {
        foreach (var collection in _contentGraph.GetContainedCollections(content, definition))
        {
            if (collection.Items is not { } items)
            {
                continue;
            }

            foreach (var child in items.OfType<JsonObject>())
            {
                // An entry with a known type but a blank id adds no folder, but its own nested
                // collections are still searched.
                var childContentType = child["ContentType"]?.ToString();
                var childContentItemId = child["ContentItemId"]?.ToString();
                if (!string.IsNullOrWhiteSpace(childContentType) && !string.IsNullOrWhiteSpace(childContentItemId))
                {
                    folders.Add(GetOwnerFolder(new ContentItem
                    {
                        ContentType = childContentType,
                        ContentItemId = childContentItemId
                    }));
                }

                if (!string.IsNullOrWhiteSpace(childContentType)
                    && await GetTypeDefinitionAsync(childContentType, definitions) is { } childDefinition)
                {
                    await CollectOwnerFoldersAsync(child, childDefinition, folders, definitions);
                }
            }
        }
    }

    /// <summary>
    /// Appends one entry to each parallel array and returns its position. A missing or blank source
    /// name falls back to the file name, so "x/photo.png" is named "photo.png". A missing media
    /// text becomes empty. The anchor always passes through NormalizeAnchor.
    /// </summary>
    private static int AddNormalizedPath(NormalizedAttachedField normalized, string path, int sourceIndex)
    {
        var targetIndex = normalized.Paths.Count;
        normalized.Paths.Add(path);
        normalized.Names.Add(sourceIndex < normalized.SourceNames.Count
                && !string.IsNullOrWhiteSpace(normalized.SourceNames[sourceIndex])
            ? normalized.SourceNames[sourceIndex]
            : Path.GetFileName(path));
        normalized.MediaTexts.Add(sourceIndex < normalized.SourceMediaTexts.Count
            ? normalized.SourceMediaTexts[sourceIndex]
            : string.Empty);
        normalized.Anchors.Add(NormalizeAnchor(
            normalized.SourceAnchors is not null && sourceIndex < normalized.SourceAnchors.Count
                ? normalized.SourceAnchors[sourceIndex]
                : null));
        return targetIndex;
    }

    /// <summary>
    /// Builds the root, content type and item id into one path with the store's Combine. This
    /// folder is what IsInFolder checks for "already owned" and the target for moves and copies.
    /// </summary>
    private string GetOwnerFolder(ContentItem owner)
        => _mediaFileStore.Combine(
            _attachedMediaFieldFileService.MediaFieldsFolder,
            owner.ContentType,
            owner.ContentItemId);

    /// <summary>
    /// The detail is prefixed with type, part and field name, in the form "Type.Part.Field: A file
    /// is required.".
    /// </summary>
    private static AttachedMediaProcessingResult Failure(AttachedFieldContext context, string code, string detail)
        => AttachedMediaProcessingResult.Failure(
            code,
            $"{context.ContentType}.{context.Part}.{context.Definition.Name}: {detail}");

    /// <summary>
    /// A non-array node gives an empty list, and null array entries become empty strings. This
    /// keeps index positions aligned with Paths.
    /// </summary>
    private static List<string> ReadStrings(JsonNode? node)
        => node is JsonArray values
            ? values.Select(value => value?.GetValue<string>() ?? string.Empty).ToList()
            : [];

    /// <summary>
    /// Always returns a new object with both X and Y set, even when the source anchor is missing or
    /// not an object.
    /// </summary>
    private static JsonObject NormalizeAnchor(JsonNode? node)
    {
        var anchor = node as JsonObject;
        return new JsonObject
        {
            ["X"] = ReadCoordinate(anchor?["X"]),
            ["Y"] = ReadCoordinate(anchor?["Y"])
        };
    }

    /// <summary>
    /// A missing value defaults to 0.5 and anything outside the 0 to 1 range is clamped, so 1.7
    /// becomes 1 and -0.2 becomes 0. A node that cannot be read as a double throws
    /// InvalidOperationException, which also falls back to 0.5.
    /// </summary>
    private static double ReadCoordinate(JsonNode? node)
    {
        try
        {
            return Math.Clamp(node?.GetValue<double>() ?? 0.5d, 0d, 1d);
        }
        catch (InvalidOperationException)
        {
            return 0.5d;
        }
    }

    private bool IsInFolder(string path, string folder)
    {
        var normalizedPath = Normalize(path);
        var normalizedFolder = Normalize(folder);
        // Appending "/" means folder "a/b" does not match "a/bc/x.png", and the folder path alone
        // does not count as inside it.
        return normalizedPath.StartsWith(normalizedFolder + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns backslashes into forward slashes and trims slashes at both ends. Leading or trailing
    /// separators then do not affect comparisons.
    /// </summary>
    private string Normalize(string path)
        => _mediaFileStore.NormalizePath(path).Replace('\\', '/').Trim('/');

    /// <summary>
    /// Copy is true for files copied from an allowed folder and false for temporary uploads. Paths
    /// and Index point to the slot that receives the final path.
    /// </summary>
    private sealed record PendingMove(
        JsonArray Paths,
        int Index,
        string SourcePath,
        ContentItem Owner,
        bool Copy);

    /// <summary>
    /// Carries the names needed for error messages along with the field's JSON object.
    /// </summary>
    private sealed record AttachedFieldContext(
        string ContentType,
        string Part,
        ContentPartFieldDefinition Definition,
        JsonObject Field);

    /// <summary>
    /// The first four arrays are the outputs that were placed in the field JSON. The last three are
    /// snapshots of the original values, read by the source index.
    /// </summary>
    private sealed record NormalizedAttachedField(
        JsonArray Paths,
        JsonArray Names,
        JsonArray MediaTexts,
        JsonArray Anchors,
        IReadOnlyList<string> SourceNames,
        IReadOnlyList<string> SourceMediaTexts,
        JsonArray? SourceAnchors);
}
