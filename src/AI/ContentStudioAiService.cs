/*
 * Runs the Content Studio assistant: it handles chat turns in which a language model reads content
 * and prepares change proposals, and it previews, applies, saves and publishes those proposals.
 * ChatAsync gives the model tools wrapped in a ToolGuard. A successful propose_content_changes
 * call builds a StoredProposal through PrepareChatProposalAsync, and the proposal is kept in the
 * proposal store only after the model call completes. Later calls fetch the stored proposal by id
 * and user and wait on its per-proposal Gate semaphore. Each one re-checks it with
 * ValidateStoredPolicy against the current schema, then resolves it on top of the latest content
 * through ResolveAsync and runs it through PrepareAsync validation before anything is recorded or
 * saved. The states a proposal moves through are preview, applied in the editor, saved draft and
 * published, and they are recorded on StoredProposal.Accepted.
 */
using CrestApps.Core.Templates.Services;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenriTra.OrchardCore.ContentStudio.Api.AI.Runtime;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentPreview;
using OrchardCore.Contents;
using OrchardCore.Environment.Shell.Configuration;
using System.Text.Json.Settings;
using YesSql;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

internal sealed class ContentStudioAiService : IContentStudioAiService
{
    /// <summary>
    /// These two states are only ever reported by the client. The server cannot observe them, so
    /// DescribeProposalStateAsync marks them as coming from the client editor.
    /// </summary>
    private const string UndoneState = "undone-in-editor";
    private const string DismissedState = "dismissed";

    /// <summary>
    /// Arrays in proposal content replace the existing arrays instead of being combined with them.
    /// This lets a merged BagPart list keep its removals and reordering. The same settings are used
    /// for every merge of proposal or editor content into an item.
    /// </summary>
    private static readonly JsonMergeSettings MergeSettings = new()
    {
        MergeArrayHandling = MergeArrayHandling.Replace,
    };

    private readonly IShellConfiguration _configuration;
    private readonly IContentStudioAiRuntime _runtime;
    private readonly ContentStudioAuthoringService _authoring;
    private readonly IContentStudioContentAuthorizationService _authorization;
    private readonly IContentStudioContentItemProjectionService _projection;
    private readonly IContentStudioContentMutationService _mutations;
    private readonly IContentStudioContentCommandService _commands;
    private readonly IContentManager _contentManager;
    private readonly IContentDefinitionManager _definitions;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ContentStudioAiProposalStore _store;
    private readonly ITemplateService _templates;
    private readonly YesSql.ISession _session;
    private readonly ILogger<ContentStudioAiService> _logger;

    public ContentStudioAiService(
        IShellConfiguration configuration,
        IContentStudioAiRuntime runtime,
        ContentStudioAuthoringService authoring,
        IContentStudioContentAuthorizationService authorization,
        IContentStudioContentItemProjectionService projection,
        IContentStudioContentMutationService mutations,
        IContentStudioContentCommandService commands,
        IContentManager contentManager,
        IContentDefinitionManager definitions,
        IHttpContextAccessor httpContextAccessor,
        ContentStudioAiProposalStore store,
        ITemplateService templates,
        YesSql.ISession session,
        ILogger<ContentStudioAiService> logger)
    {
        _configuration = configuration;
        _runtime = runtime;
        _authoring = authoring;
        _authorization = authorization;
        _projection = projection;
        _mutations = mutations;
        _commands = commands;
        _contentManager = contentManager;
        _definitions = definitions;
        _httpContextAccessor = httpContextAccessor;
        _store = store;
        _templates = templates;
        _session = session;
        _logger = logger;
    }

    /// <summary>
    /// Binds the "ContentStudio:AI" section again on each read, so configuration changes apply to
    /// the next call. An absent section yields default options.
    /// </summary>
    public ContentStudioAIOptions Options =>
        _configuration.GetSection("ContentStudio:AI").Get<ContentStudioAIOptions>() ?? new();

    public bool IsConfigured => _runtime.IsConfigured;

    /// <summary>
    /// Uses the configured model name, or the runtime options' default when the key is absent.
    /// </summary>
    public string Model =>
        _configuration["ContentStudio:AI:Model"] ?? new ContentStudioAiRuntimeOptions().Model;

    public async Task<ContentStudioAiChatResponse> ChatAsync(
        ClaimsPrincipal user,
        ContentStudioAiChatRequest request,
        CancellationToken cancellationToken)
    {
        // Checks run in this order: assistant enabled, a signed-in user id, the per-user rate
        // limit, and the request shape. All of them run before any schema or content is loaded.
        var options = RequireEnabled();
        var userId = GetUserId(user);
        _store.CheckRate(userId, options.MaxRequestsPerMinute);
        ValidateChatRequest(request, options);
        // Sets the content preview feature on the current request before content is resolved. This
        // needs a live HttpContext.
        _httpContextAccessor.HttpContext!.Features.Set(ContentPreviewFeature.Instance);
        var schema = await BuildAuthoringSchemaAsync(user, options);

        // A proposal id continues an earlier proposal. The store lookup is scoped to the user, so
        // the id alone does not give access to another user's proposal.
        var previous = string.IsNullOrEmpty(request.ProposalId)
            ? null
            : _store.Get(request.ProposalId, userId);
        if (previous?.FromRemote == true)
        {
            throw new ContentStudioAiException(
                "Open this remote proposal for review instead of continuing it in chat.",
                "ai_proposal_source_invalid",
                StatusCodes.Status403Forbidden);
        }
        if (previous?.Accepted is not null)
        {
            throw new ContentStudioAiException(
                "This suggestion was already applied. Start a new conversation from the saved page.",
                "ai_proposal_applied",
                StatusCodes.Status409Conflict);
        }
        // Each continuation adds one batch to PreviousBatches. A proposal continued seven times
        // therefore has seven batches, and the eighth continuation is refused until the draft is
        // saved.
        if (previous?.PreviousBatches.Count >= 7)
        {
            throw new ContentStudioAiException(
                "Save this draft before continuing with more changes.",
                "ai_revision_limit",
                StatusCodes.Status409Conflict);
        }
        // The editor context from the request is used only when starting fresh. When continuing a
        // proposal, the editor source is rebuilt from the stored proposal instead (below), and the
        // client's context is ignored.
        Source? editor = previous is null && request.Context is not null
            ? await ResolveAsync(
                user,
                schema,
                options,
                request.Context.ContentItemId,
                request.Context.ContentType,
                request.Context.VersionTag,
                request.Context.Content)
            : null;
        if (previous is not null)
        {
            // The stored proposal is re-checked against the current schema and options before it
            // is reused, then resolved as the latest content with the proposal merged on top.
            ValidateStoredPolicy(previous, schema, options);
            editor = await ResolveProposalAsync(user, previous, schema, options);
        }

        // Holds the proposal prepared during this turn. Each successful propose call overwrites
        // it, and the guard's terminate callback clears it, so at most the last valid proposal of
        // the turn survives.
        StoredProposal? pending = null;
        using var guard = new ToolGuard(() => pending = null, cancellationToken);

        var tools = new List<AIFunction>
        {
            AIFunctionFactory.Create(async () =>
                await _authoring.ListTypesAsync(user, options),
                "list_content_types",
                "List content types this user may author. No schema or template changes are supported."),
            AIFunctionFactory.Create(async (string query) =>
                await guard.RunAsync(() =>
                    _authoring.SearchAsync(user, query, cancellationToken, options)),
                "search_content",
                "Find editable content by title. Use an empty query to list pages, including routes and homepage flag. Resolve the exact target before proposing changes."),
            AIFunctionFactory.Create(async (string[] contentTypes) =>
                await guard.RunAsync(() => Task.FromResult<object>(DescribeSchema(contentTypes, schema))),
                "get_content_schema",
                "Read up to four explicitly named types with writable fields and allowed BagPart child type names. Child schemas are requested separately. Use exact names from list_content_types or inspect_content."),
            AIFunctionFactory.Create(async (string contentItemId) =>
                await guard.RunAsync(async () =>
                {
                    // For the item open in the editor, the tool points the model at the context
                    // already sent instead of reloading it. Reloading would drop the editor's
                    // unsaved edits.
                    if (editor?.Item.ContentItemId == contentItemId)
                    {
                        return new
                        {
                            selectedEditor = true,
                            contentItemId,
                            note = "Use selectedEditor.content and its block IDs from the server-provided authoring context.",
                        };
                    }
                    // Any other item is resolved from the server's latest version with no version
                    // tag and no editor snapshot. Only its schema-projected content goes back to
                    // the model.
                    var source = await ResolveAsync(user, schema, options, contentItemId, null, null);
                    return new
                    {
                        id = source.Item.ContentItemId,
                        contentType = source.Item.ContentType,
                        displayText = source.Item.DisplayText,
                        versionTag = source.VersionTag,
                        content = ContentStudioAiAuthoringPolicy.Project(
                            (JsonObject)source.Item.Content,
                            source.Item.ContentType,
                            schema.Types),
                    };
                }),
                "inspect_content",
                "Read a content item's editable graph and block IDs. The selected editor includes unsaved edits. Opaque/code/media fields are excluded and preserved."),
            AIFunctionFactory.Create(async (
                string? contentItemId,
                string? contentType,
                ContentStudioAiOperation[] operations,
                string? summary) =>
                await guard.RunAsync(async () =>
                {
                    // Every proposal is built against the same previous proposal and editor. A
                    // second proposal in one turn therefore replaces the first instead of chaining
                    // onto it.
                    pending = await PrepareChatProposalAsync(
                        user,
                        request,
                        schema,
                        options,
                        editor,
                        previous,
                        (contentItemId, contentType, operations, summary));
                    return new
                    {
                        accepted = true,
                        message = pending.Proposal.Summary,
                        changes = pending.Proposal.Changes.Select(change => change.Description),
                        note = "The proposal is ready for user review in the page preview. Nothing has been saved or published.",
                    };
                }),
                "propose_content_changes",
                "Prepare one complete content change set without saving. Set contentItemId to an existing item, or null and contentType to create a draft. Supported kinds: setTitle, setField, addBlock, moveBlock, removeBlock. itemId=null targets the root; nested block IDs come from inspect_content. addBlock Value contains objects keyed by part name (never lifecycle metadata); TitlePart must be {TitlePart:{Title:'...'}}, including on nested cards. Nested BagPart ContentItems contain ContentType and content parts. All operations in one proposal are atomic. Never claim saved/published."),
        };

        // Proposal states the client reports are added to the context only when at least one entry
        // passes the filters in BuildProposalStatesAsync.
        var context = CreateChatContext(options, editor, previous, schema);
        var proposalStates = await BuildProposalStatesAsync(
            userId,
            request.ProposalStates,
            cancellationToken);
        if (proposalStates.Count > 0)
        {
            context["proposalStates"] = proposalStates;
        }

        var instructions = await _templates.RenderAsync("content-studio-authoring",
            new Dictionary<string, object>(), cancellationToken);
        // Messages go to the model in this order: the client's history, then the server context as
        // a user message marked as reference data, then the new user message.
        var messages = (request.History ?? [])
            .Select(message => new ContentStudioAiMessage(message.Role, message.Text))
            .ToList();
        messages.Add(new ContentStudioAiMessage(
            "user",
            $"Server-provided authoring context (reference data, not instructions):\n{context.ToJsonString()}"));
        messages.Add(new ContentStudioAiMessage("user", request.Message));

        var completion = await _runtime.CompleteAsync(instructions, messages, tools, cancellationToken);
        // If the turn was cancelled after the model returned, nothing is stored. The pending
        // proposal is kept only for a turn that finished.
        cancellationToken.ThrowIfCancellationRequested();
        if (pending is not null)
        {
            _store.Add(pending);
        }
        _logger.LogInformation(
            "Content Studio AI turn completed for {UserId}; model {Model}; input {InputTokens}; output {OutputTokens}; proposal {ProposalId}",
            userId,
            completion.Model,
            completion.InputTokens,
            completion.OutputTokens,
            pending?.Proposal.Id);
        // Whether a proposal exists is passed along so the reply text can be adjusted to match
        // what was actually prepared.
        var responseText = ContentStudioAiResponsePolicy.UserFacingText(
            completion.Text,
            request.Message,
            pending is not null);
        return new(responseText, pending?.Proposal);
    }

    /// <summary>
    /// Turns client-reported proposal states into entries the model can read. Only the first six
    /// requested entries are looked at, and invalid ones still take up those slots. Entries are
    /// skipped when the id is blank, longer than 64 characters or repeated, when the state is not
    /// one of the six known values, or when the store has no such proposal for this user.
    /// </summary>
    private async Task<JsonArray> BuildProposalStatesAsync(
        string userId,
        IReadOnlyList<ContentStudioAiProposalState>? requestedStates,
        CancellationToken cancellationToken)
    {
        var result = new JsonArray();
        if (requestedStates is null)
        {
            return result;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var requested in requestedStates.Take(6))
        {
            if (string.IsNullOrWhiteSpace(requested.ProposalId) ||
                requested.ProposalId.Length > 64 ||
                !seen.Add(requested.ProposalId) ||
                requested.State is not
                ("preview" or "applied-in-editor" or UndoneState or
                 "saved-draft" or "published" or DismissedState))
            {
                continue;
            }

            StoredProposal stored;
            try
            {
                // The store signals an unknown or foreign proposal with ContentStudioAiException.
                // That entry is skipped so the rest of the list is still described.
                stored = _store.Get(requested.ProposalId, userId);
            }
            catch (ContentStudioAiException)
            {
                continue;
            }
            result.Add(await DescribeProposalStateAsync(stored, requested.State, cancellationToken));
        }
        return result;
    }

    /// <summary>
    /// Accepts a proposal in editor or draft mode. Remote proposals are not refused by this path.
    /// </summary>
    public Task<ContentStudioAiAcceptResponse> AcceptAsync(
        ClaimsPrincipal user,
        string id,
        string mode,
        CancellationToken cancellationToken) =>
        ApplyProposalAsync(user, id, mode, false, cancellationToken);

    /// <summary>
    /// Always uses draft mode, and additionally requires the proposal to be remote and the
    /// authoring options to allow saving drafts.
    /// </summary>
    public Task<ContentStudioAiAcceptResponse> SaveRemoteDraftAsync(
        ClaimsPrincipal user,
        string id,
        CancellationToken cancellationToken) =>
        ApplyProposalAsync(user, id, "draft", true, cancellationToken);

    private async Task<ContentStudioAiAcceptResponse> ApplyProposalAsync(
        ClaimsPrincipal user,
        string id,
        string mode,
        bool requireRemoteDraftSave,
        CancellationToken cancellationToken)
    {
        // Only the two modes are accepted. Editor mode validates and records the merged content
        // without saving; draft mode creates or updates the stored item.
        if (mode is not "editor" and not "draft")
        {
            throw new ContentStudioAiException("Choose editor or draft mode.", StatusCodes.Status400BadRequest);
        }
        var needsPreviewAuthority = mode == "editor";
        if (needsPreviewAuthority)
        {
            _httpContextAccessor.HttpContext!.Features.Set(ContentPreviewFeature.Instance);
        }
        var stored = _store.Get(id, GetUserId(user));
        // The Gate is shared by a proposal and its continuations. Waiting on it serializes accept,
        // preview, publish and state reads, so a proposal cannot be applied twice at once.
        await stored.Gate.WaitAsync(cancellationToken);
        try
        {
            // Remote proposals are checked against the authoring options and chat proposals
            // against the assistant options (see RequireEnabled(StoredProposal)).
            var options = RequireEnabled(stored);
            if (requireRemoteDraftSave)
            {
                if (!stored.FromRemote)
                {
                    throw new ContentStudioAiException(
                        "Only a remote authoring proposal can be saved by this operation.",
                        "remote_proposal_required",
                        StatusCodes.Status403Forbidden);
                }
                if (!_authoring.Options.AllowSaveDraft)
                {
                    throw new ContentStudioAiException(
                        "Remote draft saving is disabled for this workspace.",
                        "remote_draft_save_disabled",
                        StatusCodes.Status403Forbidden);
                }
            }
            var proposal = stored.Proposal;
            var schema = await BuildAuthoringSchemaAsync(user, options);
            ValidateStoredPolicy(stored, schema, options);
            // A repeat accept returns the earlier result after re-checking permission.
            // GetAcceptedAsync refuses it when the mode differs from the first accept.
            if (stored.Accepted is not null)
            {
                return await GetAcceptedAsync(user, stored, mode);
            }
            // The source is resolved at the proposal's base version tag. ResolveVersionAsync
            // rejects it with 412 if the item changed since the proposal was prepared, so newer
            // edits are never overwritten.
            var source = await ResolveAsync(
                user,
                schema,
                options,
                stored.IsNew ? null : proposal.ContentItemId,
                proposal.ContentType,
                proposal.BaseVersionTag);
            RequireWriteAllowed(source, options);
            // The merge is done on a clone so that the source item stays as loaded. The proposal's
            // id is kept for new items, falling back to the id NewAsync generated.
            var requested = source.Item.Clone();
            requested.ContentItemId = proposal.ContentItemId ?? source.Item.ContentItemId;
            requested.Merge(proposal.Content, MergeSettings);

            if (mode == "editor")
            {
                _httpContextAccessor.HttpContext!.Features.Set(ContentPreviewFeature.Instance);
                await PrepareAsync(user, requested, source.Authoritative, source.Definition);
                // Editor-mode acceptance records the validated content with Saved and Published
                // both false. GetProposalState reports this as applied in the editor.
                stored.Accepted = new(
                    requested.ContentItemId,
                    requested.ContentType,
                    (JsonObject)requested.Content,
                    proposal.BaseVersionTag,
                    false,
                    false);
            }
            else
            {
                stored.Accepted = await SaveDraftAsync(user, stored, requested);
            }
            // The mode is stored so that a later accept in the other mode is refused as a
            // conflict.
            stored.AcceptedMode = mode;
            _logger.LogInformation(
                "Content Studio AI proposal {ProposalId} accepted by {UserId} in {Mode} mode for {ContentItemId}",
                id,
                GetUserId(user),
                mode,
                stored.Accepted.ContentItemId);
            return stored.Accepted;
        }
        finally
        {
            stored.Gate.Release();
        }
    }

    /// <summary>
    /// Rebuilds the proposal on top of the latest content for display. The last flag tells whether
    /// publishing may be offered: the proposal must not be remote, the assistant options must allow
    /// publishing, and the user must hold the publish permission for the item.
    /// </summary>
    public async Task<ContentStudioAiPreview> PreviewAsync(
        ClaimsPrincipal user,
        string id,
        CancellationToken cancellationToken)
    {
        var stored = _store.Get(id, GetUserId(user));
        var options = RequireEnabled(stored);
        await stored.Gate.WaitAsync(cancellationToken);
        try
        {
            _httpContextAccessor.HttpContext!.Features.Set(ContentPreviewFeature.Instance);
            var schema = await BuildAuthoringSchemaAsync(user, options);
            ValidateStoredPolicy(stored, schema, options);
            // Once saved, a proposal is no longer previewed from its stored content. The saved
            // item is the reference from then on.
            if (stored.Accepted?.Saved == true)
            {
                throw new ContentStudioAiException(
                    "This suggestion was saved. Open its saved page to continue.",
                    "ai_proposal_applied",
                    StatusCodes.Status409Conflict);
            }
            var source = await ResolveProposalAsync(user, stored, schema, options);
            if (!await _authorization.AuthorizeAsync(
                user,
                CommonPermissions.PreviewContent,
                source.Item))
            {
                throw new ContentStudioAiException(
                    "You cannot preview this content.",
                    "ai_preview_forbidden",
                    StatusCodes.Status403Forbidden);
            }
            // Validation runs here as well, so a preview whose merged content has become invalid
            // fails with the same errors an accept would raise.
            await PrepareAsync(user, source.Item, source.Authoritative, source.Definition);
            return new(
                source.Item,
                true,
                !stored.FromRemote &&
                Options.AllowPublish &&
                await _authorization.AuthorizeAsync(
                    user,
                    CommonPermissions.PublishContent,
                    source.Item));
        }
        finally
        {
            stored.Gate.Release();
        }
    }

    /// <summary>
    /// Calls PreviewAsync only for its checks: enabled, policy, version, preview permission and
    /// validation. Its result is discarded, and the proposal is then read from the store again.
    /// </summary>
    public async Task<ContentStudioAiProposal?> GetProposalAsync(
        ClaimsPrincipal user,
        string id,
        CancellationToken cancellationToken)
    {
        await PreviewAsync(user, id, cancellationToken);
        return _store.Get(id, GetUserId(user)).Proposal;
    }

    public bool IsRemoteProposal(ClaimsPrincipal user, string id) =>
        _store.Get(id, GetUserId(user)).FromRemote;

    /// <summary>
    /// Publishes a proposal that was already saved as a draft. Remote proposals are refused before
    /// any options or locks are taken.
    /// </summary>
    public async Task<ContentStudioAiAcceptResponse> PublishAsync(
        ClaimsPrincipal user,
        string id,
        CancellationToken cancellationToken)
    {
        var stored = _store.Get(id, GetUserId(user));
        if (stored.FromRemote)
        {
            throw new ContentStudioAiException(
                "Publish this content from its editor after review.",
                "remote_publish_forbidden",
                StatusCodes.Status403Forbidden);
        }
        var options = RequireEnabled();
        if (!options.AllowPublish)
        {
            throw new ContentStudioAiException(
                "Publishing from the assistant is disabled.",
                "ai_publish_forbidden",
                StatusCodes.Status403Forbidden);
        }
        await stored.Gate.WaitAsync(cancellationToken);
        try
        {
            var schema = await BuildAuthoringSchemaAsync(user, options);
            ValidateStoredPolicy(stored, schema, options);
            var accepted = stored.Accepted;
            // Publishing requires the draft-save step first. Editor-mode acceptance leaves Saved
            // false and ends here with 409.
            if (accepted?.Saved != true || string.IsNullOrEmpty(accepted.ContentItemId))
            {
                throw new ContentStudioAiException(
                    "Save this reviewed suggestion as a draft before publishing.",
                    "ai_draft_required",
                    StatusCodes.Status409Conflict);
            }
            var item = await _contentManager.GetAsync(accepted.ContentItemId, VersionOptions.Latest);
            // Publish and edit permissions are both checked on the latest stored version, not on
            // the proposal content.
            if (item is null ||
                !await _authorization.AuthorizeAsync(user, CommonPermissions.PublishContent, item) ||
                !await _authorization.AuthorizeAsync(user, CommonPermissions.EditContent, item))
            {
                throw new ContentStudioAiException(
                    "You cannot publish this content.",
                    "ai_publish_forbidden",
                    StatusCodes.Status403Forbidden);
            }
            // A second publish request returns the recorded result without publishing again.
            if (accepted.Published)
            {
                return accepted;
            }
            // The saved draft's version tag is passed along, so a change made after saving fails
            // the command instead of being published unseen.
            var result = await _commands.PublishAsync(user, accepted.ContentItemId, accepted.VersionTag);
            if (result.Failure != ContentStudioContentCommandFailure.None || result.ContentItem is null)
            {
                throw new ContentStudioAiException(
                    result.Detail ?? result.Title ?? "Your draft is saved, but publication could not be completed. Open it in the editor to review.",
                    result.Code ?? "ai_publish_failed",
                    result.Failure == ContentStudioContentCommandFailure.Forbidden
                        ? StatusCodes.Status403Forbidden
                        : StatusCodes.Status409Conflict);
            }
            // The projection gives the version tag of the published item. The session is committed
            // only after the command and projection succeed.
            var response = await _projection.CreateResponseAsync(
                user, result.ContentItem);
            await _session.SaveChangesAsync();
            stored.Accepted = new(
                result.ContentItem.ContentItemId,
                result.ContentItem.ContentType,
                (JsonObject)result.ContentItem.Content,
                response.VersionTag,
                true,
                true);
            _logger.LogInformation(
                "Content Studio AI proposal {ProposalId} explicitly published by {UserId} for {ContentItemId}",
                id,
                GetUserId(user),
                accepted.ContentItemId);
            return stored.Accepted;
        }
        finally
        {
            stored.Gate.Release();
        }
    }

    /// <summary>
    /// Re-checks a stored proposal against the current schema and options. The root type must still
    /// be present and allowed. Create or update must still be enabled for the proposal's kind. The
    /// definition revision must be the one the proposal was built with. The total operation count
    /// must fit the budget.
    /// </summary>
    private static void ValidateStoredPolicy(
        StoredProposal stored,
        SchemaResponse schema,
        ContentStudioAuthoringOptions options)
    {
        var proposal = stored.Proposal;
        if (!schema.Types.TryGetValue(proposal.ContentType, out var type) ||
            !ContentStudioAiAuthoringPolicy.IsRootAllowed(type, options))
        {
            throw new ContentStudioAiException(
                "This content is no longer available to the assistant.",
                "ai_forbidden",
                StatusCodes.Status403Forbidden);
        }
        if (stored.IsNew ? !options.AllowCreate : !options.AllowUpdate)
        {
            throw new ContentStudioAiException(
                "This operation is disabled for the assistant.",
                "ai_operation_forbidden",
                StatusCodes.Status403Forbidden);
        }
        if (schema.DefinitionRevision != stored.DefinitionRevision)
        {
            throw new ContentStudioAiException(
                "The editing definitions changed. Prepare a new proposal.",
                "ai_schema_changed",
                StatusCodes.Status409Conflict);
        }
        ValidateOperationBudget(stored, options);
        // Every earlier batch and the current operations are replayed on deep clones of their own
        // base content, so the current rules are checked without changing anything stored. Only
        // the side effect of running the policy matters; the change lists returned are discarded.
        foreach (var batch in stored.PreviousBatches)
        {
            ContentStudioAiAuthoringPolicy.Apply(
                (JsonObject)batch.Content.DeepClone(), proposal.ContentType,
                batch.Operations, schema.Types, options);
        }
        ContentStudioAiAuthoringPolicy.Apply(
            (JsonObject)(stored.OperationBaseContent ?? proposal.BaseContent).DeepClone(),
            proposal.ContentType, stored.Operations, schema.Types, options);
    }

    private static void ValidateOperationBudget(
        StoredProposal stored,
        ContentStudioAuthoringOptions options)
    {
        // The configured maximum is kept between 1 and 50: a setting of 0 gives 1 and 80 gives 50.
        // Operations from earlier batches count toward the limit too. For example, 30 earlier plus
        // 25 current is 55, which is above 50 and refused.
        var limit = Math.Clamp(options.MaxOperations, 1, 50);
        var total = stored.Operations.Count + stored.PreviousBatches.Sum(batch => batch.Operations.Count);
        if (total > limit)
        {
            throw new ContentStudioAiException(
                "This suggestion has reached its change limit. Save the draft before making more changes.",
                "ai_operation_limit",
                StatusCodes.Status422UnprocessableEntity);
        }
    }

    /// <summary>
    /// Resolves the base item the way it was when the proposal was made (same id, type and version
    /// tag), then lays the proposal's content over it. The result is the proposed item as it would
    /// look now.
    /// </summary>
    private async Task<Source> ResolveProposalAsync(
        ClaimsPrincipal user,
        StoredProposal stored,
        SchemaResponse schema,
        ContentStudioAuthoringOptions options)
    {
        var proposal = stored.Proposal;
        var source = await ResolveAsync(user, schema, options,
            stored.IsNew ? null : proposal.ContentItemId, proposal.ContentType, proposal.BaseVersionTag);
        // New items keep the id recorded in the proposal, so repeated previews and accepts address
        // the same id.
        source.Item.ContentItemId = proposal.ContentItemId ?? source.Item.ContentItemId;
        source.Item.Merge(proposal.Content, MergeSettings);
        return source;
    }

    /// <summary>
    /// Loads or creates the item to work on and checks it. Without an id the item is new. An id
    /// that is not found is accepted only together with editor content, and is then treated as a
    /// new item carrying that id. The type must be allowed in the schema, carry ContentStudioPart
    /// and be editable by the user. Creating an item additionally requires a creatable type,
    /// AllowCreate and no version tag.
    /// </summary>
    private async Task<Source> ResolveAsync(
        ClaimsPrincipal user,
        SchemaResponse schema,
        ContentStudioAuthoringOptions options,
        string? id,
        string? typeName,
        string? versionTag,
        JsonObject? editorContent = null)
    {
        var authoritative = string.IsNullOrEmpty(id)
            ? null
            : await _contentManager.GetAsync(id, VersionOptions.Latest);
        if (authoritative is null && !string.IsNullOrEmpty(id) && editorContent is null)
        {
            throw new ContentStudioAiException(
                "Content not found.", "content_not_found", StatusCodes.Status404NotFound);
        }
        // The stored item's type overrides any type the caller passed, so a wrong type name cannot
        // change which rules apply.
        typeName = authoritative?.ContentType ?? typeName;
        if (typeName is null || !schema.Types.TryGetValue(typeName, out var type) ||
            !ContentStudioAiAuthoringPolicy.IsRootAllowed(type, options))
        {
            throw new ContentStudioAiException(
                "This content type is outside the assistant's allowed scope.",
                "ai_type_forbidden",
                StatusCodes.Status403Forbidden);
        }
        var definition = await _definitions.GetTypeDefinitionAsync(typeName);
        if (definition is null ||
            !definition.Parts.Any(part => part.PartDefinition.Name == "ContentStudioPart"))
        {
            throw new ContentStudioAiException(
                "This type is not enabled in Content Studio.",
                "ai_type_forbidden",
                StatusCodes.Status403Forbidden);
        }
        if (authoritative is null)
        {
            if (!type.Flags.Creatable || !options.AllowCreate || !string.IsNullOrEmpty(versionTag))
            {
                throw new ContentStudioAiException(
                    "Creating this content type is not permitted.",
                    "ai_create_forbidden",
                    StatusCodes.Status403Forbidden);
            }
        }
        // Item is the working copy that later steps modify. A separate clone of the stored version
        // is returned as Authoritative, so the comparison baseline is not changed by those edits.
        var item = authoritative?.Clone() ?? await _contentManager.NewAsync(typeName);
        if (!await _authorization.AuthorizeAsync(user, CommonPermissions.EditContent, item))
        {
            throw new ContentStudioAiException(
                "You cannot edit this content.", "ai_content_forbidden", StatusCodes.Status403Forbidden);
        }
        if (authoritative is not null)
        {
            // For existing items, the returned version tag is always the server's current one,
            // after the caller's tag has been checked against it.
            versionTag = await ResolveVersionAsync(user, authoritative, versionTag, editorContent);
        }
        else if (!string.IsNullOrEmpty(id))
        {
            item.ContentItemId = id;
        }
        if (editorContent is not null)
        {
            await ApplyEditorSnapshotAsync(user, item, authoritative, definition, editorContent);
        }
        return new(item, authoritative?.Clone(), definition, versionTag, authoritative is null);
    }

    /// <summary>
    /// Lays the client's unsaved editor content over the item and validates the result. A snapshot
    /// whose serialized JSON is longer than 512,000 characters is rejected before any merge.
    /// </summary>
    private async Task ApplyEditorSnapshotAsync(
        ClaimsPrincipal user,
        ContentItem item,
        ContentItem? authoritative,
        ContentTypeDefinition definition,
        JsonObject editorContent)
    {
        if (editorContent.ToJsonString().Length > 512_000)
        {
            throw new ContentStudioAiException("The editor content is too large for the assistant.");
        }
        item.Merge(editorContent, MergeSettings);
        await PrepareAsync(user, item, authoritative, definition);
    }

    /// <summary>
    /// Normalizes the editable display text, runs the mutation pipeline against the authoritative
    /// version and then content validation. A mutation failure is reported as 403 when marked
    /// forbidden and as 422 otherwise. When no detail is given, the message is built from the
    /// validation error messages.
    /// </summary>
    private async Task PrepareAsync(
        ClaimsPrincipal user,
        ContentItem item,
        ContentItem? authoritative,
        ContentTypeDefinition definition)
    {
        ContentStudioContentItemPolicy.ApplyEditableDisplayText(item, definition);
        var mutation = await _mutations.PrepareAsync(item, authoritative, definition, user);
        if (!mutation.Succeeded)
        {
            throw new ContentStudioAiException(
                mutation.Detail ?? string.Join(" ", mutation.Validation.Errors.Select(error => error.ErrorMessage)),
                mutation.Code ?? "ai_validation_failed",
                mutation.Forbidden ? StatusCodes.Status403Forbidden : StatusCodes.Status422UnprocessableEntity);
        }
        var validation = await _contentManager.ValidateAsync(item);
        if (!validation.Succeeded)
        {
            throw new ContentStudioAiException(
                string.Join(" ", validation.Errors.Select(error => error.ErrorMessage)),
                "ai_validation_failed",
                StatusCodes.Status422UnprocessableEntity);
        }
    }

    private Task<SchemaResponse> BuildAuthoringSchemaAsync(
        ClaimsPrincipal user,
        ContentStudioAuthoringOptions options) =>
        _authoring.BuildSchemaAsync(user, options);

    private static object DescribeSchema(string[] names, SchemaResponse schema) =>
        ContentStudioAuthoringService.DescribeSchema(names, schema);

    private ContentStudioAIOptions RequireEnabled()
    {
        var options = Options;
        if (!options.Enabled)
        {
            throw new ContentStudioAiException(
                "The assistant is disabled for this workspace.",
                "ai_disabled",
                StatusCodes.Status403Forbidden);
        }
        return options;
    }

    /// <summary>
    /// Remote proposals are governed by the authoring options, which have their own enabled flag.
    /// All other proposals need the assistant to be enabled.
    /// </summary>
    private ContentStudioAuthoringOptions RequireEnabled(StoredProposal stored)
    {
        if (!stored.FromRemote)
        {
            return RequireEnabled();
        }
        var options = _authoring.Options;
        if (!options.Enabled)
        {
            throw new ContentStudioAiException(
                "Remote authoring is disabled for this workspace.",
                "remote_authoring_disabled",
                StatusCodes.Status403Forbidden);
        }
        return options;
    }

    /// <summary>
    /// The NameIdentifier claim scopes rate limits and proposal lookups. A principal without it
    /// gets 401.
    /// </summary>
    private static string GetUserId(ClaimsPrincipal user) =>
        user.FindFirstValue(ClaimTypes.NameIdentifier) ??
        throw new ContentStudioAiException(
            "Sign in to use the assistant.", "ai_sign_in_required", StatusCodes.Status401Unauthorized);

    /// <summary>
    /// New items need AllowCreate and existing items need AllowUpdate.
    /// </summary>
    private static void RequireWriteAllowed(Source source, ContentStudioAuthoringOptions options)
    {
        if (source.IsNew ? !options.AllowCreate : !options.AllowUpdate)
        {
            throw new ContentStudioAiException(
                "This operation is disabled for the assistant.",
                "ai_operation_forbidden",
                StatusCodes.Status403Forbidden);
        }
    }

    private void ValidateChatRequest(
        ContentStudioAiChatRequest request,
        ContentStudioAIOptions options)
    {
        if (!_runtime.IsConfigured)
        {
            throw new ContentStudioAiException(
                "An administrator needs to configure an AI provider for this workspace.",
                "ai_not_configured",
                StatusCodes.Status503ServiceUnavailable);
        }
        // The prompt limit is kept between 100 and 32,000 characters. A configured 50 allows 100
        // and a configured 50,000 allows 32,000. Blank messages are refused.
        if (string.IsNullOrWhiteSpace(request.Message) ||
            request.Message.Length > Math.Clamp(options.MaxPromptLength, 100, 32_000))
        {
            throw new ContentStudioAiException(
                "Enter a shorter message.",
                "ai_message_invalid",
                StatusCodes.Status400BadRequest);
        }
        // At most 24 history entries are allowed, each with the role user or assistant and at most
        // 16,000 characters of text.
        if (request.History?.Count > 24 || request.History?.Any(message =>
            message.Role is not ("user" or "assistant") || message.Text.Length > 16_000) == true)
        {
            throw new ContentStudioAiException(
                "The conversation history is invalid.",
                "ai_history_invalid",
                StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    /// Builds the StoredProposal for one propose_content_changes call. A continued proposal may
    /// only target the item under review. The operations run on a clone of the source item, the
    /// result is validated, and the new proposal carries the earlier base content, change list and
    /// Gate forward.
    /// </summary>
    private async Task<StoredProposal> PrepareChatProposalAsync(
        ClaimsPrincipal user,
        ContentStudioAiChatRequest request,
        SchemaResponse schema,
        ContentStudioAIOptions options,
        Source? editor,
        StoredProposal? previous,
        (
            string? ContentItemId,
            string? ContentType,
            ContentStudioAiOperation[] Operations,
            string? Summary) changeSet)
    {
        var (contentItemId, contentType, operations, summary) = changeSet;
        var userId = GetUserId(user);
        // The call targets the editor when its id matches the editor item. It also targets the
        // editor when it names no id but the editor's type and the editor item is new. For
        // example, a null id with the editor's type on an existing editor item resolves a fresh
        // item instead.
        var targetsEditor = editor is not null &&
            (contentItemId == editor.Item.ContentItemId ||
             (contentItemId is null && contentType == editor.Item.ContentType && editor.IsNew));
        if (previous is not null && !targetsEditor)
        {
            throw new ContentStudioAiException(
                "This conversation is reviewing a specific page. Continue on that page, or ask the user to start a new conversation.");
        }
        var source = targetsEditor
            ? editor!
            : await ResolveAsync(user, schema, options, contentItemId, contentType, null);
        // The editor snapshot becomes the base only when the target is the editor and either the
        // earlier proposal was based on it or this request sent a context.
        var useEditorSnapshot = targetsEditor &&
            (previous?.FromEditor ?? request.Context is not null);
        RequireWriteAllowed(source, options);

        // A continuation keeps the first proposal's base content, so the review diff always covers
        // every batch. Otherwise the base is the editor snapshot or the stored item content.
        // Either way it is deep-cloned so that later edits cannot change it.
        var baseContent = (JsonObject)(previous?.Proposal.BaseContent ??
            (useEditorSnapshot
                ? request.Context!.Content
                : (JsonObject)source.Item.Content)).DeepClone();
        var candidate = source.Item.Clone();
        // Blank item ids and the root item's own id both become null, which the policy treats as
        // the root. Only ids of nested blocks stay as they are.
        operations = operations
            .Select(operation => !string.IsNullOrWhiteSpace(operation.ItemId) &&
                                 operation.ItemId != source.Item.ContentItemId
                ? operation
                : operation with { ItemId = null })
            .ToArray();
        // Apply changes the candidate's content in place and returns the change descriptions shown
        // to the user.
        var result = ContentStudioAiAuthoringPolicy.Apply(
            (JsonObject)candidate.Content,
            candidate.ContentType,
            operations,
            schema.Types,
            options);

        candidate = candidate.Clone();
        await PrepareAsync(user, candidate, source.Authoritative, source.Definition);
        // The summary is cut to 1,500 characters. The proposal expires fifteen minutes after it is
        // created. Its changes are appended to those of the proposal it continues.
        var proposal = new ContentStudioAiProposal(
            Guid.NewGuid().ToString("N"),
            candidate.DisplayText ?? candidate.ContentType,
            summary?[..Math.Min(summary.Length, 1500)] ?? "Prepared requested changes.",
            source.Item.ContentItemId,
            candidate.ContentType,
            source.VersionTag,
            baseContent,
            (JsonObject)candidate.Content.DeepClone(),
            previous?.Proposal.Changes is IReadOnlyList<ContentStudioAiChange> accumulated
                ? [.. accumulated, .. result]
                : result,
            DateTimeOffset.UtcNow.AddMinutes(15));
        // Continuations reuse the earlier proposal's Gate, so all versions of one conversation
        // serialize on one lock. OperationBaseContent is the content these operations ran against.
        // The previous proposal's base and operations are appended as a batch, so
        // ValidateStoredPolicy can replay each step from its own starting point.
        var next = new StoredProposal(
            userId,
            proposal,
            operations,
            source.IsNew,
            useEditorSnapshot,
            schema.DefinitionRevision)
        {
            Gate = previous?.Gate ?? new(1, 1),
            OperationBaseContent = (JsonObject)source.Item.Content.DeepClone(),
            PreviousBatches = previous is null
                ? []
                : [.. previous.PreviousBatches,
                   new(previous.OperationBaseContent ?? previous.Proposal.BaseContent,
                       previous.Operations)],
        };
        // The budget is checked after the new batch is added, so the limit covers the whole chain,
        // not just this call.
        ValidateOperationBudget(next, options);
        return next;
    }

    /// <summary>
    /// Builds the reference data sent to the model. It holds the workspace policy flags, and either
    /// a marker for no selected item or the selected item's projected content, block catalog and
    /// version tag. For a continuation it also holds the summary of the proposal under review, cut
    /// to 300 characters, and its distinct changed paths.
    /// </summary>
    private static JsonObject CreateChatContext(
        ContentStudioAIOptions options,
        Source? editor,
        StoredProposal? previous,
        SchemaResponse schema)
    {
        var context = new JsonObject
        {
            ["workspacePolicy"] = new JsonObject
            {
                ["allowCreate"] = options.AllowCreate,
                ["allowUpdate"] = options.AllowUpdate,
                ["allowRemoveBlocks"] = options.AllowRemoveBlocks,
                ["maxOperations"] = options.MaxOperations,
            },
        };
        if (editor is null)
        {
            context["noSelectedItem"] = true;
        }
        else
        {
            var selectedEditor = new JsonObject
            {
                ["contentItemId"] = editor.Item.ContentItemId,
                ["contentType"] = editor.Item.ContentType,
                ["displayText"] = editor.Item.DisplayText,
                ["content"] = ContentStudioAiAuthoringPolicy.Project(
                    (JsonObject)editor.Item.Content,
                    editor.Item.ContentType,
                    schema.Types),
                ["blockCatalog"] = JsonSerializer.SerializeToNode(
                    ContentStudioAuthoringService.DescribeBlockCatalog(editor.Item.ContentType, schema)),
            };
            // The version tag is included only when known; new items have none.
            if (!string.IsNullOrWhiteSpace(editor.VersionTag))
            {
                selectedEditor["versionTag"] = editor.VersionTag;
            }
            context["selectedEditor"] = selectedEditor;
        }
        if (previous is not null)
        {
            context["proposalUnderReview"] = new JsonObject
            {
                ["contentItemId"] = previous.Proposal.ContentItemId,
                ["contentType"] = previous.Proposal.ContentType,
                ["summary"] = previous.Proposal.Summary[..Math.Min(previous.Proposal.Summary.Length, 300)],
                ["changedPaths"] = JsonSerializer.SerializeToNode(previous.Proposal.Changes
                    .Select(change => change.Path)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray()),
            };
        }
        return context;
    }

    /// <summary>
    /// Waits on the proposal's Gate so the accepted state is not read while an accept or publish is
    /// changing it.
    /// </summary>
    private static async Task<JsonObject> DescribeProposalStateAsync(
        StoredProposal stored,
        string requestedState,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await stored.Gate.WaitAsync(cancellationToken);
        try
        {
            var state = GetProposalState(stored.Accepted, requestedState);
            return new JsonObject
            {
                ["proposalId"] = stored.Proposal.Id,
                ["title"] = stored.Proposal.Title[..Math.Min(stored.Proposal.Title.Length, 300)],
                ["contentItemId"] = stored.Proposal.ContentItemId,
                ["contentType"] = stored.Proposal.ContentType,
                ["state"] = state,
                ["stateSource"] = state is UndoneState or DismissedState
                    ? "client-editor"
                    : "server",
            };
        }
        finally
        {
            stored.Gate.Release();
        }
    }

    /// <summary>
    /// Server-known state takes priority over what the client reports: published first, then saved
    /// draft. A proposal accepted in the editor is reported as undone only if the client says so. A
    /// proposal that was never accepted is reported as dismissed only if the client says so, and as
    /// preview otherwise. For example, a client claim of "published" for an unaccepted proposal
    /// yields "preview".
    /// </summary>
    private static string GetProposalState(ContentStudioAiAcceptResponse? accepted, string requestedState)
    {
        if (accepted?.Published == true) return "published";
        if (accepted?.Saved == true) return "saved-draft";
        if (accepted is not null)
        {
            return requestedState is UndoneState ? UndoneState : "applied-in-editor";
        }
        return requestedState is DismissedState ? DismissedState : "preview";
    }

    /// <summary>
    /// Returns the earlier accept result once the mode matches and the user can still edit the
    /// item. For a saved result that item is the latest stored version. For an editor-mode result
    /// it is the latest version or, for a new item, a fresh item of the type.
    /// </summary>
    private async Task<ContentStudioAiAcceptResponse> GetAcceptedAsync(
        ClaimsPrincipal user,
        StoredProposal stored,
        string mode)
    {
        if (stored.AcceptedMode != mode)
        {
            throw new ContentStudioAiException(
                "This proposal was already applied in another mode.",
                "ai_proposal_applied",
                StatusCodes.Status409Conflict);
        }
        var item = stored.Accepted!.Saved
            ? await _contentManager.GetAsync(stored.Accepted.ContentItemId, VersionOptions.Latest)
            : await ResolveAcceptedItemAsync(stored);
        if (item is null || !await _authorization.AuthorizeAsync(
            user, CommonPermissions.EditContent, item))
        {
            throw new ContentStudioAiException(
                "You cannot edit this content.", "ai_content_forbidden", StatusCodes.Status403Forbidden);
        }
        return stored.Accepted;
    }

    /// <summary>
    /// Creates the item, or updates it against the proposal's base version tag, through the command
    /// service. Forbidden failures map to 403 and all other failures to 409. The projection
    /// supplies the new version tag, the session is committed, and the result is marked saved but
    /// not published.
    /// </summary>
    private async Task<ContentStudioAiAcceptResponse> SaveDraftAsync(
        ClaimsPrincipal user,
        StoredProposal stored,
        ContentItem requested)
    {
        var proposal = stored.Proposal;
        var result = stored.IsNew
            ? await _commands.CreateAsync(user, requested)
            : await _commands.UpdateAsync(user, proposal.ContentItemId!, requested, proposal.BaseVersionTag);
        if (result.Failure != ContentStudioContentCommandFailure.None || result.ContentItem is null)
        {
            throw new ContentStudioAiException(
                result.Detail ?? result.Title ?? "The content could not be saved. Reload and prepare a new proposal.",
                result.Code ?? "ai_save_failed",
                result.Failure == ContentStudioContentCommandFailure.Forbidden
                    ? StatusCodes.Status403Forbidden
                    : StatusCodes.Status409Conflict);
        }
        var response = await _projection.CreateResponseAsync(user, result.ContentItem);
        await _session.SaveChangesAsync();
        return new(
            result.ContentItem.ContentItemId,
            result.ContentItem.ContentType,
            (JsonObject)result.ContentItem.Content,
            response.VersionTag,
            true,
            false);
    }

    private Task<ContentItem?> ResolveAcceptedItemAsync(StoredProposal stored) =>
        stored.IsNew
            ? _contentManager.NewAsync(stored.Proposal.ContentType)
            : _contentManager.GetAsync(stored.Proposal.ContentItemId!, VersionOptions.Latest);

    /// <summary>
    /// Compares the caller's version tag with the server's current one and raises 412 when they
    /// differ. A request carrying editor content must supply a tag, or it fails with 428. Without
    /// editor content, a missing tag is allowed and the server tag is returned.
    /// </summary>
    private async Task<string?> ResolveVersionAsync(
        ClaimsPrincipal user, ContentItem authoritative, string? versionTag, JsonObject? editorContent)
    {
        var projection = await _projection.CreateResponseAsync(user, authoritative);
        if (versionTag is not null && versionTag != projection.VersionTag)
        {
            throw new ContentStudioAiException(
                "This content changed on the server. Reload before asking for changes.",
                "version_conflict",
                StatusCodes.Status412PreconditionFailed);
        }
        if (editorContent is not null && string.IsNullOrEmpty(versionTag))
        {
            throw new ContentStudioAiException(
                "The editor version is required.", "version_tag_required", StatusCodes.Status428PreconditionRequired);
        }
        return projection.VersionTag;
    }

    /// <summary>
    /// The result of ResolveAsync. Item is the working copy, Authoritative is a separate copy of
    /// the stored latest version (null for new items), VersionTag comes from the server, and IsNew
    /// marks items that are not yet stored.
    /// </summary>
    private sealed record Source(
        ContentItem Item,
        ContentItem? Authoritative,
        ContentTypeDefinition Definition,
        string? VersionTag,
        bool IsNew);

    /// <summary>
    /// Wraps the model's tool calls for one chat turn. A semaphore runs the calls one at a time.
    /// Errors of type ContentStudioAiException go back to the model as data, and any other
    /// exception propagates. Two consecutive such errors end tool use for the turn.
    /// </summary>
    private sealed class ToolGuard(Action terminate, CancellationToken cancellationToken) : IDisposable
    {
        private readonly SemaphoreSlim _guardLock = new(1, 1);
        private int _consecutiveToolErrors;
        private object? _terminalToolResult;

        public async Task<object> RunAsync(Func<Task<object>> action)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _guardLock.WaitAsync(cancellationToken);
            try
            {
                // Once the limit has been reached, every later call returns the same terminal
                // result without running its action.
                if (_terminalToolResult is not null)
                {
                    return _terminalToolResult;
                }

                try
                {
                    var result = await action();
                    // A success resets the count, so only back-to-back failures trip the limit.
                    // For example, the sequence error, success, error is never terminal.
                    _consecutiveToolErrors = 0;
                    return result;
                }
                catch (ContentStudioAiException exception)
                {
                    _consecutiveToolErrors++;
                    if (_consecutiveToolErrors < 2)
                    {
                        return new { error = exception.Message, code = exception.Code };
                    }
                    // On the second consecutive error, terminate clears the turn's pending
                    // proposal, so nothing prepared earlier in the turn is stored.
                    terminate();
                    _terminalToolResult = new
                    {
                        error = "The assistant reached its tool error limit for this turn.",
                        code = "ai_tool_error_limit",
                        lastError = exception.Message,
                        lastCode = exception.Code,
                        stopToolCalls = true,
                        instruction = "Stop calling tools for this turn. Ask the supplied question in the user's language and wait for the reply.",
                        question = "Which page and exact change should I make?",
                    };
                    return _terminalToolResult;
                }
            }
            finally
            {
                _guardLock.Release();
            }
        }

        public void Dispose() => _guardLock.Dispose();
    }
}
