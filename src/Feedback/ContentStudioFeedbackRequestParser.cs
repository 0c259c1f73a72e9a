/*
 * Checks a feedback request field by field in a fixed order: message, route, ids, content type,
 * context, screenshot. It stops at the first invalid field and returns a failure code with a
 * readable detail. Optional strings are trimmed, and blank ones become null. A successful result
 * carries the trimmed values and the context as a JsonObject.
 */
using System.Text.Json.Nodes;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Feedback;

/// <summary>Checks a feedback request field by field and trims what it keeps.</summary>
public static class ContentStudioFeedbackRequestParser
{
    /// <summary>The longest screenshot data URL: what fits in the 2.2 MB request beside the other fields.</summary>
    public const int MaxScreenshotLength = 2_000_000;

    /// <summary>
    /// Only PNG, JPEG and WebP base64 data URLs match. Any other image type fails.
    /// </summary>
    private static readonly string[] ScreenshotPrefixes =
    [
        "data:image/png;base64,",
        "data:image/jpeg;base64,",
        "data:image/webp;base64,",
    ];

    public static ContentStudioFeedbackParseResult Parse(SubmitFeedbackRequest request)
    {
        // The message is required. Null, empty or all-whitespace after trimming fails.
        var message = request.Message?.Trim();
        if (string.IsNullOrEmpty(message))
        {
            return Fail("feedback_message_required", "Write a message.");
        }

        // The route is kept as trimmed text with no format check.
        var route = NullIfEmpty(request.Route);

        var contentItemId = NullIfEmpty(request.ContentItemId);
        // Ids may hold only ASCII letters, digits, hyphens and underscores. For example,
        // "4abc-9_X" passes and "a b" fails.
        if (contentItemId is not null && !IsId(contentItemId))
        {
            return Fail("feedback_content_item_id_invalid", "The content item id is not valid.");
        }

        var contentItemVersionId = NullIfEmpty(request.ContentItemVersionId);
        if (contentItemVersionId is not null && !IsId(contentItemVersionId))
        {
            return Fail("feedback_content_item_version_id_invalid", "The content item version id is not valid.");
        }

        var contentType = NullIfEmpty(request.ContentType);
        // Content type names allow ASCII letters, digits and underscores but, unlike ids, no
        // hyphens.
        if (contentType is not null && !contentType.All(character => char.IsAsciiLetterOrDigit(character) || character == '_'))
        {
            return Fail("feedback_content_type_invalid", "The content type is not a content type name.");
        }

        JsonObject? context = null;
        if (request.Context is not null)
        {
            // Any other JSON node, such as an array or a string, fails. An absent context stays
            // null.
            context = request.Context as JsonObject;
            if (context is null)
            {
                return Fail("feedback_context_invalid", "The context must be a JSON object.");
            }
        }

        // The screenshot is trimmed before the check, so surrounding spaces do not break the
        // prefix match.
        var screenshot = NullIfEmpty(request.Screenshot);
        if (screenshot is not null && !IsScreenshot(screenshot))
        {
            return Fail("feedback_screenshot_invalid", "The screenshot must be a PNG, JPEG or WebP image as a base64 data URL of at most 2 MB.");
        }

        // On success, ErrorCode is empty and ErrorDetail is null.
        return new(true, string.Empty, null, message, route, contentItemId, contentItemVersionId, contentType, context, screenshot);
    }

    private static bool IsId(string value)
        => value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    private static bool IsScreenshot(string value)
    {
        // The limit counts the whole data URL, prefix included, and is checked before any
        // decoding.
        if (value.Length > MaxScreenshotLength)
        {
            return false;
        }

        // The match ignores case, so "DATA:IMAGE/PNG;BASE64," is also accepted.
        var prefix = ScreenshotPrefixes.FirstOrDefault(candidate => value.StartsWith(candidate, StringComparison.OrdinalIgnoreCase));
        if (prefix is null)
        {
            return false;
        }

        // Only the payload after the matched prefix is decoded.
        var data = value[prefix.Length..];
        // A buffer as long as the text is always large enough, because base64 yields fewer bytes
        // than characters (8 characters decode to at most 6 bytes). The decoded bytes are
        // discarded, since only validity matters. An empty payload fails.
        return data.Length > 0 && Convert.TryFromBase64String(data, new byte[data.Length], out _);
    }

    /// <summary>
    /// Whitespace-only input counts as empty.
    /// </summary>
    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// A failure leaves every parsed field at its null default.
    /// </summary>
    private static ContentStudioFeedbackParseResult Fail(string code, string detail)
        => new(false, code, detail);
}

/// <summary>A parsed feedback request: either its fields, or the code and detail of the first field that is not valid.</summary>
public sealed record ContentStudioFeedbackParseResult(
    bool Succeeded,
    string ErrorCode,
    string? ErrorDetail,
    string? Message = null,
    string? Route = null,
    string? ContentItemId = null,
    string? ContentItemVersionId = null,
    string? ContentType = null,
    JsonObject? Context = null,
    string? Screenshot = null);
