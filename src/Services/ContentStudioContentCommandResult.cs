/*
 * Carries a content command's outcome: the item, or a failure kind with title, code, detail and
 * validation, plus version tag and flags; every member has a default.
 */
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Handlers;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed record ContentStudioContentCommandResult(
    ContentItem ContentItem = null,
    ContentStudioContentCommandFailure Failure = ContentStudioContentCommandFailure.None,
    string Title = null,
    string Code = null,
    string Detail = null,
    ContentValidateResult Validation = null,
    string CurrentVersionTag = null,
    bool Created = false,
    bool? IsHomepage = null);
