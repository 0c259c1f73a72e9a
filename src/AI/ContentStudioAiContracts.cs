/*
 * Records for an AI-suggested edit to one content item, a request to accept it in a given mode,
 * and the result of accepting it.
 */
using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

public sealed record ContentStudioAiProposal(
    string Id,
    string Title,
    string Summary,
    string ContentItemId,
    string ContentType,
    string BaseVersionTag,
    JsonObject BaseContent,
    JsonObject Content,
    IReadOnlyList<ContentStudioAiChange> Changes,
    DateTimeOffset ExpiresUtc);

public sealed record ContentStudioAiAcceptRequest(string Mode);

/// <summary>
/// Published defaults to false, so a result that only reports a save can leave it out.
/// </summary>
public sealed record ContentStudioAiAcceptResponse(
    string ContentItemId,
    string ContentType,
    JsonObject Content,
    string VersionTag,
    bool Saved,
    bool Published = false);
