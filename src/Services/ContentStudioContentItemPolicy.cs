/*
 * Static rules shared by the content-item services: copying an editable title into display text,
 * hashing an item's state into a short revision string, and naming its publication status.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal static class ContentStudioContentItemPolicy
{
    public static void ApplyEditableDisplayText(ContentItem contentItem, ContentTypeDefinition typeDefinition)
    {
        var titlePart = typeDefinition.Parts.FirstOrDefault(candidate =>
            string.Equals(candidate.PartDefinition.Name, "TitlePart", StringComparison.Ordinal));
        if (titlePart is null)
        {
            return;
        }

        var titlePartSettings = titlePart.Settings["TitlePartSettings"] as JsonObject;
        var options = titlePartSettings?["Options"];
        var option = options?.ToString();
        // A missing Options value counts as editable; otherwise only the two numeric and two named
        // values listed qualify.
        var isEditable = options is null ||
            option is "0" or "Editable" or "3" or "EditableRequired";
        if (!isEditable)
        {
            return;
        }

        // A missing part or Title leaves DisplayText as an empty string rather than null.
        var title = ((JsonObject)contentItem.Content)[titlePart.Name]?["Title"]?.GetValue<string>();
        contentItem.DisplayText = title ?? string.Empty;
    }

    public static string CreateRevision(ContentItem contentItem, bool hasPublishedVersion)
    {
        // Any change to these fields, the published-version flag or the content JSON yields a
        // different revision; the "|" separators keep adjacent values from running together.
        var value = string.Concat(
            contentItem.ContentItemVersionId, "|",
            contentItem.DisplayText, "|",
            contentItem.ModifiedUtc?.ToString("O"), "|",
            contentItem.CreatedUtc?.ToString("O"), "|",
            contentItem.PublishedUtc?.ToString("O"), "|",
            contentItem.Published, "|",
            contentItem.Latest, "|",
            contentItem.Owner, "|",
            contentItem.Author, "|",
            hasPublishedVersion, "|",
            ((JsonObject)contentItem.Content).ToJsonString());

        // Keeps the first 24 lowercase hex characters, that is 96 of SHA-256's 256 bits.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 24);
    }

    /// <summary>
    /// A published item is "published"; an unpublished one with a published version is
    /// "published-with-draft"; otherwise "draft".
    /// </summary>
    public static string GetStatus(ContentItem item, bool hasPublishedVersion)
    {
        if (item.Published)
        {
            return "published";
        }

        return hasPublishedVersion ? "published-with-draft" : "draft";
    }

    /// <summary>
    /// The set must hold content item ids, since membership stands in for having a published
    /// version.
    /// </summary>
    public static string GetStatus(ContentItem item, ISet<string> publishedIds) =>
        GetStatus(item, publishedIds.Contains(item.ContentItemId));

    /// <summary>
    /// Wraps the value in double quotes, so abc becomes "abc".
    /// </summary>
    public static string QuoteVersionTag(string value) => $"\"{value}\"";
}
