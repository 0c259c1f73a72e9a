/*
 * Contract that resolves a field's context for a user from the content type, part definition,
 * field name and expected field type.
 */
using System.Security.Claims;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioFieldContextResolver
{
    Task<ContentStudioFieldContextResult> ResolveAsync(
        ClaimsPrincipal user,
        string contentType,
        string partDefinitionName,
        string fieldName,
        string expectedFieldType);
}
