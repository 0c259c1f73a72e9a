/*
 * Exposes AI authoring tools over Content Studio content: listing allowed root types with their
 * block catalogs, searching, describing schema, inspecting items, and preparing validated edit
 * proposals. Most entry points first resolve options, either the chat options passed in or the
 * configured remote options, which must be enabled. They then build a per-user schema cut down to
 * Content Studio roots and the types reachable through their bag parts. PrepareProposalAsync loads
 * the latest item, checks scope, permission and the versionTag that InspectAsync returned, applies
 * operations to a clone, validates it, and keeps the result in the shared proposal store under the
 * caller's user id; GetRemoteProposal reads it back.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentPreview;
using OrchardCore.Contents;
using OrchardCore.Environment.Shell.Configuration;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

/// <summary>
/// Dependencies come in through the primary constructor; the only state shared across calls lives
/// in the injected proposal store.
/// </summary>
internal sealed class ContentStudioAuthoringService(
    IShellConfiguration configuration,
    IContentStudioSchemaService schemaService,
    IContentStudioContentListService listService,
    IContentStudioContentAuthorizationService authorization,
    IContentStudioContentItemProjectionService projection,
    IContentStudioContentMutationService mutations,
    IContentManager contentManager,
    IContentDefinitionManager definitions,
    IHttpContextAccessor httpContextAccessor,
    ContentStudioAiProposalStore store)
{
    /// <summary>
    /// Read from tenant configuration on every access, so changes take effect on the next call; a
    /// missing section yields default-constructed options.
    /// </summary>
    public ContentStudioRemoteAuthoringOptions Options =>
        configuration.GetSection("ContentStudio:RemoteAuthoring").Get<ContentStudioRemoteAuthoringOptions>() ?? new();

    /// <summary>
    /// Builds a breadth-first closure: it starts from allowed roots that carry ContentStudioPart,
    /// then follows each bag part to the enabled types it permits by name or stereotype.
    /// </summary>
    public async Task<SchemaResponse> BuildSchemaAsync(ClaimsPrincipal user, ContentStudioAuthoringOptions options)
    {
        var response = await schemaService.BuildAsync(user);
        var scopedTypes = new Dictionary<string, ContentTypeSchema>(StringComparer.Ordinal);
        var pending = new Queue<ContentTypeSchema>();

        foreach (var root in response.Types.Values.Where(type => ContentStudioAiAuthoringPolicy.IsRootAllowed(type, options)))
        {
            var definition = await definitions.GetTypeDefinitionAsync(root.Name);
            // A root whose type definition is missing, or that lacks ContentStudioPart, is left
            // out even if the policy allows it.
            if (definition is not null && definition.Parts.Any(part =>
                    part.PartDefinition.Name == "ContentStudioPart"))
            {
                pending.Enqueue(root);
            }
        }

        while (pending.TryDequeue(out var type))
        {
            // TryAdd skips types already taken, so each type is expanded once and cyclic bag
            // references still end the loop.
            if (!scopedTypes.TryAdd(type.Name, type))
            {
                continue;
            }

            foreach (var bag in type.Parts.Where(ContentStudioAiAuthoringPolicy.IsBag))
            {
                // Nested types only need AI authoring to be enabled; IsRootAllowed is applied to
                // roots alone.
                foreach (var child in response.Types.Values.Where(child =>
                        ContentStudioAiAuthoringPolicy.Enabled(child.RawSettings) &&
                        (bag.AllowedContentTypes?.Contains(child.Name, StringComparer.Ordinal) == true ||
                         child.Stereotype is not null && bag.AllowedStereotypes?.Contains(child.Stereotype, StringComparer.Ordinal) == true)))
                {
                    pending.Enqueue(child);
                }
            }
        }

        // Keeps every other field of the schema response and replaces only the type map with the
        // scoped set.
        return response with { Types = scopedTypes };
    }

    /// <summary>
    /// The count check runs before duplicates are removed, so ["Page","Page"] passes and yields a
    /// single description.
    /// </summary>
    public static object DescribeSchema(string[] names, SchemaResponse schema)
    {
        if (names.Length is < 1 or > 4)
        {
            throw new ContentStudioAiException("Request between one and four explicit content type names.", "ai_schema_request_invalid");
        }

        var requested = names.Distinct(StringComparer.Ordinal).ToArray();
        // Known types are described in the order they were requested; unknown names do not throw
        // but go to a separate unknownTypes array.
        var types = new JsonArray(requested.Where(schema.Types.ContainsKey).Select(name => (JsonNode)ContentStudioAiAuthoringPolicy.DescribeType(schema.Types[name], schema.Types)).ToArray());
        var result = new JsonObject { ["types"] = types };
        var unknown = requested.Where(name => !schema.Types.ContainsKey(name)).ToArray();
        if (unknown.Length > 0)
        {
            result["unknownTypes"] = new JsonArray(unknown.Select(name => (JsonNode)JsonValue.Create(name)!).ToArray());
        }

        return result;
    }

    /// <summary>
    /// Lists the enabled Block-stereotype types that any bag part of the root allows, without
    /// duplicates, sorted ordinally by display name; an unknown root yields an empty array.
    /// </summary>
    public static JsonObject[] DescribeBlockCatalog(string rootType, SchemaResponse schema)
    {
        if (!schema.Types.TryGetValue(rootType, out var root))
        {
            return [];
        }

        return root.Parts
            .Where(ContentStudioAiAuthoringPolicy.IsBag)
            .SelectMany(part => schema.Types.Values.Where(child =>
                child.Stereotype == "Block"
                && ContentStudioAiAuthoringPolicy.Enabled(child.RawSettings)
                && (part.AllowedContentTypes?.Contains(child.Name, StringComparer.Ordinal) == true
                    || part.AllowedStereotypes?.Contains(child.Stereotype, StringComparer.Ordinal) == true)))
            .DistinctBy(type => type.Name)
            .OrderBy(type => type.DisplayName, StringComparer.Ordinal)
            .Select(type =>
            {
                var result = new JsonObject { ["name"] = type.Name, ["displayName"] = type.DisplayName };
                var (fields, unknown, truncated) = DescribeCatalogCompleteness(type, schema.Types);
                // canFullyPopulate is true only when the recursive walk found no read-only fields
                // and met no limit, cycle or unresolved child type.
                result["canFullyPopulate"] = !unknown && fields.Length == 0;
                if (fields.Length > 0)
                {
                    result["readOnlyFields"] = new JsonArray(fields.Select(name => (JsonNode)JsonValue.Create(name)!).ToArray());
                }

                if (unknown)
                {
                    result["completenessUnknown"] = true;
                }

                if (truncated)
                {
                    result["readOnlyFieldsTruncated"] = true;
                }

                // Only a short first sentence of the UseWhen setting is exposed, and it is omitted
                // when blank.
                var useWhen = ShortUseWhen(type.RawSettings["ContentStudioAISettings"]?["UseWhen"]?.ToString());
                if (useWhen.Length > 0)
                {
                    result["useWhen"] = useWhen;
                }

                return result;
            })
            .ToArray();
    }

    private static (string[] ReadOnlyFields, bool Unknown, bool Truncated) DescribeCatalogCompleteness(
        ContentTypeSchema root, IReadOnlyDictionary<string, ContentTypeSchema> schema)
    {
        // A new walker is created per block type because its sets and counters build up during a
        // walk.
        return new CatalogCompleteness(schema).Describe(root);
    }

    /// <summary>
    /// Walks a type tree depth-first, collecting dotted paths to enabled fields the AI cannot edit.
    /// It marks the result unknown or truncated when depth, type count, field count or path length
    /// limits are reached.
    /// </summary>
    private sealed class CatalogCompleteness(IReadOnlyDictionary<string, ContentTypeSchema> schema)
    {
        /// <summary>
        /// Depth 0 through 8 is allowed, so at most nine nesting levels are examined.
        /// </summary>
        private const int MaxDepth = 8;
        private const int MaxTypes = 64;
        private const int MaxFields = 32;
        private const int MaxPathLength = 512;
        private readonly HashSet<string> _fields = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds only the types on the current recursion path; names are removed on the way back,
        /// so siblings may reuse a type while a true cycle is detected.
        /// </summary>
        private readonly HashSet<string> _ancestors = new(StringComparer.Ordinal);
        /// <summary>
        /// Counts every Visit call, including ones later rejected, so the 65th call trips the
        /// MaxTypes limit.
        /// </summary>
        private int _visited;
        private bool _unknown;
        private bool _truncated;

        public (string[] ReadOnlyFields, bool Unknown, bool Truncated) Describe(ContentTypeSchema root)
        {
            Visit(root, string.Empty, 0);
            return (_fields.ToArray(), _unknown, _truncated);
        }

        private void Visit(ContentTypeSchema type, string prefix, int depth)
        {
            if (depth > MaxDepth || ++_visited > MaxTypes)
            {
                _unknown = _truncated = true;
                return;
            }

            // A type already on the current path means recursion; the walk stops there and reports
            // unknown without marking the result truncated.
            if (!_ancestors.Add(type.Name))
            {
                _unknown = true;
                return;
            }

            try
            {
                foreach (var part in type.Parts.Where(part => ContentStudioAiAuthoringPolicy.Enabled(part.RawSettings)))
                {
                    // Once a limit is hit, the remaining parts of this type are skipped; a child's
                    // own failure does not stop its siblings here.
                    if (!CollectReadOnlyFields(part, prefix) || !VisitChildren(part, prefix, depth))
                    {
                        return;
                    }
                }
            }
            finally
            {
                // Runs even on early return so the ancestor set always mirrors the live path.
                _ancestors.Remove(type.Name);
            }
        }

        private bool CollectReadOnlyFields(ContentPartSchema part, string prefix)
        {
            foreach (var field in part.Fields.Where(field =>
                ContentStudioAiAuthoringPolicy.Enabled(field.RawSettings)
                && !ContentStudioAiAuthoringPolicy.CanEditField(field)))
            {
                // Paths join the nesting prefix, part and field, for example "BlockPart.Image" at
                // the top or "Items[Card].CardPart.Image" inside a bag.
                var name = prefix + part.Name + "." + field.Name;
                // A 33rd distinct path, or one longer than 512 characters, stops collection; a
                // path already recorded is still accepted when the set is full.
                if (name.Length > MaxPathLength || _fields.Count >= MaxFields && !_fields.Contains(name))
                {
                    _truncated = _unknown = true;
                    return false;
                }

                _fields.Add(name);
            }

            return true;
        }

        private bool VisitChildren(ContentPartSchema part, string prefix, int depth)
        {
            if (!ContentStudioAiAuthoringPolicy.IsBag(part))
            {
                return true;
            }

            // A named allowed type missing from the scoped schema cannot be checked, so
            // completeness becomes unknown.
            if (part.AllowedContentTypes?.Any(name => !schema.ContainsKey(name)) == true)
            {
                _unknown = true;
            }

            // Taking MaxTypes + 1 caps enumeration while still guaranteeing the _visited check
            // below trips when there are too many children.
            var children = schema.Values.Where(child =>
                ContentStudioAiAuthoringPolicy.Enabled(child.RawSettings) &&
                (part.AllowedContentTypes?.Contains(child.Name, StringComparer.Ordinal) == true ||
                 child.Stereotype is not null && part.AllowedStereotypes?.Contains(child.Stereotype, StringComparer.Ordinal) == true))
                .Take(MaxTypes + 1).ToArray();
            // Restrictions that match nothing make the result unknown; a bag with no restrictions
            // and no children does not.
            if (children.Length == 0 && ((part.AllowedContentTypes?.Count ?? 0) > 0 || (part.AllowedStereotypes?.Count ?? 0) > 0))
            {
                _unknown = true;
            }

            foreach (var child in children)
            {
                // Checked before each child so that a long sibling list stops cleanly instead of
                // recursing further.
                if (_visited >= MaxTypes)
                {
                    _unknown = _truncated = true;
                    return false;
                }

                // The child prefix records both the bag part and the child type, for example
                // "Items[Card]." under part Items.
                var childPrefix = $"{prefix}{part.Name}[{child.Name}].";
                if (childPrefix.Length > MaxPathLength)
                {
                    _unknown = _truncated = true;
                    return false;
                }

                Visit(child, childPrefix, depth + 1);
            }

            return true;
        }
    }

    /// <summary>
    /// Keeps text up to and including the first '.', '!' or '?', capped at 160 characters and
    /// trimmed; for example, "Use for heroes. Not for footers." gives "Use for heroes.", and a
    /// 300-character sentence with no terminator gives its first 160 characters.
    /// </summary>
    private static string ShortUseWhen(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var end = value.IndexOfAny(['.', '!', '?']);
        return value[..Math.Min(end < 0 ? value.Length : end + 1, 160)].Trim();
    }

    public async Task<object> ListTypesAsync(ClaimsPrincipal user, ContentStudioAuthoringOptions? chatOptions = null)
    {
        // With no chat options, the configured remote options are used and must be enabled or the
        // call throws.
        var options = chatOptions ?? RequireEnabled();
        var schema = await BuildSchemaAsync(user, options);
        return schema.Types.Values
            .Where(type => ContentStudioAiAuthoringPolicy.IsRootAllowed(type, options))
            .Select(type =>
            {
                var result = new JsonObject { ["name"] = type.Name, ["displayName"] = type.DisplayName };
                // Creation needs the option, the type's creatable flag and the user's create
                // capability together.
                result["canCreate"] = options.AllowCreate && type.Flags.Creatable && type.Capabilities.CanCreate;
                result["canUpdate"] = options.AllowUpdate && type.Capabilities.CanEdit;
                result["capabilities"] = new JsonObject
                {
                    ["allowCreate"] = options.AllowCreate && type.Flags.Creatable && type.Capabilities.CanCreate,
                    ["allowUpdate"] = options.AllowUpdate && type.Capabilities.CanEdit,
                    ["allowRemoveBlocks"] = options.AllowRemoveBlocks,
                    ["allowSaveDraft"] = chatOptions is null && options is ContentStudioRemoteAuthoringOptions { AllowSaveDraft: true } && type.Capabilities.CanEdit,
                    ["allowPublish"] = false,
                    ["maxOperations"] = Math.Clamp(options.MaxOperations, 1, 50),
                    ["proposalExpiresInMinutes"] = 15,
                    ["previewExpiresInMinutes"] = 5,
                    ["proposalStorage"] = "tenant-process-memory",
                    ["proposalLostOnRestart"] = true
                };
                // These instructions mirror the target rules that ValidateProposalRequest and
                // ValidateVersionTag enforce.
                result["workflow"] = "Read schema-show before constructing operations. Use content-search for known routes and content-inspect for nested item IDs. For an update, pass only contentItemId and echo the exact versionTag string, including its quotes; set contentType to null. For creation, pass only contentType and set contentItemId/versionTag to null. Preview the validated proposal; no content is saved unless draft saving is explicitly enabled and requested. Publishing requires the human editor in Studio.";
                if (!string.IsNullOrWhiteSpace(type.Description))
                {
                    result["description"] = type.Description;
                }

                var blocks = DescribeBlockCatalog(type.Name, schema);
                if (blocks.Length > 0)
                {
                    result["blockCatalog"] = new JsonArray(blocks);
                }
                return result;
            })
            .ToArray();
    }

    public async Task<object> SearchAsync(ClaimsPrincipal user, string query,
        CancellationToken cancellationToken, ContentStudioAuthoringOptions? chatOptions = null)
    {
        var options = chatOptions ?? RequireEnabled();
        var schema = await BuildSchemaAsync(user, options);
        // Only listable, root-allowed types are searched; when none remain, an empty result is
        // returned without querying.
        var types = schema.Types.Values.Where(type => type.Flags.Listable && ContentStudioAiAuthoringPolicy.IsRootAllowed(type, options)).Select(type => type.Name).ToArray();
        if (types.Length == 0)
        {
            return new { items = Array.Empty<object>() };
        }

        // Queries the latest versions across all allowed types, title ascending, first page of 30;
        // the search text is cut to 200 characters and blank text is passed as null.
        var response = await listService.QueryAsync(user,
            new ContentStudioContentListQuery(
                Scope: "ALL",
                ContentTypes: types,
                ContentItemIds: [],
                ContainerContentItemId: null,
                Status: "LATEST",
                Search: string.IsNullOrWhiteSpace(query) ? null : query[..Math.Min(query.Length, 200)],
                null,
                null,
                "TITLE-ASC",
                1,
                30,
                false),
            cancellationToken);

        // A null response payload becomes a generic error object rather than an exception.
        return response.Response ?? (object)new { error = "Content is unavailable." };
    }

    public async Task<object> GetSchemaAsync(ClaimsPrincipal user, string[] names)
    {
        // Always uses the configured remote options, so it throws when remote authoring is
        // disabled.
        var schema = await BuildSchemaAsync(user, RequireEnabled());
        return DescribeSchema(names, schema);
    }

    public async Task<object> InspectAsync(ClaimsPrincipal user, string contentItemId)
    {
        var options = RequireEnabled();
        var schema = await BuildSchemaAsync(user, options);
        // The latest version is inspected, which is also what PrepareProposalAsync loads and
        // compares against.
        var item = await contentManager.GetAsync(contentItemId, VersionOptions.Latest) ??
            throw new ContentStudioAiException("Content not found.", "content_not_found");
        // Items outside the scoped schema, not allowed as roots, or not editable by the user are
        // all reported as the same forbidden error.
        if (!schema.Types.TryGetValue(item.ContentType, out var type) ||
            !ContentStudioAiAuthoringPolicy.IsRootAllowed(type, options) ||
            !await authorization.AuthorizeAsync(user, CommonPermissions.EditContent, item))
        {
            throw new ContentStudioAiException("You cannot inspect this content for editing.", "ai_content_forbidden");
        }

        // The projection supplies the versionTag that a later update proposal must echo exactly.
        var response = await projection.CreateResponseAsync(user, item);
        var autoroute = type.Parts.FirstOrDefault(part => part.DefinitionName == "AutoroutePart");
        string? path = null;
        if (autoroute is not null)
        {
            // The route path is read from the projected content under the Autoroute part's name; a
            // missing or non-string value leaves it null.
            path = ((JsonObject)response.ContentItem.Content)[autoroute.Name]?["Path"] is JsonValue value &&
                value.TryGetValue<string>(out var text)
                    ? text
                    : null;
        }

        return new
        {
            contentItemId = item.ContentItemId,
            contentType = item.ContentType,
            displayText = item.DisplayText,
            versionTag = response.VersionTag,
            path,
            isHomepage = response.IsHomepage,
            data = ContentStudioAiAuthoringPolicy.Project((JsonObject)item.Content, item.ContentType, schema.Types)
        };
    }

    public async Task<ContentStudioAiProposal> PrepareProposalAsync(ClaimsPrincipal user,
        ContentStudioRemoteProposalRequest request, CancellationToken cancellationToken)
    {
        // Cheap checks run first: enabled options, request shape, signed-in user and the store's
        // per-user attempt check, all before any schema or content work.
        var options = RequireEnabled();
        ValidateProposalRequest(request);
        var userId = GetUserId(user);
        store.CheckRemoteAttempt(userId);
        cancellationToken.ThrowIfCancellationRequested();
        // Marks the current request as a content preview before items are loaded or mutated.
        httpContextAccessor.HttpContext!.Features.Set(ContentPreviewFeature.Instance);

        var schema = await BuildSchemaAsync(user, options);
        // A present ContentItemId selects the latest stored version; an ID that resolves to
        // nothing throws not found.
        var authoritative = string.IsNullOrWhiteSpace(request.ContentItemId)
            ? null
            : await contentManager.GetAsync(request.ContentItemId, VersionOptions.Latest)
                ?? throw new ContentStudioAiException("Content not found.", "content_not_found");
        // For updates the stored item's type is used, since the request's contentType must be null
        // in that case.
        var typeName = authoritative?.ContentType ?? request.ContentType;
        if (!schema.Types.TryGetValue(typeName, out var type) || !ContentStudioAiAuthoringPolicy.IsRootAllowed(type, options))
        {
            throw new ContentStudioAiException("This content type is outside the allowed scope.", "ai_type_forbidden");
        }

        var isNew = authoritative is null;
        // New items need AllowCreate and a creatable type; updates need AllowUpdate.
        if (isNew ? !options.AllowCreate || !type.Flags.Creatable : !options.AllowUpdate)
        {
            throw new ContentStudioAiException("This operation is disabled.", "ai_operation_forbidden");
        }

        // Existing items are cloned so operations never touch the loaded instance; new items come
        // from NewAsync.
        var item = authoritative?.Clone() ?? await contentManager.NewAsync(typeName);
        if (!await authorization.AuthorizeAsync(user, CommonPermissions.EditContent, item))
        {
            throw new ContentStudioAiException("You cannot edit this content.", "ai_content_forbidden");
        }

        // The root type itself must carry ContentStudioPart, the same rule BuildSchemaAsync
        // applies to roots.
        var definition = await definitions.GetTypeDefinitionAsync(typeName);
        if (definition is null || !definition.Parts.Any(part => part.PartDefinition.Name == "ContentStudioPart"))
        {
            throw new ContentStudioAiException("This type is not enabled in Content Studio.", "ai_type_forbidden");
        }

        // Recomputing the tag from the authoritative item lets ValidateVersionTag detect edits
        // made since the caller inspected it.
        var versionTag = authoritative is null ? null : (await projection.CreateResponseAsync(user, authoritative)).VersionTag;
        ValidateVersionTag(request, isNew, versionTag);
        // Snapshots the content before operations so the proposal keeps both base and result.
        var baseContent = (JsonObject)((JsonObject)item.Content).DeepClone();
        // Operations without an ItemId, or that name the root item itself, are normalized to
        // ItemId null.
        var operations = request.Operations
            .Select(operation => string.IsNullOrWhiteSpace(operation.ItemId) || operation.ItemId == item.ContentItemId
                ? operation with { ItemId = null }
                : operation)
            .ToArray();
        // Apply mutates item.Content in place and returns the change list stored with the
        // proposal.
        var changes = ContentStudioAiAuthoringPolicy.Apply(
            (JsonObject)item.Content,
            typeName, operations, schema.Types, options);
        item = item.Clone();
        ContentStudioContentItemPolicy.ApplyEditableDisplayText(item, definition);
        // Throws with a 403 or 422 status when mutation preparation or validation fails, so
        // nothing is stored.
        await PrepareAndValidateAsync(item, authoritative, definition, user);
        cancellationToken.ThrowIfCancellationRequested();

        var proposal = new ContentStudioAiProposal(
            Id: Guid.NewGuid().ToString("N"),
            Title: item.DisplayText ?? typeName,
            Summary: request.Summary,
            ContentItemId: item.ContentItemId,
            ContentType: typeName,
            BaseVersionTag: versionTag,
            BaseContent: baseContent,
            Content: (JsonObject)((JsonObject)item.Content).DeepClone(),
            Changes: changes,
            ExpiresUtc: DateTimeOffset.UtcNow.AddMinutes(15));
        // The entry keeps user id, normalized operations, base content and schema revision;
        // FromRemote marks it for GetRemoteProposal.
        store.AddRemote(new StoredProposal(userId, proposal, operations, isNew, false, schema.DefinitionRevision) { OperationBaseContent = baseContent, FromRemote = true });
        return proposal;
    }

    /// <summary>
    /// Runs the Content Studio mutation preparation first, then the content manager's validators;
    /// either failure throws.
    /// </summary>
    private async Task PrepareAndValidateAsync(ContentItem item, ContentItem? authoritative, ContentTypeDefinition definition, ClaimsPrincipal user)
    {
        var mutation = await mutations.PrepareAsync(item, authoritative, definition, user);
        if (!mutation.Succeeded)
        {
            // Uses the mutation's detail when present, otherwise joins validation messages; the
            // status is 403 when marked forbidden, else 422.
            var message = mutation.Detail ?? string.Join(" ", mutation.Validation.Errors.Select(error => error.ErrorMessage));
            throw new ContentStudioAiException(message, mutation.Code ?? "ai_validation_failed",
                mutation.Forbidden ? 403 : 422);
        }

        var validation = await contentManager.ValidateAsync(item);
        if (!validation.Succeeded)
        {
            throw new ContentStudioAiException(string.Join(" ", validation.Errors.Select(error => error.ErrorMessage)), "ai_validation_failed", 422);
        }
    }

    /// <summary>
    /// New items skip this. Updates must send a tag (428 otherwise) that equals the current tag
    /// exactly, quotes included, or they fail with 412.
    /// </summary>
    private static void ValidateVersionTag(ContentStudioRemoteProposalRequest request, bool isNew, string? versionTag)
    {
        if (!isNew && string.IsNullOrWhiteSpace(request.VersionTag))
        {
            throw new ContentStudioAiException("Inspect the current item before proposing an update.", "version_tag_required", 428);
        }

        if (!isNew && request.VersionTag != versionTag)
        {
            throw new ContentStudioAiException("This content changed. Inspect it again.", "version_conflict", 412);
        }
    }

    private static void ValidateProposalRequest(ContentStudioRemoteProposalRequest request)
    {
        // A target given as empty or whitespace fails here, before the exactly-one check; for
        // example, contentItemId "  " is rejected as invalid rather than treated as absent.
        if ((request.ContentItemId is not null && string.IsNullOrWhiteSpace(request.ContentItemId)) ||
            (request.ContentType is not null && string.IsNullOrWhiteSpace(request.ContentType)))
        {
            throw new ContentStudioAiException("The unused target must be null, and the selected contentItemId or contentType must be nonempty.",
                "ai_target_invalid");
        }

        // The summary must be non-blank and at most 1500 characters, and the operation array must
        // be non-empty.
        if (request.Operations is not { Length: > 0 } || string.IsNullOrWhiteSpace(request.Summary) || request.Summary.Length > 1500)
        {
            throw new ContentStudioAiException("Provide a short summary and at least one content operation.", "ai_request_invalid");
        }

        for (var index = 0; index < request.Operations.Length; index++)
        {
            if (request.Operations[index] is null)
            {
                throw new ContentStudioAiException($"operations[{index}] must be a content operation object.", "ai_request_invalid");
            }
        }

        // Both targets null, or both set, fail; exactly one must select either update or creation.
        if ((request.ContentItemId is null) == (request.ContentType is null))
        {
            throw new ContentStudioAiException("Provide exactly one of contentItemId (existing item; contentType=null) or contentType (new item; contentItemId=null).",
                "ai_target_invalid");
        }

        // Creation must not carry a versionTag, since there is no base version to compare.
        if (request.ContentItemId is null && request.VersionTag is not null)
        {
            throw new ContentStudioAiException("Set versionTag to null when creating a new content item.", "ai_target_invalid");
        }
    }

    public ContentStudioAiProposal GetRemoteProposal(ClaimsPrincipal user, string id)
    {
        RequireEnabled();
        // Lookup is by id and the caller's user id; proposals not created through the remote path
        // are reported as not found with status 404.
        var proposal = store.Get(id, GetUserId(user));
        if (!proposal.FromRemote)
        {
            throw new ContentStudioAiException("Remote proposal not found.", "remote_proposal_not_found", 404);
        }

        return proposal.Proposal;
    }

    /// <summary>
    /// Used by remote-only entry points; disabled options raise a 403.
    /// </summary>
    private ContentStudioRemoteAuthoringOptions RequireEnabled()
    {
        var options = Options;
        return options.Enabled
            ? options
            : throw new ContentStudioAiException("Remote authoring is disabled for this workspace.", "remote_authoring_disabled", 403);
    }

    /// <summary>
    /// The NameIdentifier claim keys proposals and attempts in the store; without it the call fails
    /// with 401.
    /// </summary>
    private static string GetUserId(ClaimsPrincipal user) =>
        user.FindFirstValue(ClaimTypes.NameIdentifier)
        ?? throw new ContentStudioAiException("Sign in to use authoring tools.", "ai_sign_in_required", 401);
}
