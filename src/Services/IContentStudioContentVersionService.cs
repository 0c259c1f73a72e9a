/*
 * Loads an item for a change, given an optional expected version tag.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal interface IContentStudioContentVersionService
{
    Task<ContentStudioMutationVersionResult> GetForMutationAsync(string contentItemId, string? expectedVersionTag);
}
