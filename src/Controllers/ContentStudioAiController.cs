/*
 * Exposes the content authoring assistant over HTTP: one endpoint reports configuration and
 * per-user capability flags, and the others forward chat, proposal review, preview and publish
 * calls to IContentStudioAiService. Every action except config runs through ExecuteAsync, which
 * returns the service result as 200 OK and turns failures into problem responses after cancelling
 * the YesSql session. Accept, GetProposal and Preview first check a proposal permission chosen per
 * proposal, while Chat and Publish rely on the UseContentStudioAI policy attribute. Preview also
 * caches the draft under the caller's user id and returns a URL built from the cache token.
 */
using System.Security.Claims;
using ZenriTra.OrchardCore.ContentStudio.Api.AI;
using ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using ZenriTra.OrchardCore.ContentStudio.Core.Permissions;
using OrchardCore.Environment.Shell.Configuration;
using YesSql;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

/// <summary>
/// The class-level UseContentStudio policy applies to every action, and actions that also carry
/// UseContentStudioAI must satisfy both policies. Responses are marked no-store, so capability
/// flags and proposals are not cached.
/// </summary>
[ApiController]
[Authorize(Policy = "UseContentStudio")]
[Route(RoutePrefix + "/ai")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class ContentStudioAiController : ContentStudioApiControllerBase
{
    private readonly IContentStudioAiService assistant;
    private readonly ContentStudioPreviewCache previewCache;
    private readonly IAuthorizationService authorization;
    private readonly IContentStudioAiTokenBudget tokenBudget;
    private readonly IShellConfiguration configuration;
    private readonly YesSql.ISession session;
    private readonly ILogger<ContentStudioAiController> logger;

    public ContentStudioAiController(
        IContentStudioAiService assistant,
        ContentStudioPreviewCache previewCache,
        IAuthorizationService authorization,
        IContentStudioAiTokenBudget tokenBudget,
        IShellConfiguration configuration,
        YesSql.ISession session,
        ILogger<ContentStudioAiController> logger)
    {
        this.assistant = assistant;
        this.previewCache = previewCache;
        this.authorization = authorization;
        this.tokenBudget = tokenBudget;
        this.configuration = configuration;
        this.session = session;
        this.logger = logger;
    }

    /// <summary>
    /// Gets assistant configuration and the current user's capabilities.
    /// </summary>
    [HttpGet("config")]
    public async Task<IActionResult> Configuration()
    {
        var options = assistant.Options;
        // canUse gates the create, update, remove-blocks and publish flags below, so without the
        // AI permission those flags are false even when the options allow them.
        var canUse = (await authorization.AuthorizeAsync(User, ContentStudioPermissions.UseContentStudioAI));
        // An absent section binds to null, so a default options instance is used instead.
        var remoteOptions = configuration.GetSection("ContentStudio:RemoteAuthoring").Get<ContentStudioRemoteAuthoringOptions>()
            ?? new ContentStudioRemoteAuthoringOptions();
        // The && short-circuits, so the remote permission is only checked when remote authoring is
        // enabled.
        var canReviewRemote = remoteOptions.Enabled
            && (await authorization.AuthorizeAsync(User, ContentStudioPermissions.UseContentStudioRemoteAuthoring));
        var payload = new Dictionary<string, object?>
        {
            ["enabled"] = options.Enabled,
            ["configured"] = assistant.IsConfigured,
            ["canUse"] = canUse,
            ["canReviewRemote"] = canReviewRemote,
            ["canCreate"] = options.AllowCreate && canUse,
            ["canUpdate"] = options.AllowUpdate && canUse,
            ["canRemoveBlocks"] = options.AllowRemoveBlocks && canUse,
            ["canPublish"] = options.AllowPublish && canUse,
            ["model"] = assistant.Model,
            ["unavailableReason"] = GetUnavailableReason(options.Enabled, canUse),
        };

        var runtimeOptions = configuration.GetSection("ContentStudio:AI")
            .Get<ContentStudioAiRuntimeOptions>();
        // A missing AI section, or a budget of zero or less, leaves monthlyTokenUsage out of the
        // payload.
        var monthlyTokenBudget = runtimeOptions?.MonthlyTokenBudget ?? 0;
        // Usage is added only for callers with the manage permission, so other users never receive
        // budget figures from this endpoint.
        if (monthlyTokenBudget > 0
            && (await authorization.AuthorizeAsync(
                User,
                ContentStudioPermissions.ManageContentStudioAI)))
        {
            payload["monthlyTokenUsage"] = await tokenBudget.GetUsageAsync(monthlyTokenBudget);
        }

        return Ok(payload);
    }

    /// <summary>
    /// Reasons are checked in order: disabled, then no permission, then no configured provider;
    /// null means the assistant is usable. For example, enabled with permission but no provider
    /// yields the administrator message.
    /// </summary>
    private string? GetUnavailableReason(bool enabled, bool canUse)
    {
        if (!enabled)
        {
            return "The assistant is disabled for this workspace.";
        }

        if (!canUse)
        {
            return "You do not have permission to use the assistant.";
        }

        return assistant.IsConfigured ? null : "An administrator needs to configure an AI provider.";
    }

    /// <summary>
    /// Runs the conversational page authoring assistant.
    /// </summary>
    [HttpPost("chat")]
    [ValidateAntiForgeryToken]
    [RequestSizeLimit(786432)]
    [Authorize(Policy = "UseContentStudioAI")]
    public Task<IActionResult> Chat([FromBody] ContentStudioAiChatRequest request) =>
        ExecuteAsync(async () => await assistant.ChatAsync(User, request, HttpContext.RequestAborted));

    /// <summary>
    /// Validates a proposal for direct editor application.
    /// </summary>
    [HttpPost("proposals/{id}/accept")]
    [ValidateAntiForgeryToken]
    public Task<IActionResult> Accept(string id, [FromBody] ContentStudioAiAcceptRequest request) =>
        ExecuteAsync(async () =>
        {
            // The check runs inside ExecuteAsync, so a refusal becomes a 403 problem response
            // rather than an unhandled exception; request.Mode is passed through unchanged.
            await RequireProposalPermissionAsync(id);
            return await assistant.AcceptAsync(User, id, request.Mode, HttpContext.RequestAborted);
        });

    /// <summary>
    /// Revalidates an assistant proposal for an advanced raw preview.
    /// </summary>
    [HttpGet("proposals/{id}")]
    public Task<IActionResult> GetProposal(string id) =>
        ExecuteAsync(async () =>
        {
            // Uses the same check as Accept, so reading a proposal requires the permission
            // matching its local or remote origin.
            await RequireProposalPermissionAsync(id);
            return await assistant.GetProposalAsync(User, id, HttpContext.RequestAborted);
        });

    /// <summary>
    /// Stores an accepted proposal draft and returns a live page preview URL.
    /// </summary>
    [HttpPost("proposals/{id}/preview")]
    [ValidateAntiForgeryToken]
    public Task<IActionResult> Preview(string id) =>
        ExecuteAsync(async () =>
        {
            await RequireProposalPermissionAsync(id);
            // PreviewAsync supplies both the content item to cache and the CanSaveDraft and
            // CanPublish flags echoed in the response.
            var preview = await assistant.PreviewAsync(User, id, HttpContext.RequestAborted);
            // The user id is read only after the preview is built; a caller without a
            // NameIdentifier claim gets a 401, and ExecuteAsync cancels the session.
            var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new ContentStudioAiException("Sign in to preview authoring proposals.", "ai_sign_in_required", StatusCodes.Status401Unauthorized);
            }

            // The cache entry is tied to the user id, and its token is both embedded in the URL
            // and returned as previewToken.
            var token = await previewCache.StoreAsync(preview.ContentItem, userId);
            var previewUrl = Url.Action(
                "DisplayContentPreview",
                "ContentPreview",
                new
                {
                    token = token,
                });
            // Url.Action returns null when no route matches the ContentPreview action, and that
            // case is reported as a 503.
            if (string.IsNullOrWhiteSpace(previewUrl))
            {
                throw new ContentStudioAiException(
                    "The page preview could not be opened.",
                    "preview_url_unavailable",
                    StatusCodes.Status503ServiceUnavailable);
            }

            // draftRequired is always true here; ExecuteAsync serializes this anonymous object as
            // the 200 body.
            return new
            {
                previewUrl,
                previewToken = token,
                draftRequired = true,
                canSaveDraft = preview.CanSaveDraft,
                canPublish = preview.CanPublish,
            };
        });

    /// <summary>
    /// Creates and publishes a validated assistant proposal in one content version.
    /// </summary>
    [HttpPost("proposals/{id}/publish")]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "UseContentStudioAI")]
    public Task<IActionResult> Publish(string id) =>
        ExecuteAsync(async () => await assistant.PublishAsync(User, id, HttpContext.RequestAborted));

    /// <summary>
    /// Enforces the correct permission for local and remote assistant
    /// proposal retrieval and review.
    /// </summary>
    /// <param name="id">The opaque proposal identifier.</param>
    private async Task RequireProposalPermissionAsync(string id)
    {
        // The service decides from the caller and id whether the proposal is remote; remote
        // proposals need the remote authoring permission instead of the AI permission.
        var permission = assistant.IsRemoteProposal(User, id)
            ? ContentStudioPermissions.UseContentStudioRemoteAuthoring
            : ContentStudioPermissions.UseContentStudioAI;
        if (!(await authorization.AuthorizeAsync(User, permission)))
        {
            throw new ContentStudioAiException(
                "You cannot review this proposal.",
                "ai_proposal_forbidden",
                StatusCodes.Status403Forbidden);
        }
    }

    /// <summary>
    /// Wraps each assistant call: the result becomes 200 OK, a ContentStudioAiException keeps its
    /// own status and code, cancellation maps to 408 and any other exception to a generic 503.
    /// </summary>
    private async Task<IActionResult> ExecuteAsync(Func<Task<object>> action)
    {
        try
        {
            return Ok(await action());
        }
        catch (ContentStudioAiException exception)
        {
            // Cancelling the session discards changes tracked during the failed request, so none
            // of them are saved.
            await session.CancelAsync();
            return StudioProblem(
                exception.StatusCode,
                "Assistant request could not be completed",
                exception.Code,
                exception.Message);
        }
        catch (OperationCanceledException)
        {
            // Also catches TaskCanceledException, including aborts through
            // HttpContext.RequestAborted; the message tells the user that nothing was published.
            await session.CancelAsync();
            return StudioProblem(
                StatusCodes.Status408RequestTimeout,
                "Assistant request canceled",
                "ai_canceled",
                "The request was canceled or took too long. Nothing was published.");
        }
        catch (Exception exception)
        {
            await session.CancelAsync();
            // Only the exception type name is logged; the exception message and stack trace are
            // not.
            logger.LogWarning(
                "Content Studio AI request failed with {ExceptionType}",
                exception.GetType().Name);
            return StudioProblem(
                StatusCodes.Status503ServiceUnavailable,
                "The assistant is temporarily unavailable",
                "ai_provider_error",
                "Please retry. If the problem continues, ask an administrator to check the model configuration.");
        }
    }
}
