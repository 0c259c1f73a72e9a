/*
 * Reasons a content list query can fail. None is the zero default.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public enum ContentStudioContentListFailure
{
    None,
    ContentTypeNotFound,
    Forbidden,
    InvalidCollection,
}
