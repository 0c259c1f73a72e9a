using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Feedback;

/// <summary>The body of <c>POST feedback</c>: a message and, optionally, where in the Studio it was written.</summary>
public sealed record SubmitFeedbackRequest(
    string? Message,
    string? Route = null,
    string? ContentItemId = null,
    string? ContentItemVersionId = null,
    string? ContentType = null,
    JsonNode? Context = null,
    string? Screenshot = null);

/// <summary>The answer to a stored submission.</summary>
public sealed record SubmitFeedbackResponse(string Reference);
