/*
 * Decides whether a container content item can serve as a navigation collection for the current
 * user, and attaches new content items to such a container. ResolveAsync returns a context only if
 * every check passes: the latest version exists, the user may edit it, its type has a ListPart
 * that allows at least one contained type, and the type's ContentStudioPart editor model marks the
 * collection as navigation. AttachAsync takes that context, so it relies on a successful
 * ResolveAsync call first.
 */
using System.Security.Claims;
using System.Text.Json;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.Contents;
using OrchardCore.Lists.Models;
using OrchardCore.Lists.Services;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal sealed class ContentStudioCollectionService : IContentStudioCollectionService
{
    private readonly IContentDefinitionManager _contentDefinitionManager;
    private readonly IContentManager _contentManager;
    private readonly IContentStudioContentAuthorizationService _contentAuthorizationService;
    private readonly IContainerService _containerService;

    public ContentStudioCollectionService(
        IContentDefinitionManager contentDefinitionManager,
        IContentManager contentManager,
        IContentStudioContentAuthorizationService contentAuthorizationService,
        IContainerService containerService)
    {
        _contentDefinitionManager = contentDefinitionManager;
        _contentManager = contentManager;
        _contentAuthorizationService = contentAuthorizationService;
        _containerService = containerService;
    }

    /// <summary>
    /// Every failed check returns null rather than throwing, so callers cannot tell which check
    /// failed.
    /// </summary>
    public async Task<ContentStudioCollectionContext?> ResolveAsync(ClaimsPrincipal user, string containerContentItemId)
    {
        // VersionOptions.Latest also finds containers that only exist as drafts.
        var container = await _contentManager.GetAsync(containerContentItemId, VersionOptions.Latest);
        if (container == null || !await _contentAuthorizationService.AuthorizeAsync(user, CommonPermissions.EditContent, container))
        {
            return null;
        }

        var definition = await _contentDefinitionManager.GetTypeDefinitionAsync(container.ContentType);
        // The part is matched by its definition name with ordinal comparison, so the case must
        // match exactly.
        var listPart = definition?.Parts.FirstOrDefault(part => string.Equals(part.PartDefinition.Name, "ListPart", StringComparison.Ordinal));

        if (definition == null || listPart == null || !IsNavigationCollection(definition))
        {
            return null;
        }

        var settings = listPart.GetSettings<ListPartSettings>();
        // A null ContainedContentTypes and an empty one both give null.
        return settings.ContainedContentTypes is { Length: > 0 }
            ? new ContentStudioCollectionContext(container, definition, settings)
            : null;
    }

    public async Task AttachAsync(ContentItem contentItem, ContentStudioCollectionContext context)
    {
        // With ordering enabled, the container service supplies the next order number for this
        // container; otherwise every attached item gets order 0.
        var order = context.Settings.EnableOrdering
            ? await _containerService.GetNextOrderNumberAsync(context.Container.ContentItemId)
            : 0;

        // Points the item's ContainedPart at the container's id and type and stores the chosen
        // order.
        contentItem.Alter<ContainedPart>(part =>
        {
            part.ListContentItemId = context.Container.ContentItemId;
            part.ListContentType = context.Container.ContentType;
            part.Order = order;
        });
    }

    /// <summary>
    /// Parses the EditorModel JSON from ContentStudioPart settings. For example,
    /// {"collection":{"navigation":true}} returns true, but a string "true" or a missing
    /// "collection" object returns false.
    /// </summary>
    private static bool IsNavigationCollection(ContentTypeDefinition definition)
    {
        var part = definition.Parts.FirstOrDefault(part => string.Equals(part.PartDefinition.Name, "ContentStudioPart", StringComparison.Ordinal));
        var editorModel = part?.GetSettings<ContentStudioPartSettings>().EditorModel;
        if (string.IsNullOrWhiteSpace(editorModel))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(editorModel);
            return document.RootElement.TryGetProperty("collection", out var collection)
                && collection.ValueKind == JsonValueKind.Object
                && collection.TryGetProperty("navigation", out var navigation)
                && navigation.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            // Malformed editor model JSON counts as "not a navigation collection" instead of
            // failing the request.
            return false;
        }
    }
}
