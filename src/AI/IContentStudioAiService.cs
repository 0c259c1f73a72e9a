/*
 * Declares the assistant contract that the Content Studio API calls. Every operation takes the
 * calling ClaimsPrincipal, and every proposal operation names its proposal by a string id. A chat
 * turn returns a chat response. Accept, remote draft save and publish all return the same accept
 * response type.
 */
using System.Security.Claims;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

/// <summary>
/// The Content Studio assistant: chat turns with authoring tools and the proposals they prepare.
/// </summary>
public interface IContentStudioAiService
{
    ContentStudioAIOptions Options { get; }

    bool IsConfigured { get; }

    string Model { get; }

    Task<ContentStudioAiChatResponse> ChatAsync(
        ClaimsPrincipal user,
        ContentStudioAiChatRequest request,
        CancellationToken cancellationToken);

    Task<ContentStudioAiAcceptResponse> AcceptAsync(
        ClaimsPrincipal user,
        string id,
        string mode,
        CancellationToken cancellationToken);

    Task<ContentStudioAiAcceptResponse> SaveRemoteDraftAsync(
        ClaimsPrincipal user,
        string id,
        CancellationToken cancellationToken);

    Task<ContentStudioAiPreview> PreviewAsync(
        ClaimsPrincipal user,
        string id,
        CancellationToken cancellationToken);

    /// <summary>
    /// The result is nullable, so callers must handle the case where no proposal comes back for the
    /// id.
    /// </summary>
    Task<ContentStudioAiProposal?> GetProposalAsync(
        ClaimsPrincipal user,
        string id,
        CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the other proposal operations, this one is synchronous and takes no cancellation
    /// token.
    /// </summary>
    bool IsRemoteProposal(ClaimsPrincipal user, string id);

    Task<ContentStudioAiAcceptResponse> PublishAsync(
        ClaimsPrincipal user,
        string id,
        CancellationToken cancellationToken);
}
