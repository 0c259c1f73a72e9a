/*
 * Declares the proposal request as an immutable positional record; the property: target puts each
 * Description attribute on the generated property, carrying the create-or-update rules to schema
 * readers.
 */
using System.ComponentModel;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

/// <summary>
/// Nothing in the record enforces those rules: all three target properties are nullable, so any
/// combination constructs.
/// </summary>
public sealed record ContentStudioRemoteProposalRequest(
    [property: Description("Existing content item ID, or null for creation. Provide exactly one of contentItemId and contentType; set the other to null.")] string? ContentItemId,
    [property: Description("Exact root content type from types-list for creation, or null for an existing item. Provide exactly one of contentItemId and contentType.")] string? ContentType,
    [property: Description("For an update, echo the exact versionTag string from content-inspect, including its quotes. Null for creation.")] string? VersionTag,
    [property: Description("Short description of the requested change, at most 1500 characters.")] string Summary,
    [property: Description("One complete atomic set of content operations. Supply 1..maxOperations entries, using the limit from types-list capabilities and exact schema-show shapes.")] ContentStudioAiOperation[] Operations);
