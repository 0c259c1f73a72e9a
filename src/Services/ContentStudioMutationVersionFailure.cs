/*
 * Reasons loading a version before a change can fail. None is the zero default.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public enum ContentStudioMutationVersionFailure
{
    None,
    NotFound,
    VersionTagRequired,
    VersionConflict,
}
