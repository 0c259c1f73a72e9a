/*
 * Exercises the feedback endpoint over HTTP, and its parser and rate limiter directly. The HTTP
 * tests post through the shared host's writer clients and read the answers as JSON. A stored
 * submission is found by reading the host's YesSql store through reflection and matching the
 * reference the endpoint returned. The unit tests build requests and a limiter by hand, with
 * ManualClock as the TimeProvider, so the limiter's window can be stepped without waiting.
 */
using System.Collections;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ZenriTra.OrchardCore.ContentStudio.Api.Feedback;

namespace ZenriTra.OrchardCore.ContentStudio.Tests;

/// <summary>The host allows five feedback attempts per user in ten minutes: the editor makes two here, the admin six.</summary>
[Collection(StudioCollection.Name)]
public sealed class FeedbackTests(StudioHost host)
{
    private const string Feedback = "/api/content-studio/v1/feedback";

    [Fact]
    public async Task SendFeedbackStoresTheSubmissionAndAnswersItsReference()
    {
        var writer = await host.WriterAsync("editor");
        var message = $"Feedback {Guid.NewGuid():N}";

        // The message is padded on both sides; the exact quoted value checked below shows the
        // stored text was trimmed.
        var response = await writer.PostAsJsonAsync(Feedback, new
        {
            message = $"  {message}  ",
            route = "/content/about-page",
            contentItemId = "about-page",
            contentType = "Page",
            context = new { panel = "editor" },
            screenshot = "data:image/png;base64,iVBORw0KGgo=",
        });

        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        // The reference from the 201 body is the only link to the stored document, and it must
        // match exactly one entry in the store.
        var reference = (await response.Content.ReadFromJsonAsync<JsonObject>())!["reference"]!.GetValue<string>();
        var stored = Assert.Single(StoredDocuments(), document => document.Contains(reference, StringComparison.Ordinal));
        Assert.Contains($"\"{message}\"", stored);
        // The signed-in user's id, the value Default, the route and the screenshot's base64
        // payload must all reach the stored document.
        foreach (var value in new[] { "editor-user-id", "Default", "/content/about-page", "iVBORw0KGgo" })
        {
            Assert.Contains(value, stored);
        }
    }

    [Fact]
    public async Task EmptyMessageIs422WithTheParserCode()
    {
        var writer = await host.WriterAsync("editor");

        // Three spaces trim to an empty message, so the parser rejects it and the answer carries
        // its code.
        var response = await writer.PostAsJsonAsync(Feedback, new { message = "   ", route = "/content" });

        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
        Assert.Equal("feedback_message_required", (await response.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());
    }

    [Fact]
    public async Task EveryAttemptCountsAndTheSixthWithinTheWindowIs429()
    {
        // The admin's attempts are counted apart from the editor's, because the limiter counts per
        // user across the whole shared host.
        var writer = await host.WriterAsync("admin");
        for (var attempt = 0; attempt < ContentStudioFeedbackRateLimiter.MaxAttempts; attempt++)
        {
            // Each empty message fails parsing with 422 yet still uses up an attempt.
            Assert.Equal(HttpStatusCode.UnprocessableEntity, (await writer.PostAsJsonAsync(Feedback, new { message = "" })).StatusCode);
        }

        // The limit applies even to a valid message, so the attempt right after MaxAttempts
        // failures gets 429.
        var response = await writer.PostAsJsonAsync(Feedback, new { message = "one more" });

        Assert.Equal(HttpStatusCode.TooManyRequests, response.StatusCode);
        Assert.Equal("feedback_rate_limited", (await response.Content.ReadFromJsonAsync<JsonObject>())!["code"]!.GetValue<string>());
    }

    [Fact]
    public void ParserTrimsFieldsAndRejectsWhatTheirNamesRuleOut()
    {
        // The message is 10,000 m's plus a space, so trimming leaves exactly 10,000 characters and
        // that length is accepted. A whitespace-only route becomes null rather than an empty
        // string, and ContentType is trimmed to Page.
        var parsed = ContentStudioFeedbackRequestParser.Parse(new SubmitFeedbackRequest(new string('m', 10_000) + " ", " ", ContentType: " Page "));
        Assert.True(parsed.Succeeded);
        Assert.Equal(10_000, parsed.Message!.Length);
        Assert.Null(parsed.Route);
        Assert.Equal("Page", parsed.ContentType);

        // Each case has a valid message and one bad field, so the code names that field. The bad
        // values are a space in an id, a slash in a version id, a space in a type name, a JSON
        // array as context, a non-image data URL, a payload that is not base64, and a screenshot
        // that passes MaxScreenshotLength once its prefix is counted.
        Assert.Equal("feedback_content_item_id_invalid", Fail(new("m", ContentItemId: "about page")));
        Assert.Equal("feedback_content_item_version_id_invalid", Fail(new("m", ContentItemVersionId: "v/1")));
        Assert.Equal("feedback_content_type_invalid", Fail(new("m", ContentType: "Blog Post")));
        Assert.Equal("feedback_context_invalid", Fail(new("m", Context: new JsonArray(1))));
        Assert.Equal("feedback_screenshot_invalid", Fail(new("m", Screenshot: "data:text/plain;base64,aGk=")));
        Assert.Equal("feedback_screenshot_invalid", Fail(new("m", Screenshot: "data:image/png;base64,not base64!")));
        Assert.Equal("feedback_screenshot_invalid", Fail(new("m", Screenshot: "data:image/png;base64," + new string('A', ContentStudioFeedbackRequestParser.MaxScreenshotLength))));
    }

    [Fact]
    public void RateLimiterCountsPerUserAndForgetsAttemptsAfterTheWindow()
    {
        // The clock starts at the Unix epoch, and each granted attempt moves it one minute, so
        // attempts land at minutes 0, 1, 2 and so on.
        var clock = new ManualClock();
        var limiter = new ContentStudioFeedbackRateLimiter(clock);
        for (var attempt = 0; attempt < ContentStudioFeedbackRateLimiter.MaxAttempts; attempt++)
        {
            Assert.True(limiter.TryAcquire("one"));
            clock.Now += TimeSpan.FromMinutes(1);
        }

        // After MaxAttempts grants the next one is refused, while another user still has a full
        // allowance.
        Assert.False(limiter.TryAcquire("one"));
        Assert.True(limiter.TryAcquire("two"));
        // Take five attempts and a ten-minute window: grants come at minutes 0 to 4 and a refusal
        // at 5. At minute 10 the attempt from minute 0 has left the window, so one grant succeeds,
        // and the next is refused.
        clock.Now = DateTimeOffset.UnixEpoch + ContentStudioFeedbackRateLimiter.Window;
        Assert.True(limiter.TryAcquire("one"));
        Assert.False(limiter.TryAcquire("one"));
    }

    /// <summary>
    /// Parses a request that must fail and returns its error code, so each check above fits on one
    /// line.
    /// </summary>
    private static string Fail(SubmitFeedbackRequest request)
    {
        var parsed = ContentStudioFeedbackRequestParser.Parse(request);
        Assert.False(parsed.Succeeded);
        return parsed.ErrorCode;
    }

    /// <summary>The documents the host's YesSql store holds, as text.</summary>
    private IEnumerable<string> StoredDocuments()
    {
        // Store is found by name in YesSql's assembly and resolved from the host's services by
        // that concrete type, then its non-public Documents property is read. A rename inside
        // YesSql makes this helper throw rather than return an empty result.
        var storeType = typeof(YesSql.ISession).Assembly.GetType("YesSql.Store", throwOnError: true)!;
        var documents = storeType.GetProperty("Documents", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(host.Services.GetRequiredService(storeType));
        // Each document becomes its ToString text so tests can search it with plain string
        // matching; ToArray takes a snapshot.
        return ((IEnumerable)documents!).Cast<object>().Select(document => document.ToString()!).ToArray();
    }

    /// <summary>
    /// A TimeProvider whose GetUtcNow returns the settable Now, so a test can move time forward or
    /// back directly.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UnixEpoch;

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
