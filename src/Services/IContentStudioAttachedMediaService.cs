/*
 * Attached media handling: a temporary upload folder, a path test, and finalizing an item's media
 * against its type and an optional authoritative copy.
 */
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioAttachedMediaService
{
    string GetTempUploadFolder();
    bool IsAttachedMediaPath(string path);
    Task<AttachedMediaProcessingResult> FinalizeAsync(ContentItem contentItem, ContentTypeDefinition contentTypeDefinition, ContentItem? authoritativeContentItem);
}
