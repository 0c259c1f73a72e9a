/*
 * Pairs a list container item with its type definition and list settings. It answers whether a
 * given content type may be placed inside that container.
 */
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.Lists.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed record ContentStudioCollectionContext(
    ContentItem Container,
    ContentTypeDefinition Definition,
    ListPartSettings Settings)
{
    /// <summary>
    /// Matching is ordinal and case-sensitive. When ContainedContentTypes is null the result is
    /// false, so no type is allowed.
    /// </summary>
    public bool Allows(string contentType) => Settings.ContainedContentTypes
        ?.Contains(contentType, StringComparer.Ordinal) is true;
}
