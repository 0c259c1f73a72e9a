using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

/// <summary>
/// Sanitized summary of one proposed change.
/// </summary>
internal sealed record ContentStudioRemoteChangePreview(
    string Description,
    bool DescriptionTruncated,
    string Path,
    bool PathTruncated,
    JsonNode? Before,
    bool BeforeTruncated,
    JsonNode? After,
    bool AfterTruncated);
