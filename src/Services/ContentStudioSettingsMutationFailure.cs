/*
 * Reasons a settings change can fail: permission, lookup, version tag, conflict or validation.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public enum ContentStudioSettingsMutationFailure
{
    None,
    Forbidden,
    NotFound,
    VersionTagRequired,
    VersionConflict,
    InvalidRequest,
    Conflict,
    Mutation,
    Validation,
}
