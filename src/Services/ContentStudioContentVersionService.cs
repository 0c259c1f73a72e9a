/*
 * Loads the latest version of a content item for a mutation and checks it against the caller's
 * version tag, which acts as an optimistic concurrency check. The item is returned only when the
 * tag matches exactly. Otherwise the result carries a failure reason, plus the current tag when
 * there is a conflict.
 */
using OrchardCore.ContentManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal sealed class ContentStudioContentVersionService(IContentManager contentManager)
    : IContentStudioContentVersionService
{
    public async Task<ContentStudioMutationVersionResult> GetForMutationAsync(
        string contentItemId,
        string expectedVersionTag)
    {
        var contentItem = await contentManager.GetAsync(contentItemId, VersionOptions.Latest);
        if (contentItem == null)
        {
            return new ContentStudioMutationVersionResult(null, ContentStudioMutationVersionFailure.NotFound);
        }
        // The tag is checked after the lookup, so a missing item reports NotFound even when no tag
        // was sent.
        if (string.IsNullOrWhiteSpace(expectedVersionTag))
        {
            return new ContentStudioMutationVersionResult(
                null,
                ContentStudioMutationVersionFailure.VersionTagRequired);
        }

        var hasPublished = await contentManager.HasPublishedVersionAsync(contentItem);
        // The current tag is built from the latest version and whether a published version exists,
        // then quoted so it has the same form the caller is expected to send.
        var currentVersion = ContentStudioContentItemPolicy.QuoteVersionTag(
            ContentStudioContentItemPolicy.CreateRevision(contentItem, hasPublished));
        // The comparison is ordinal, so the quoting and case must match exactly; on a conflict the
        // current tag is returned so the caller can report it.
        return string.Equals(expectedVersionTag, currentVersion, StringComparison.Ordinal)
            ? new ContentStudioMutationVersionResult(contentItem, ContentStudioMutationVersionFailure.None)
            : new ContentStudioMutationVersionResult(
                null,
                ContentStudioMutationVersionFailure.VersionConflict,
                currentVersion);
    }
}
