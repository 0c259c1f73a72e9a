/*
 * Validates and rewrites a submitted content item's nested contained items before saving,
 * comparing each submitted child against the stored (authoritative) version to decide whether it
 * is kept, edited, added or removed. PrepareAsync first indexes every stored descendant into a
 * shared MutationState, sanitizes and checks the root's own fields, then walks each contained
 * collection recursively through ProcessCollectionsAsync and ProcessCollectionAsync, which replace
 * each collection's JSON array with rebuilt items. Stored items that no submitted item retained
 * are treated as removals and need delete permission. Validation errors build up in one
 * ContentValidateResult keyed by JSON-pointer paths, while structural or permission problems stop
 * processing at once.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using OrchardCore.ContentFields.Settings;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Handlers;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentManagement.Records;
using OrchardCore.ContentPreview;
using OrchardCore.Contents;
using OrchardCore.Infrastructure.Html;
using OrchardCore.Modules;
using YesSql;
using YesSql.Services;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

/// <summary>
/// Instances hold no per-call state; everything shared across one preparation lives in the
/// MutationState passed through the recursive calls.
/// </summary>
internal sealed class ContentStudioContentMutationService : IContentStudioContentMutationService
{
    /// <summary>
    /// New identifiers must fit within this length, although IsSafeContentItemId accepts up to 64
    /// characters for identifiers that already exist.
    /// </summary>
    private const int MaxNewContentItemIdLength = 26;

    private readonly IContentDefinitionManager _contentDefinitionManager;
    private readonly IContentStudioContentGraph _contentGraph;
    private readonly IContentManager _contentManager;
    private readonly IAuthorizationService _authorizationService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IHtmlSanitizerService _htmlSanitizerService;
    private readonly HtmlEncoder _htmlEncoder;
    private readonly IEnumerable<IContentHandler> _contentHandlers;
    /// <summary>
    /// A materialized reversed copy, so the "-ed" handler events (UpdatedAsync, CreatedAsync) run
    /// in the opposite order to the "-ing" events.
    /// </summary>
    private readonly IEnumerable<IContentHandler> _reversedContentHandlers;
    private readonly YesSql.ISession _session;
    private readonly ILogger _logger;

    public ContentStudioContentMutationService(
        IContentDefinitionManager contentDefinitionManager,
        IContentStudioContentGraph contentGraph,
        IContentManager contentManager,
        IAuthorizationService authorizationService,
        IHttpContextAccessor httpContextAccessor,
        IHtmlSanitizerService htmlSanitizerService,
        HtmlEncoder htmlEncoder,
        IEnumerable<IContentHandler> contentHandlers,
        YesSql.ISession session,
        ILogger<ContentStudioContentMutationService> logger)
    {
        _contentDefinitionManager = contentDefinitionManager;
        _contentGraph = contentGraph;
        _contentManager = contentManager;
        _authorizationService = authorizationService;
        _httpContextAccessor = httpContextAccessor;
        _htmlSanitizerService = htmlSanitizerService;
        _htmlEncoder = htmlEncoder;
        _contentHandlers = contentHandlers;
        _reversedContentHandlers = contentHandlers.Reverse().ToArray();
        _session = session;
        _logger = logger;
    }

    /// <summary>
    /// A success result means every contained item was rebuilt in place on contentItem and all
    /// validation passed. A failure or forbid result leaves contentItem partly rewritten, because
    /// collections are replaced one at a time as they are processed. Pass null for
    /// authoritativeContentItem when the root is new, so every contained item is treated as an
    /// addition.
    /// </summary>
    public async Task<ContentStudioContentMutationResult> PrepareAsync(
        ContentItem contentItem,
        ContentItem? authoritativeContentItem,
        ContentTypeDefinition contentTypeDefinition,
        ClaimsPrincipal user)
    {
        // The root's own ID is reserved up front, so no new contained item can claim it.
        var state = new MutationState(contentItem.ContentItemId);
        if (authoritativeContentItem is not null)
        {
            // Indexing every stored descendant before processing lets a submitted item match a
            // stored item from any collection in the tree, not only its own, so items can be moved
            // between collections.
            await CollectAuthoritativeContentItemsAsync(authoritativeContentItem, contentTypeDefinition, state);
        }

        var validation = new ContentValidateResult();
        // Only the root's own parts are handled here; each contained item is sanitized inside
        // ProcessCollectionAsync.
        SanitizeAndValidateFields(contentItem, contentTypeDefinition, "/content", validation);

        var collectionResult = await ProcessCollectionsAsync(contentItem, authoritativeContentItem, contentTypeDefinition, user, "/content", state, validation);
        if (!collectionResult.Succeeded)
        {
            return collectionResult;
        }

        // Every stored descendant that no submitted item retained, directly or through
        // RetainAuthoritativeDescendantsAsync, counts as deleted. Delete permission is checked
        // only for securable types and only after all collections were accepted.
        foreach (var removedItem in state.AuthoritativeById.Values.Where(item => !state.RetainedAuthoritativeIds.Contains(item.ContentItemId)))
        {
            var removedDefinition = await _contentDefinitionManager.GetTypeDefinitionAsync(removedItem.ContentType);
            if (removedDefinition?.IsSecurable() == true
                && !await _authorizationService.AuthorizeAsync(user, CommonPermissions.DeleteContent, removedItem))
            {
                return ContentStudioContentMutationResult.Forbid(validation, $"You cannot remove the contained {removedDefinition.DisplayName} item.");
            }
        }

        // Structural problems have already returned early, so only field and handler validation
        // errors remain to decide between success and failure.
        return validation.Succeeded
            ? ContentStudioContentMutationResult.Success(validation)
            : ContentStudioContentMutationResult.Failure(validation, "content_validation_failed", "One or more contained content values are invalid.");
    }

    /// <summary>
    /// Processes collections in the order the content graph yields them and stops at the first
    /// non-success result. Each finished collection's array is written back into its part before
    /// the next collection is read.
    /// </summary>
    private async Task<ContentStudioContentMutationResult> ProcessCollectionsAsync(
        ContentItem contentItem,
        ContentItem? authoritativeContentItem,
        ContentTypeDefinition contentTypeDefinition,
        ClaimsPrincipal user,
        string basePath,
        MutationState state,
        ContentValidateResult validation)
    {
        // Null when the root is new or nested under a new item; every authoritative lookup below
        // then yields null, and the collection falls back to an empty array.
        var authoritativeObject = authoritativeContentItem?.Content as JsonObject;
        foreach (var collection in _contentGraph.GetContainedCollections((JsonObject)contentItem.Content, contentTypeDefinition))
        {
            var requestedItems = collection.Items ?? [];
            // Collections with no part name sit directly on the content object rather than under a
            // named part.
            var authoritativeItems = (string.IsNullOrEmpty(collection.PartName) ? authoritativeObject : authoritativeObject?[collection.PartName])?[collection.ValueKey] as JsonArray;
            // Paths are JSON pointers. For example, part "Bag" with value key "ContentItems" under
            // "/content" gives "/content/Bag/ContentItems".
            var collectionPath = string.IsNullOrEmpty(collection.PartName)
                ? $"{basePath}/{collection.ValueKey}"
                : $"{basePath}/{EscapePointerSegment(collection.PartName)}/{collection.ValueKey}";

            var result = await ProcessCollectionAsync(requestedItems, authoritativeItems ?? [], collection, user, collectionPath, state, validation);
            if (!result.Result.Succeeded)
            {
                return result.Result;
            }

            // The submitted array is swapped for the rebuilt one, so only items that passed the
            // checks, in their processed form, remain.
            collection.Part[collection.ValueKey] = result.Items;
        }

        return ContentStudioContentMutationResult.Success(validation);
    }

    /// <summary>
    /// Returns the rebuilt array together with a result. On failure the array holds only the items
    /// processed before the failing index and is ignored by the caller.
    /// </summary>
    private async Task<(JsonArray Items, ContentStudioContentMutationResult Result)> ProcessCollectionAsync(
        JsonArray requestedItems,
        JsonArray authoritativeItems,
        ContentStudioContainedCollection collection,
        ClaimsPrincipal user,
        string collectionPath,
        MutationState state,
        ContentValidateResult validation)
    {
        // When a content preview feature is present on the request, the create and update handler
        // events are not raised for contained items.
        var hasPreviewContext = _httpContextAccessor.HttpContext?.Features.Get<ContentPreviewFeature>() is not null;
        // Stored items in this same collection, keyed case-insensitively. Entries that fail to
        // deserialize or have no ID are dropped.
        var authoritativeById = authoritativeItems
            .OfType<JsonObject>()
            .Select(DeserializeContentItem)
            .Where(item => item is not null && !string.IsNullOrWhiteSpace(item!.ContentItemId))
            .Cast<ContentItem>()
            .ToDictionary(item => item.ContentItemId, item => item, StringComparer.OrdinalIgnoreCase);
        var resultItems = new JsonArray();

        for (var index = 0; index < requestedItems.Count; index++)
        {
            // Any element that is not an object, fails to deserialize, or has no content type
            // aborts the whole preparation.
            if (requestedItems[index] is not JsonObject requestedItemNode || DeserializeContentItem(requestedItemNode) is not { } requestedItem || string.IsNullOrWhiteSpace(requestedItem.ContentType))
            {
                return (resultItems, ContentStudioContentMutationResult.Failure(validation, "contained_content_invalid", $"The contained item at {collectionPath}/{index} is invalid."));
            }

            var itemPath = $"{collectionPath}/{index}";
            // The ID is trimmed before lookup. A match is case-insensitive, and the stored item's
            // own ID casing is restored later by MergeEditableContent.
            var requestedId = requestedItem.ContentItemId?.Trim();
            if (string.IsNullOrWhiteSpace(requestedId) || !IsSafeContentItemId(requestedId))
            {
                return (resultItems, ContentStudioContentMutationResult.Failure(validation, "contained_content_id_invalid", $"The contained item at {itemPath} has an invalid identifier."));
            }

            // The same collection is checked first, so only items found there qualify for the
            // unchanged pass-through below. Items found elsewhere in the tree are moves.
            var existingItem = authoritativeById.TryGetValue(requestedId, out var submittedAuthoritativeItem)
                ? submittedAuthoritativeItem
                : state.AuthoritativeById.GetValueOrDefault(requestedId);

            if (existingItem is not null)
            {
                // The first submission of a stored ID claims it; a second copy anywhere in the
                // tree is rejected.
                if (!state.RetainedAuthoritativeIds.Add(requestedId))
                {
                    return (resultItems, ContentStudioContentMutationResult.Failure(validation, "contained_content_id_duplicate", $"The contained item identifier {requestedId} is used more than once."));
                }

                // Matching is ordinal, so a difference in type-name case alone counts as a change.
                if (!string.Equals(existingItem.ContentType, requestedItem.ContentType, StringComparison.Ordinal))
                {
                    return (resultItems, ContentStudioContentMutationResult.Failure(validation, "contained_content_type_changed", "An existing contained item's content type cannot be changed."));
                }

                var existingDefinition = await _contentDefinitionManager.GetTypeDefinitionAsync(existingItem.ContentType);
                if (existingDefinition is null || !collection.Allows(existingDefinition))
                {
                    return (resultItems, ContentStudioContentMutationResult.Failure(validation, existingDefinition is null ? "contained_content_type_missing" : "contained_content_type_forbidden", existingDefinition is null ? $"The {existingItem.ContentType} content type no longer exists." : $"The {existingItem.ContentType} content type is not allowed in this collection."));
                }

                // A user without edit permission may still keep the item, but only unmoved and
                // byte-for-byte identical to its stored serialized form.
                if (existingDefinition.IsSecurable() && !await _authorizationService.AuthorizeAsync(user, CommonPermissions.EditContent, existingItem))
                {
                    // DeepEquals compares against the re-serialized stored item. Any edit, or a
                    // move from another collection, is forbidden.
                    if (!authoritativeById.ContainsKey(requestedId) || !JsonNode.DeepEquals(requestedItemNode, SerializeContentItem(existingItem)))
                    {
                        return (resultItems, ContentStudioContentMutationResult.Forbid(validation, $"You cannot edit the contained {existingDefinition.DisplayName} item."));
                    }

                    // The unchanged item's whole subtree is marked retained, so its descendants
                    // are not later treated as deletions needing delete permission.
                    var retainedDuplicateId = await RetainAuthoritativeDescendantsAsync(existingItem, existingDefinition, state);
                    if (retainedDuplicateId is not null)
                    {
                        return (resultItems, ContentStudioContentMutationResult.Failure(validation, "contained_content_id_duplicate", $"The contained item identifier {retainedDuplicateId} is used more than once."));
                    }

                    resultItems.Add(SerializeContentItem(existingItem));
                    continue;
                }

                // Edits go to a clone, so the stored item stays available as the authoritative
                // source for nested processing and the moved-item lookup.
                var editable = existingItem.Clone();
                var updateContext = new UpdateContentContext(editable);
                // The updating handlers see the stored values before the submitted content is
                // merged in.
                if (!hasPreviewContext)
                {
                    await _contentHandlers.InvokeAsync((handler, context) => handler.UpdatingAsync(context), updateContext, _logger);
                }

                // The stored ID is passed instead of requestedId, so a case-only difference in the
                // submitted ID does not change the stored identifier.
                MergeEditableContent(editable, requestedItem, existingItem.ContentItemId);
                ContentStudioContentItemPolicy.ApplyEditableDisplayText(editable, existingDefinition);
                SanitizeAndValidateFields(editable, existingDefinition, itemPath, validation);

                // The stored item acts as the authoritative parent for its nested collections, so
                // nested items are matched against their stored versions.
                var existingNestedResult = await ProcessCollectionsAsync(editable, existingItem, existingDefinition, user, itemPath, state, validation);
                if (!existingNestedResult.Succeeded)
                {
                    return (resultItems, existingNestedResult);
                }

                if (!hasPreviewContext)
                {
                    await _reversedContentHandlers.InvokeAsync((handler, context) => handler.UpdatedAsync(context), updateContext, _logger);
                }

                // Member names from content manager validation are re-rooted under this item's
                // path, so errors point into the submitted document.
                AddValidation(await _contentManager.ValidateAsync(editable), itemPath, validation);
                resultItems.Add(SerializeContentItem(editable));
                continue;
            }

            // From here on requestedId matched no stored item, so it names a new item.
            if (requestedId.Length > MaxNewContentItemIdLength)
            {
                return (resultItems, ContentStudioContentMutationResult.Failure(validation, "contained_content_id_invalid", $"The new contained item at {itemPath} has an identifier longer than {MaxNewContentItemIdLength} characters."));
            }

            // Rejects IDs already used in this request, including the root and every stored
            // descendant, and any ID already present in the content item index.
            if (!state.ContentItemIds.Add(requestedId)
                || await ContentItemIdExistsAsync(requestedId))
            {
                return (resultItems, ContentStudioContentMutationResult.Failure(validation, "contained_content_id_conflict", $"The contained item identifier {requestedId} is already in use."));
            }

            var newDefinition = await _contentDefinitionManager.GetTypeDefinitionAsync(requestedItem.ContentType);
            if (newDefinition is null || !collection.Allows(newDefinition))
            {
                return (resultItems, ContentStudioContentMutationResult.Failure(validation, "contained_content_type_forbidden", $"The {requestedItem.ContentType} content type is not allowed in this collection."));
            }

            var newItem = await _contentManager.NewAsync(requestedItem.ContentType);
            // The ID is assigned before the authorization check so the check sees the item under
            // its final identifier.
            newItem.ContentItemId = requestedId;
            if (newDefinition.IsSecurable() && !await _authorizationService.AuthorizeAsync(user, CommonPermissions.EditContent, newItem))
            {
                return (resultItems, ContentStudioContentMutationResult.Forbid(validation, $"You cannot add a contained {newDefinition.DisplayName} item."));
            }

            var createContext = new CreateContentContext(newItem);
            if (!hasPreviewContext)
            {
                await _contentHandlers.InvokeAsync((handler, context) => handler.CreatingAsync(context), createContext, _logger);
            }

            // Without a preview context a creating handler may set Cancel; with a preview context
            // no handler runs, so this check cannot trigger.
            if (createContext.Cancel)
            {
                return (resultItems, ContentStudioContentMutationResult.Failure(validation, "contained_content_create_canceled", $"Creating the contained {newDefinition.DisplayName} item was canceled."));
            }

            MergeEditableContent(newItem, requestedItem, requestedId);
            ContentStudioContentItemPolicy.ApplyEditableDisplayText(newItem, newDefinition);
            SanitizeAndValidateFields(newItem, newDefinition, itemPath, validation);

            // A new item has no stored version, so its nested items can match only stored items
            // found elsewhere in the tree, which makes them moves.
            var nestedResult = await ProcessCollectionsAsync(newItem, null, newDefinition, user, itemPath, state, validation);
            if (!nestedResult.Succeeded)
            {
                return (resultItems, nestedResult);
            }

            if (!hasPreviewContext)
            {
                await _reversedContentHandlers.InvokeAsync((handler, context) => handler.CreatedAsync(context), createContext, _logger);
            }

            AddValidation(await _contentManager.ValidateAsync(newItem), itemPath, validation);
            resultItems.Add(SerializeContentItem(newItem));
        }

        return (resultItems, ContentStudioContentMutationResult.Success(validation));
    }

    /// <summary>
    /// Changes HTML values in place and records URL problems as validation errors; it never aborts.
    /// Parts or fields whose JSON value is missing or not an object are skipped.
    /// </summary>
    private void SanitizeAndValidateFields(
        ContentItem contentItem,
        ContentTypeDefinition contentTypeDefinition,
        string basePath,
        ContentValidateResult validation)
    {
        var content = (JsonObject)contentItem.Content;
        foreach (var part in contentTypeDefinition.Parts)
        {
            if (content[part.Name] is not JsonObject partNode)
            {
                continue;
            }

            var partPath = $"{basePath}/{EscapePointerSegment(part.Name)}";
            // HtmlBodyPart sanitizing is on unless its settings explicitly say false. HtmlField
            // uses its typed settings instead.
            if (string.Equals(part.PartDefinition.Name, "HtmlBodyPart", StringComparison.Ordinal)
                && ReadBooleanSetting(part.Settings, "HtmlBodyPartSettings", "SanitizeHtml", defaultValue: true)
                && partNode["Html"] is JsonValue htmlNode)
            {
                partNode["Html"] = _htmlSanitizerService.Sanitize(htmlNode.ToString());
            }

            if (string.Equals(part.PartDefinition.Name, "LinkMenuItemPart", StringComparison.Ordinal))
            {
                ValidateUrl(partNode["Url"]?.ToString(), partPath + "/Url", validation);
            }

            foreach (var field in part.PartDefinition.Fields)
            {
                if (partNode[field.Name] is not JsonObject fieldNode)
                {
                    continue;
                }

                var fieldPath = partPath + "/" + EscapePointerSegment(field.Name);
                if (string.Equals(field.FieldDefinition.Name, "HtmlField", StringComparison.Ordinal)
                    && field.GetSettings<HtmlFieldSettings>().SanitizeHtml
                    && fieldNode["Html"] is JsonValue fieldHtmlNode)
                {
                    fieldNode["Html"] = _htmlSanitizerService.Sanitize(fieldHtmlNode.ToString());
                }

                if (string.Equals(field.FieldDefinition.Name, "LinkField", StringComparison.Ordinal))
                {
                    ValidateUrl(fieldNode["Url"]?.ToString(), fieldPath + "/Url", validation);
                }
            }
        }
    }

    /// <summary>
    /// Empty or whitespace URLs pass. Otherwise the URL must be well formed and must come out of
    /// the HTML sanitizer unchanged when placed in an anchor's href.
    /// </summary>
    private void ValidateUrl(string? url, string memberName, ContentValidateResult validation)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // Only the part before the first '#' is checked, so fragment text never affects validity.
        var urlPath = url.Split('#', 2)[0];
        if (urlPath.StartsWith("~/", StringComparison.Ordinal))
        {
            // Application-relative URLs are resolved against the request path base. For example,
            // "~/about" with path base "/site/" becomes "/site/about".
            urlPath = (_httpContextAccessor.HttpContext?.Request.PathBase.Value?.TrimEnd('/') ?? string.Empty) + urlPath[1..];
        }

        // The escaped form is what gets checked, so characters such as spaces are percent-encoded
        // before both tests.
        urlPath = urlPath.ToUriComponents(UriFormat.UriEscaped);
        // If the sanitizer drops or rewrites the href, the comparison fails and the URL is
        // rejected. Case differences alone are ignored.
        var encoded = "<a href=\"" + _htmlEncoder.Encode(urlPath) + "\"></a>";
        if (!Uri.IsWellFormedUriString(urlPath, UriKind.RelativeOrAbsolute)
            || !string.Equals(encoded, _htmlSanitizerService.Sanitize(encoded), StringComparison.OrdinalIgnoreCase))
        {
            // The message quotes the URL as submitted, including any fragment.
            validation.Fail(new ValidationResult(url + " is an invalid URL.", [memberName]));
        }
    }

    /// <summary>
    /// Submitted values overwrite matching properties on target, and arrays are replaced wholesale
    /// rather than merged. The identifier and display text are then set explicitly after the merge.
    /// </summary>
    private static void MergeEditableContent(ContentItem target, ContentItem submitted, string contentItemId)
    {
        target.Merge(((JsonObject)submitted.Content).DeepClone(), UpdateJsonMergeSettings);
        target.ContentItemId = contentItemId;
        target.DisplayText = submitted.DisplayText;
    }

    /// <summary>
    /// Malformed JSON yields null instead of throwing; callers treat null as an invalid or skipped
    /// item.
    /// </summary>
    private static ContentItem? DeserializeContentItem(JsonObject node)
    {
        try
        {
            return JsonSerializer.Deserialize<ContentItem>(node, JOptions.Default);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back to an empty object if serialization does not produce a JSON object.
    /// </summary>
    private static JsonObject SerializeContentItem(ContentItem contentItem)
        => JsonSerializer.SerializeToNode(contentItem, JOptions.Default) as JsonObject ?? [];

    /// <summary>
    /// Any matching index row counts, so an ID used by any stored item is treated as taken.
    /// </summary>
    private async Task<bool> ContentItemIdExistsAsync(string contentItemId)
        => await _session.QueryIndex<ContentItemIndex>(index => index.ContentItemId == contentItemId).FirstOrDefaultAsync() is not null;

    /// <summary>
    /// Errors with no member names are attached to the item path itself, so every copied error has
    /// at least one location.
    /// </summary>
    private static void AddValidation(ContentValidateResult source, string basePath, ContentValidateResult target)
    {
        foreach (var result in source.Errors)
        {
            var memberNames = result.MemberNames?.Any() == true
                ? result.MemberNames.Select(member => PrefixMember(basePath, member))
                : [basePath];

            target.Fail(new ValidationResult(result.ErrorMessage, memberNames));
        }
    }

    /// <summary>
    /// For example, base "/content/Bag/ContentItems/1" and member "TitlePart.Items[0].Name" give
    /// "/content/Bag/ContentItems/1/TitlePart/Items/0/Name".
    /// </summary>
    private static string PrefixMember(string basePath, string member)
    {
        if (string.IsNullOrWhiteSpace(member))
        {
            return basePath;
        }

        // A member already starting with '/' is appended as-is. Other members have brackets turned
        // into dots, are split on dots with empty segments dropped, and each segment is
        // pointer-escaped.
        var normalized = member.StartsWith('/')
            ? member
            : "/" + string.Join('/', member.Replace("[", ".", StringComparison.Ordinal).Replace("]", string.Empty, StringComparison.Ordinal).Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(EscapePointerSegment));
        return basePath + normalized;
    }

    /// <summary>
    /// Walks the stored tree depth-first, recording every descendant ID as taken and each item by
    /// ID for later matching.
    /// </summary>
    private async Task CollectAuthoritativeContentItemsAsync(ContentItem contentItem, ContentTypeDefinition definition, MutationState state)
    {
        var content = (JsonObject)contentItem.Content;
        foreach (var collection in _contentGraph.GetContainedCollections(content, definition))
        {
            if (collection.Items is not null)
            {
                foreach (var item in collection.Items.OfType<JsonObject>().Select(DeserializeContentItem).OfType<ContentItem>().Where(item => !string.IsNullOrWhiteSpace(item.ContentItemId)))
                {
                    state.ContentItemIds.Add(item.ContentItemId);
                    // Only the first item seen for an ID is recorded and descended into. Items
                    // whose type has no definition are recorded, but their children are not.
                    if (state.AuthoritativeById.TryAdd(item.ContentItemId, item)
                        && await _contentDefinitionManager.GetTypeDefinitionAsync(item.ContentType) is { } childDefinition)
                    {
                        await CollectAuthoritativeContentItemsAsync(item, childDefinition, state);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first descendant ID that was already retained, or null when the whole subtree
    /// was claimed without conflict.
    /// </summary>
    private async Task<string?> RetainAuthoritativeDescendantsAsync(ContentItem contentItem, ContentTypeDefinition definition, MutationState state)
    {
        foreach (var collection in _contentGraph.GetContainedCollections((JsonObject)contentItem.Content, definition))
        {
            if (collection.Items is null)
            {
                continue;
            }

            foreach (var item in collection.Items.OfType<JsonObject>().Select(DeserializeContentItem).OfType<ContentItem>().Where(item => !string.IsNullOrWhiteSpace(item.ContentItemId)))
            {
                // A conflict means the same ID was also submitted, or retained, somewhere else in
                // the request.
                if (!state.RetainedAuthoritativeIds.Add(item.ContentItemId))
                {
                    return item.ContentItemId;
                }

                if (await _contentDefinitionManager.GetTypeDefinitionAsync(item.ContentType) is { } itemDefinition
                    && await RetainAuthoritativeDescendantsAsync(item, itemDefinition, state) is { } duplicateId)
                {
                    return duplicateId;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A missing setting, or one that does not parse as a boolean, yields defaultValue. JSON true
    /// or the string "true" both parse.
    /// </summary>
    private static bool ReadBooleanSetting(JsonObject settings, string group, string property, bool defaultValue)
        => settings[group]?[property] is { } value && bool.TryParse(value.ToString(), out var parsed) ? parsed : defaultValue;

    /// <summary>
    /// Allows up to 64 ASCII letters, digits, hyphens or underscores, so IDs can be put into
    /// JSON-pointer paths and messages without escaping.
    /// </summary>
    private static bool IsSafeContentItemId(string contentItemId)
        => contentItemId.Length <= 64 && contentItemId.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    /// <summary>
    /// Escapes per JSON Pointer: '~' must be replaced before '/', otherwise the "~1" produced for
    /// '/' would be escaped again. For example, "a/b~c" becomes "a~1b~0c".
    /// </summary>
    private static string EscapePointerSegment(string segment)
        => segment.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);

    /// <summary>
    /// Replace makes a submitted array stand as the full new value instead of being merged with the
    /// stored one element by element.
    /// </summary>
    private static readonly JsonMergeSettings UpdateJsonMergeSettings = new()
    {
        MergeArrayHandling = MergeArrayHandling.Replace,
    };

    /// <summary>
    /// Shared across every recursive call of one PrepareAsync run. All lookups ignore case, so IDs
    /// differing only in case collide.
    /// </summary>
    private sealed class MutationState
    {
        public MutationState(string rootContentItemId)
        {
            // Seeded with the root ID; stored descendants and new items are added as they are met.
            ContentItemIds = new HashSet<string>([rootContentItemId], StringComparer.OrdinalIgnoreCase);
            AuthoritativeById = new Dictionary<string, ContentItem>(StringComparer.OrdinalIgnoreCase);
            RetainedAuthoritativeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every stored descendant in the tree, keyed by ID, used to match moved items and to find
        /// removals.
        /// </summary>
        public Dictionary<string, ContentItem> AuthoritativeById { get; }

        /// <summary>
        /// Every ID taken in this request: the root, all stored descendants, and each accepted new
        /// item.
        /// </summary>
        public HashSet<string> ContentItemIds { get; }

        /// <summary>
        /// Stored IDs that reappear in the submission. Membership also serves as the duplicate
        /// check for stored items.
        /// </summary>
        public HashSet<string> RetainedAuthoritativeIds { get; }
    }
}
