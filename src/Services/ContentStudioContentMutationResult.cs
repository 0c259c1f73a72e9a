/*
 * Outcome of a content mutation that always carries the validation result, together with a
 * success, failure or forbidden status.
 */
using OrchardCore.ContentManagement.Handlers;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed record ContentStudioContentMutationResult(
    bool Succeeded,
    ContentValidateResult Validation,
    bool Forbidden = false,
    string? Code = null,
    string? Detail = null)
{
    /// <summary>
    /// Success leaves Forbidden false and Code and Detail null.
    /// </summary>
    public static ContentStudioContentMutationResult Success(ContentValidateResult validation)
        => new(true, validation);

    public static ContentStudioContentMutationResult Failure(
        ContentValidateResult validation,
        string code,
        string detail)
        => new(false, validation, false, code, detail);

    /// <summary>
    /// Forbid is the only factory here that sets Forbidden true, and it uses the fixed code
    /// contained_content_forbidden; Failure keeps Forbidden false and takes the code from the
    /// caller.
    /// </summary>
    public static ContentStudioContentMutationResult Forbid(ContentValidateResult validation, string detail)
        => new(false, validation, true, "contained_content_forbidden", detail);
}
