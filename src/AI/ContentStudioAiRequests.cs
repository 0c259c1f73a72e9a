/*
 * Immutable records carry an AI chat exchange about one content item: a request holds the user's
 * message, prior history, the item's identity, version tag and JSON content, plus optional
 * proposal data, and a response pairs a reply with a proposal.
 */
using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

public sealed record ContentStudioAiHistoryMessage(string Role, string Text);

public sealed record ContentStudioAiContext(
    string ContentItemId,
    string ContentType,
    string VersionTag,
    JsonObject Content);

public sealed record ContentStudioAiProposalState(string ProposalId, string State);

/// <summary>
/// ProposalId and ProposalStates default to null, so a request may omit both.
/// </summary>
public sealed record ContentStudioAiChatRequest(
    string Message,
    IReadOnlyList<ContentStudioAiHistoryMessage> History,
    ContentStudioAiContext Context,
    string? ProposalId = null,
    IReadOnlyList<ContentStudioAiProposalState>? ProposalStates = null);

public sealed record ContentStudioAiChatResponse(string Message, ContentStudioAiProposal Proposal);

/// <summary>
/// Before and After are nullable JSON nodes, so either side of a change at Path may hold no value.
/// </summary>
public sealed record ContentStudioAiChange(
    string Description,
    string Path,
    JsonNode? Before,
    JsonNode? After);
