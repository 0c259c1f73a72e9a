/*
 * Carries an authoring failure with a machine-readable code, an HTTP status and a list of
 * per-operation errors. The primary constructor holds every value, and the shorter constructors
 * chain into it, filling in the "ai_content_invalid" code and status 422 for anything they leave
 * out.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

public sealed class ContentStudioAiException(
    string message,
    string code,
    int statusCode = StatusCodes.Status422UnprocessableEntity,
    IReadOnlyList<ContentStudioAiOperationError>? errors = null,
    Exception? innerException = null) : Exception(message, innerException)
{
    private const string DefaultCode = "ai_content_invalid";

    public ContentStudioAiException() : this("The authoring request could not be completed.")
    {
    }

    public ContentStudioAiException(string message)
        : this(message, DefaultCode, StatusCodes.Status422UnprocessableEntity, null, null)
    {
    }

    public ContentStudioAiException(string message, Exception? innerException)
        : this(message, DefaultCode, StatusCodes.Status422UnprocessableEntity, null, innerException)
    {
    }

    public ContentStudioAiException(string message, IReadOnlyList<ContentStudioAiOperationError>? errors)
        : this(message, DefaultCode, StatusCodes.Status422UnprocessableEntity, errors, null)
    {
    }

    /// <summary>
    /// Lets the caller pick another status while keeping the default code.
    /// </summary>
    public ContentStudioAiException(string message, int statusCode)
        : this(message, DefaultCode, statusCode, null, null)
    {
    }

    public string Code { get; } = code;
    public int StatusCode { get; } = statusCode;
    /// <summary>
    /// A null list becomes an empty one, so Errors can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<ContentStudioAiOperationError> Errors { get; } = errors ?? [];
}
