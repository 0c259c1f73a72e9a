/*
 * Provides the shared route prefix and response helpers for the Content Studio API controllers.
 * ContentItemResult writes a content item as JSON using the document serializer settings, with an
 * ETag from its version tag and a no-store cache header. ValidationProblem turns content
 * validation errors into a 422 ValidationProblemDetails keyed by JSON Pointer paths under
 * /content, and StudioProblem builds a problem response that carries a machine-readable code
 * extension.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using OrchardCore.ContentManagement.Handlers;
using Microsoft.Extensions.Options;
using OrchardCore.Json;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

public abstract class ContentStudioApiControllerBase : Controller
{
    public const string RoutePrefix = "api/content-studio/v1";
    protected IActionResult ContentItemResult(
        Models.ContentItemResponse response,
        IOptions<DocumentJsonSerializerOptions> documentJsonOptions,
        int statusCode = StatusCodes.Status200OK)
    {
        Response.Headers.ETag = response.VersionTag;
        Response.Headers.CacheControl = "private, no-store";
        return new JsonResult(response, documentJsonOptions.Value.SerializerOptions) { StatusCode = statusCode };
    }

    protected IActionResult ValidationProblem(ContentValidateResult validation)
    {
        // Each error expands to one entry per member name, or to a single entry with an empty
        // member, and entries are then grouped by pointer with duplicate messages removed. For
        // example, two identical messages on Title plus one unnamed error give /content/Title with
        // one message and /content with one.
        var errors = validation.Errors
            .SelectMany(static error =>
                error.MemberNames?.Any() == true
                    ? error.MemberNames.Select(member => (Member: member, Message: error.ErrorMessage ?? string.Empty))
                    : [(Member: string.Empty, Message: error.ErrorMessage ?? string.Empty)])
            .Select(static error => (Member: ToValidationPointer(error.Member), error.Message))
            .GroupBy(static error => error.Member, StringComparer.Ordinal)
            .ToDictionary(
                static group => group.Key,
                static group => group
                    .Select(static error => error.Message)
                    .Distinct()
                    .ToArray(),
                StringComparer.Ordinal);

        var problem = new ValidationProblemDetails(errors)
        {
            Status = StatusCodes.Status422UnprocessableEntity,
            Title = "Content validation failed",
            Extensions = { ["code"] = "content_validation_failed" },
        };

        return UnprocessableEntity(problem);
    }

    protected ObjectResult StudioProblem(int statusCode, string title, string code, string? detail = null)
    {
        // Falls back to a plain ProblemDetails when no factory is available.
        var problem = ProblemDetailsFactory?.CreateProblemDetails(
            HttpContext,
            statusCode: statusCode,
            title: title,
            detail: detail) ?? new ProblemDetails
        {
            Status = statusCode,
            Title = title,
            Detail = detail,
        };
        problem.Extensions["code"] = code;

        return new ObjectResult(problem) { StatusCode = problem.Status };
    }

    /// <summary>
    /// Converts a member path to a pointer; for example, Parts[0].Title becomes Parts.0.Title, then
    /// /content/Parts/0/Title. Blank names map to /content, and names that already start with /
    /// pass through unchanged.
    /// </summary>
    private static string ToValidationPointer(string? memberName)
    {
        if (string.IsNullOrWhiteSpace(memberName))
        {
            return "/content";
        }

        if (memberName.StartsWith('/'))
        {
            return memberName;
        }

        var segments = memberName
            .Replace("[", ".", StringComparison.Ordinal)
            .Replace("]", string.Empty, StringComparison.Ordinal)
            .Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(EscapePointerSegment);
        return "/content/" + string.Join('/', segments);
    }

    /// <summary>
    /// Escapes per RFC 6901 and replaces ~ before /, so the ~ introduced by ~1 is not escaped
    /// again.
    /// </summary>
    private static string EscapePointerSegment(string segment) =>
        segment.Replace("~", "~0", StringComparison.Ordinal)
            .Replace("/", "~1", StringComparison.Ordinal);
}
