/*
 * Records that locate a field within a part of a content type under a given scope, and wrap that
 * lookup as a result with a failure reason.
 */
using OrchardCore.ContentManagement.Metadata.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed record ContentStudioFieldContext(
    ContentTypeDefinition ContentType,
    ContentTypePartDefinition Part,
    ContentPartFieldDefinition Field,
    ContentStudioFieldScope Scope);

public sealed record ContentStudioFieldContextResult(
    ContentStudioFieldContext? Context,
    ContentStudioFieldContextFailure Failure = ContentStudioFieldContextFailure.None)
{
    /// <summary>
    /// Succeeded depends only on Context being non-null; Failure is not consulted.
    /// </summary>
    public bool Succeeded => Context is not null;
}
