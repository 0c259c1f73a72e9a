/*
 * Looks up one field of a content type's definition for a user allowed to edit it, and returns
 * either the matched context or a single failure reason. The type is fetched first. Its scope,
 * custom settings or ordinary content, is chosen from the definition and passed to the
 * authorization check. Only after that check succeeds are the part and field searched by exact,
 * case-sensitive name.
 */
using System.Security.Claims;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal sealed class ContentStudioFieldContextResolver : IContentStudioFieldContextResolver
{
    private readonly global::OrchardCore.ContentManagement.Metadata.IContentDefinitionManager _contentDefinitionManager;
    private readonly IContentStudioContentAuthorizationService _contentAuthorizationService;

    public ContentStudioFieldContextResolver(
        global::OrchardCore.ContentManagement.Metadata.IContentDefinitionManager contentDefinitionManager,
        IContentStudioContentAuthorizationService contentAuthorizationService)
    {
        _contentDefinitionManager = contentDefinitionManager;
        _contentAuthorizationService = contentAuthorizationService;
    }

    public async Task<ContentStudioFieldContextResult> ResolveAsync(
        ClaimsPrincipal user,
        string contentType,
        string partDefinitionName,
        string fieldName,
        string expectedFieldType)
    {
        ArgumentNullException.ThrowIfNull(user);

        var contentTypeDefinition = await _contentDefinitionManager.GetTypeDefinitionAsync(contentType);
        if (contentTypeDefinition is null)
        {
            return new ContentStudioFieldContextResult(null, ContentStudioFieldContextFailure.ContentTypeNotFound);
        }

        var fieldScope = ContentStudioContentTypeClassification.IsCustomSettings(contentTypeDefinition)
            ? ContentStudioFieldScope.CustomSettingsDefinition
            : ContentStudioFieldScope.ContentDefinition;
        // Authorization runs before the part and field are searched, so a user without rights gets
        // Forbidden whether or not the requested field exists.
        if (!await _contentAuthorizationService.CanEditFieldsAsync(user, contentTypeDefinition, fieldScope))
        {
            return new ContentStudioFieldContextResult(null, ContentStudioFieldContextFailure.Forbidden);
        }

        var part = contentTypeDefinition.Parts.FirstOrDefault(candidate =>
            string.Equals(candidate.PartDefinition.Name, partDefinitionName, StringComparison.Ordinal));
        // A field matches only when both its name and its field type name equal the requested
        // values. A field with the right name but another type yields FieldNotFound, as does a
        // missing part.
        var field = part?.PartDefinition.Fields.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, fieldName, StringComparison.Ordinal)
            && string.Equals(candidate.FieldDefinition.Name, expectedFieldType, StringComparison.Ordinal));
        // part is non-null whenever field is, because field can only be found through part.
        return field is null
            ? new ContentStudioFieldContextResult(null, ContentStudioFieldContextFailure.FieldNotFound)
            : new ContentStudioFieldContextResult(
                new ContentStudioFieldContext(contentTypeDefinition, part!, field, fieldScope),
                ContentStudioFieldContextFailure.None);
    }
}
