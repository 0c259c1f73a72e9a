using System.Text.Json;
using System.Text.Json.Nodes;
using CrestApps.Core.Templates;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using Microsoft.OpenApi;
using OrchardCore.ContentManagement;
using YesSql;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

/// <summary>Owns the canonical remote editing wire contract and OpenAPI shape.</summary>
internal static partial class ContentStudioRemoteAuthoringContract
{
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
