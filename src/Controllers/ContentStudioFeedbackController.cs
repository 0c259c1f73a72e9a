using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenriTra.OrchardCore.ContentStudio.Api.Feedback;
using ZenriTra.OrchardCore.ContentStudio.Core.Feedback;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using OrchardCore.Environment.Shell;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Controllers;

/// <summary>
/// The entry point for user feedback.
/// </summary>
[ApiController]
[Authorize(Policy = "UseContentStudio")]
[Route("api/content-studio/v1")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class ContentStudioFeedbackController : ContentStudioApiControllerBase
{
    /// <summary>
    /// This is read once per process from the assembly's informational version attribute. It falls
    /// back to "unknown" when the attribute is absent.
    /// </summary>
    static readonly string StudioVersion = typeof(ContentStudioFeedbackController).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";

    private readonly IEnumerable<IContentStudioFeedbackSink> sinks;
    private readonly ContentStudioFeedbackRateLimiter rateLimiter;
    private readonly ShellSettings shellSettings;
    private readonly TimeProvider clock;
    private readonly ILogger<ContentStudioFeedbackController> logger;

    /// <summary>
    /// Creates the controller.
    /// </summary>
    /// <param name="sinks">Where feedback goes. The last registered sink stores the submission.</param>
    /// <param name="rateLimiter">The per-user attempt gate.</param>
    /// <param name="shellSettings">Names the tenant a report belongs to.</param>
    public ContentStudioFeedbackController(
        IEnumerable<IContentStudioFeedbackSink> sinks,
        ContentStudioFeedbackRateLimiter rateLimiter,
        ShellSettings shellSettings,
        TimeProvider timeProvider,
        ILogger<ContentStudioFeedbackController> logger)
    {
        this.sinks = sinks;
        this.rateLimiter = rateLimiter;
        this.shellSettings = shellSettings;
        clock = timeProvider;
        this.logger = logger;
    }

    /// <summary>Sends a piece of feedback for the signed-in user.</summary>
    /// <param name="request">The optional fields.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <response code="201">The feedback was stored, and the reference of what was saved is returned.</response>
    /// <response code="404">No sink is available, so there is nowhere to store it.</response>
    /// <response code="422">A provided field is not valid.</response>
    /// <response code="429">Too many submissions from this user recently.</response>
    /// <response code="503">The report could not be stored.</response>
    [HttpPost("feedback")]
    [ValidateAntiForgeryToken]
    [RequestSizeLimit(2_200_000)]
    public async Task<IActionResult> Submit([FromBody] SubmitFeedbackRequest request, CancellationToken cancellationToken)
    {
        // Only the last registered sink receives the submission, and earlier registrations are
        // ignored. With no sink at all the response is 404.
        var sink = sinks.LastOrDefault();
        if (sink is null)
        {
            return StudioProblem(StatusCodes.Status404NotFound, "Feedback is not available", "feedback_unavailable", null);
        }

        var user = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // The rate limit key is the NameIdentifier claim, then the identity name, then an empty
        // string. Callers with neither claim therefore share one key. The limit is applied before
        // parsing, so rejected submissions still use up attempts.
        if (!rateLimiter.TryAcquire(user ?? User.Identity?.Name ?? string.Empty))
        {
            return StudioProblem(
                StatusCodes.Status429TooManyRequests,
                "Too much feedback at once",
                "feedback_rate_limited",
                "Please wait a few minutes before sending more feedback.");
        }

        var parsed = ContentStudioFeedbackRequestParser.Parse(request);
        if (!parsed.Succeeded)
        {
            return StudioProblem(StatusCodes.Status422UnprocessableEntity, "The feedback could not be sent", parsed.ErrorCode, parsed.ErrorDetail);
        }

        // Message is taken as non-null once parsing has succeeded.
        var submission = new ContentStudioFeedbackSubmission
        {
            Tenant = shellSettings.Name,
            UserId = user,
            UserName = User.Identity?.Name,
            SubmittedUtc = clock.GetUtcNow().UtcDateTime,
            StudioVersion = StudioVersion,
            Message = parsed.Message!,
            Route = parsed.Route,
            ContentItemId = parsed.ContentItemId,
            ContentItemVersionId = parsed.ContentItemVersionId,
            ContentType = parsed.ContentType,
            Context = parsed.Context,
            Screenshot = parsed.Screenshot,
        };

        try
        {
            // The request's cancellation token is passed to the sink. Only
            // ContentStudioFeedbackUnavailableException becomes a 503, and other exceptions
            // propagate.
            var receipt = await sink.SubmitAsync(submission, cancellationToken);
            return StatusCode(StatusCodes.Status201Created, new SubmitFeedbackResponse(receipt.Reference));
        }
        catch (ContentStudioFeedbackUnavailableException exception)
        {
            logger.LogWarning(exception, "Content Studio feedback could not be stored.");
            return StudioProblem(
                StatusCodes.Status503ServiceUnavailable,
                "Feedback cannot be stored right now",
                "feedback_unavailable",
                "Your message was kept. Try again in a little while.");
        }
    }
}
