/*
 * Registers a remote-management capability provider and maps seven authoring endpoints under
 * api/content-studio/authoring: list types, search content, show schema, inspect an item, prepare
 * a proposal, preview it and save it as a draft. Every route goes through Configure, which
 * attaches the OpenAPI name and text, CLI command metadata and one shared authorization policy.
 * Each handler calls ContentStudioAuthoringService or IContentStudioAiService inside ExecuteAsync.
 * ExecuteAsync returns the handler's object as a 200 result and turns ContentStudioAiException
 * into a problem response. A proposal is prepared first, and the preview and save-draft routes
 * then address it by the returned id.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using OrchardCore.Modules;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using ZenriTra.OrchardCore.ContentStudio.Core.Permissions;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using OrchardCore.Security;
using OrchardCore.RemoteManagement;
using System.Security.Claims;
using System.Linq;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.OpenApi;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

/// <summary>
/// The startup only runs when this Orchard feature is enabled for the tenant, so the routes and
/// capability provider exist only then.
/// </summary>
[Feature("ZenriTra.OrchardCore.ContentStudio.RemoteManagement")]
public sealed class ContentStudioRemoteManagementStartup : StartupBase
{
    public override void ConfigureServices(IServiceCollection services)
    {
        // The provider is registered as a singleton, so one instance serves every request in the
        // tenant.
        services.AddSingleton<IRemoteManagementCapabilityProvider, ContentStudioAuthoringCapabilityProvider>();
    }

    public override void Configure(IApplicationBuilder app, IEndpointRouteBuilder routes, IServiceProvider serviceProvider)
    {
        // The last argument is the CLI verb. Configure also uses it to decide which positional
        // argument the command takes.
        Configure(routes.MapGet("api/content-studio/authoring/types", ListTypesAsync),
            "ApiListContentStudioAuthoringTypes",
            ContentStudioRemoteAuthoringContract.TypesListSummary,
            "types-list");
        Configure(routes.MapGet("api/content-studio/authoring/content", SearchAsync),
            "ApiSearchContentStudioAuthoringContent",
            ContentStudioRemoteAuthoringContract.SearchSummary,
            "content-search");
        Configure(routes.MapGet("api/content-studio/authoring/schema", SchemaAsync),
            "ApiGetContentStudioAuthoringSchema",
            ContentStudioRemoteAuthoringContract.SchemaSummary,
            "schema-show");
        Configure(routes.MapGet("api/content-studio/authoring/content/{contentItemId}", InspectAsync),
            "ApiInspectContentStudioAuthoringContent",
            ContentStudioRemoteAuthoringContract.InspectSummary,
            "content-inspect");
        // Passing input: true makes the CLI read optional JSON from stdin and adds the proposal
        // request schema to the OpenAPI operation. Accepts declares the JSON body type.
        Configure(routes.MapPost("api/content-studio/authoring/proposals", ProposeAsync),
            "ApiPrepareContentStudioAuthoringProposal",
            ContentStudioRemoteAuthoringContract.PrepareSummary,
            "proposals-prepare", input: true,
            description: ContentStudioRemoteAuthoringContract.PrepareDescription)
            .Accepts<ContentStudioRemoteProposalRequest>("application/json");
        Configure(routes.MapPost("api/content-studio/authoring/proposals/{id}/preview", PreviewAsync),
            "ApiPreviewContentStudioAuthoringProposal",
            ContentStudioRemoteAuthoringContract.PreviewSummary,
            "proposals-preview",
            description: ContentStudioRemoteAuthoringContract.PreviewDescription);
        Configure(routes.MapPost("api/content-studio/authoring/proposals/{id}/save-draft", SaveDraftAsync),
            "ApiSaveContentStudioAuthoringProposalAsDraft",
            ContentStudioRemoteAuthoringContract.SaveDraftSummary,
            "proposals-save-draft",
            description: ContentStudioRemoteAuthoringContract.SaveDraftDescription);
    }

    // No endpoint accepts or describes a publish action. Publication remains
    // in the separate Content Studio/Orchard review flow.
    private static RouteHandlerBuilder Configure(
        RouteHandlerBuilder builder,
        string operationId,
        string summary,
        string verb,
        bool input = false,
        string? description = null)
    {
        // Every command is grouped under "studio authoring", so the verb becomes the final word,
        // for example "studio authoring proposals-preview".
        var metadata = new CliOperationMetadata(["studio", "authoring"], verb)
        {
            Capability = "content-studio-authoring",
            InputMode = input ? CliInputMode.OptionalJsonStdin : CliInputMode.None,
        };
        // The argument name must match the route template's parameter: {contentItemId} for
        // content-inspect and {id} for the two proposal routes. It is bound at position 0. A new
        // route with a path parameter needs its verb added here.
        if (verb is "content-inspect" or "proposals-preview" or "proposals-save-draft")
        {
            metadata.Arguments.Add(new CliArgumentMetadata(
                verb == "content-inspect" ? "contentItemId" : "id", 0));
        }

        // When no description is given, the summary is reused as the description.
        builder
            .WithName(operationId)
            .WithTags("Content Studio Authoring")
            .WithSummary(summary)
            .WithDescription(description ?? summary)
            .WithCliCommand(metadata);
        if (input)
        {
            // The transformer runs whenever the OpenAPI document is generated, and only for routes
            // flagged as taking input.
            builder.AddOpenApiOperationTransformer((operation, _, _) =>
            {
                ContentStudioRemoteAuthoringContract.ApplyProposalRequestSchema(operation);
                return Task.CompletedTask;
            });
        }

        // Antiforgery is off because callers use the "Api" authentication scheme rather than a
        // browser form. The three permission requirements are separate, so the caller must hold
        // all of them.
        return builder
            .DisableAntiforgery()
            .RequireAuthorization(policy => policy
                .AddAuthenticationSchemes("Api")
                .RequireAuthenticatedUser()
                .AddRequirements(new PermissionRequirement(RemoteManagementPermissions.AccessRemoteManagement))
                .AddRequirements(new PermissionRequirement(ContentStudioPermissions.UseContentStudio))
                .AddRequirements(new PermissionRequirement(ContentStudioPermissions.UseContentStudioRemoteAuthoring)))
            .ProducesProblem(400)
            .ProducesProblem(401)
            .ProducesProblem(403)
            .ProducesProblem(404)
            .ProducesProblem(409);
    }

    private static Task<IResult> ListTypesAsync(
        HttpContext context,
        ContentStudioAuthoringService authoring) => ExecuteAsync(() => authoring.ListTypesAsync(context.User));

    /// <summary>
    /// query is optional and comes from the query string. A missing value reaches the service as
    /// null, and RequestAborted lets a dropped client cancel the search.
    /// </summary>
    private static Task<IResult> SearchAsync(
        HttpContext context,
        ContentStudioAuthoringService authoring,
        string? query = null) => ExecuteAsync(() => authoring.SearchAsync(context.User, query, context.RequestAborted));

    /// <summary>
    /// Repeated contentTypes query values bind to the array. A missing parameter becomes an empty
    /// array, so the service never receives null.
    /// </summary>
    private static Task<IResult> SchemaAsync(
        HttpContext context,
        ContentStudioAuthoringService authoring,
        string[]? contentTypes = null) => ExecuteAsync(() => authoring.GetSchemaAsync(context.User, contentTypes ?? []));

    private static Task<IResult> InspectAsync(
        HttpContext context,
        ContentStudioAuthoringService authoring,
        string contentItemId) => ExecuteAsync(() => authoring.InspectAsync(context.User, contentItemId));

    private static Task<IResult> ProposeAsync(
        HttpContext context,
        ContentStudioAuthoringService authoring,
        [FromBody] ContentStudioRemoteProposalRequest request) => ExecuteAsync(async () =>
    {
        // A null body is reported as a 400 problem before any size check or service call.
        if (request is null)
        {
            throw new ContentStudioAiException("A proposal body is required.", "ai_request_invalid", 400);
        }

        // The size is measured by re-serializing the bound request to UTF-8, not from the raw
        // request. For example, a change set that serializes to 300000 bytes exceeds 262144 (256
        // KiB) and is rejected with 413.
        var serializedLength = JsonSerializer.SerializeToUtf8Bytes(request).Length;
        if (serializedLength > 262144)
        {
            throw new ContentStudioAiException("The proposed change set is too large.", "ai_request_too_large", 413);
        }

        var proposal = await authoring.PrepareProposalAsync(context.User, request, context.RequestAborted);
        // The changes are projected through CreateChangePreview into sanitized previews, so raw
        // change data is not returned. The projection is lazy and runs when the result is
        // serialized.
        return new
        {
            proposal.Id,
            proposal.Title,
            proposal.Summary,
            Changes = proposal.Changes.Select(ContentStudioRemoteAuthoringContract.CreateChangePreview),
            proposal.ExpiresUtc,
            snapshotTiming = "editable-operation-snapshots-before-Orchard-normalization",
            remoteLifetime = ContentStudioRemoteProposalLifetime.Create(proposal.ExpiresUtc),
            nextStep = "Call proposals-preview for human review in Content Studio. If the tenant enables AllowSaveDraft and the editor explicitly requests it, call proposals-save-draft. This operation did not save or publish.",
        };
    });

    // Explicit save only; no preview/publish call is performed here.
    private static Task<IResult> SaveDraftAsync(
        HttpContext context,
        ContentStudioAuthoringService authoring,
        IContentStudioAiService assistant,
        string id) => ExecuteAsync(async () =>
    {
        // The proposal is read before saving so the response can report its ExpiresUtc and
        // lifetime. Any exception thrown here stops the handler before SaveRemoteDraftAsync runs.
        var proposal = authoring.GetRemoteProposal(context.User, id);
        // Saved and Published are echoed from the service result, not computed here.
        var result = await assistant.SaveRemoteDraftAsync(context.User, id, context.RequestAborted);
        return new
        {
            proposalId = id,
            result.ContentItemId,
            result.ContentType,
            result.VersionTag,
            result.Saved,
            result.Published,
            proposal.ExpiresUtc,
            RemoteLifetime = ContentStudioRemoteProposalLifetime.Create(proposal.ExpiresUtc),
            NextStep = "The proposal was saved as a draft. It was not published. Open the saved item in Content Studio to review it.",
        };
    });

    // No OrchardCore publish endpoint is invoked: preview cannot publish.
    private static Task<IResult> PreviewAsync(
        HttpContext context,
        ContentStudioAuthoringService authoring,
        IContentStudioAiService assistant,
        ContentStudioPreviewCache previewCache,
        string id) => ExecuteAsync(async () =>
    {
        // The enabled check comes first, so a disabled workspace gets 403 before any proposal
        // lookup or preview work.
        if (!authoring.Options.Enabled)
        {
            throw new ContentStudioAiException("Remote editing is disabled for this workspace.", "remote_authoring_disabled", 403);
        }

        // Keep the preview target bound to the still-pending registered proposal.
        var proposal = authoring.GetRemoteProposal(context.User, id);
        // The preview is built from the proposal id. Its ContentItem is what gets cached for the
        // preview URL.
        var preview = await assistant.PreviewAsync(context.User, id, context.RequestAborted);
        // The NameIdentifier claim keys the cache entry to this user. A missing or blank value
        // yields 401.
        var userId = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ContentStudioAiException("Sign in to preview editing proposals.", "ai_sign_in_required", 401);
        }
        // The returned token is the only key in the preview URL. previewExpiresInSeconds below is
        // a fixed 300 reported to the caller.
        var token = await previewCache.StoreAsync(preview.ContentItem, userId);
        var origin = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}";
        // The id is escaped with EscapeDataString, so characters such as '&' or '#' in it cannot
        // break the review query inside the URL fragment.
        return new
        {
            proposal.Id,
            proposal.Title,
            proposal.Summary,
            previewUrl = $"{origin}/api/content-studio/v1/content-preview/{token}",
            reviewUrl = $"{origin}/content-studio#/content?review={Uri.EscapeDataString(id)}",
            proposal.ExpiresUtc,
            previewExpiresInSeconds = 300,
            remoteLifetime = ContentStudioRemoteProposalLifetime.Create(proposal.ExpiresUtc),
            nextStep = "Preview only. The editor must sign in and explicitly choose whether to save or publish.",
        };
    });

    /// <summary>
    /// Only ContentStudioAiException is turned into a problem result; any other exception
    /// propagates to the ASP.NET Core pipeline.
    /// </summary>
    private static async Task<IResult> ExecuteAsync(Func<Task<object>> action)
    {
        try
        {
            return Results.Ok(await action());
        }
        catch (ContentStudioAiException ex)
        {
            var extensions = new Dictionary<string, object?> { ["code"] = ex.Code };
            // The errors extension is added only when the exception carries at least one error.
            // Otherwise the body has just the code.
            if (ex.Errors.Count > 0)
            {
                extensions["errors"] = ex.Errors;
            }

            // The status code comes from the exception, for example 413 from the size check or 401
            // from the missing user id, under one fixed title.
            return Results.Problem(ex.Message, statusCode: ex.StatusCode, title: "Content Studio authoring request failed", extensions: extensions);
        }
    }
}
