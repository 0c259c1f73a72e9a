using System.Text.Json;
using System.Text.Json.Nodes;
using CrestApps.Core.Templates;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using Microsoft.OpenApi;
using OrchardCore.ContentManagement;
using YesSql;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

/// <summary>Owns the canonical remote editing wire contract and OpenAPI shape.</summary>
internal static class ContentStudioRemoteAuthoringContract
{
    /// <summary>
    /// OpenAPI cannot express a per-operation kind-specific value type. Keep the
    /// safe v1 operation shape open and rely on the root description, runtime
    /// validation, and raw MCP preservation for exact authoring JSON.
    /// </summary>
    public static void ApplyProposalRequestSchema(OpenApiOperation operation)
    {
        const string description =
            "One JSON object. Create: null contentItemId, versionTag, and contentItemVersionId with a creatable contentType. Update: the exact contentItemId, opaque versionTag, and contentItemVersionId from content-inspect, with null contentType. setTitle.value is a string. setField requires exact part and field names and a JSON object using schema-show value keys. addBlock requires the exact writable BagPart name in part and a creatable allowed-child contentType; value is an object keyed by exact child part names, with object values. moveBlock/removeBlock use nested itemId; do not use targetPart. Do not guess or omit exact names.";
        var bodySchema = operation.RequestBody?.Content?["application/json"]?.Schema as OpenApiSchema;
        if (bodySchema is null)
        {
            return;
        }

        bodySchema.Description = description;
        if (bodySchema.Properties?.TryGetValue("operations", out var operations) == true)
        {
            operations.Description = description;
        }
    }

    public static ContentStudioRemoteChangePreview CreateChangePreview(ContentStudioAiChange change)
    {
        ArgumentNullException.ThrowIfNull(change);

        var description = ContentStudioRemoteAuthoringPreview.Sanitize(change.Description);
        var path = ContentStudioRemoteAuthoringPreview.Sanitize(change.Path);
        var before = ContentStudioRemoteAuthoringPreview.Bound(ContentStudioRemoteAuthoringPreview.Sanitize(change.Before));
        var after = ContentStudioRemoteAuthoringPreview.Bound(ContentStudioRemoteAuthoringPreview.Sanitize(change.After));

        return new(
            description.Value,
            description.Truncated,
            path.Value,
            path.Truncated,
            before.Value,
            before.Truncated,
            after.Value,
            after.Truncated);
    }
}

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
