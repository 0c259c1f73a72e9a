/*
 * Records returned by content mutation services: the outcome of a version lookup, and a field
 * editor descriptor paired with its extension descriptor.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

/// <summary>
/// Failure defaults to None and CurrentVersionTag to null, so a caller giving only an item gets
/// Failure None and no tag.
/// </summary>
public sealed record ContentStudioMutationVersionResult(
    global::OrchardCore.ContentManagement.ContentItem? ContentItem,
    ContentStudioMutationVersionFailure Failure = ContentStudioMutationVersionFailure.None,
    string? CurrentVersionTag = null);

public sealed record ResolvedContentStudioFieldEditor(
    ZenriTra.OrchardCore.ContentStudio.Core.Extensions.ContentStudioExtensionDescriptor Extension,
    ZenriTra.OrchardCore.ContentStudio.Core.Extensions.ContentStudioFieldEditorDescriptor Editor);
