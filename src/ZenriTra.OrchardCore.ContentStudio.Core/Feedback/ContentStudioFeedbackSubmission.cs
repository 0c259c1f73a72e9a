using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Core.Feedback;

/// <summary>One piece of feedback from a signed-in Studio user, with where it was sent from.</summary>
public sealed class ContentStudioFeedbackSubmission
{
    public string Tenant { get; init; } = string.Empty;
    public string? UserId { get; init; }
    public string? UserName { get; init; }
    public DateTime SubmittedUtc { get; init; }
    public string StudioVersion { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string? Route { get; init; }
    public string? ContentItemId { get; init; }
    public string? ContentItemVersionId { get; init; }
    public string? ContentType { get; init; }
    public JsonObject? Context { get; init; }

    /// <summary>An image as a base64 data URL.</summary>
    public string? Screenshot { get; init; }
}
