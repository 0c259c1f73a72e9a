/*
 * Contract that builds the schema response for a given user asynchronously.
 */
using System.Security.Claims;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public interface IContentStudioSchemaService
{
    Task<SchemaResponse> BuildAsync(ClaimsPrincipal user);
}
