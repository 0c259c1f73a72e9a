/*
 * Outcomes a content command can report. None is the enum's zero default.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public enum ContentStudioContentCommandFailure
{
    None,
    NoContent,
    NotFound,
    Forbidden,
    Validation,
    VersionConflict,
    VersionTagRequired,
    InvalidRequest,
    Conflict,
    UnprocessableEntity,
}
