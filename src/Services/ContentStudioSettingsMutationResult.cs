/*
 * Outcome of a settings mutation: a value of reference type T, plus an optional failure, code,
 * detail and validation.
 */
using OrchardCore.ContentManagement.Handlers;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed record ContentStudioSettingsMutationResult<T>(
    T? Value,
    ContentStudioSettingsMutationFailure Failure = ContentStudioSettingsMutationFailure.None,
    string? Code = null,
    string? Detail = null,
    ContentValidateResult? Validation = null)
    where T : class
{
    /// <summary>
    /// Success is read from Failure alone, so Failure None with a null Value still counts as
    /// succeeded.
    /// </summary>
    public bool Succeeded => Failure == ContentStudioSettingsMutationFailure.None;
}
