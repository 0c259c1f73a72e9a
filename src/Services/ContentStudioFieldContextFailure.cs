/*
 * Reasons resolving a field's context can fail. None is the zero default.
 */
namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public enum ContentStudioFieldContextFailure
{
    None,
    ContentTypeNotFound,
    Forbidden,
    FieldNotFound,
}
