/*
 * Prepares a content item for a change against its type definition and user, given an optional
 * authoritative copy, and returns a mutation result.
 */
using System.Security.Claims;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioContentMutationService
{
    Task<ContentStudioContentMutationResult> PrepareAsync(
        ContentItem contentItem,
        ContentItem? authoritativeContentItem,
        ContentTypeDefinition contentTypeDefinition,
        ClaimsPrincipal user);
}
