/*
 * Reads the studio taxonomy settings stored as JSON on a content item and checks the item's
 * taxonomy terms against them. Validate runs only when the type definition includes
 * ContentStudioTaxonomyPart. It parses the settings and clamps maxDepth, then requires a term
 * content type on TaxonomyPart. After that it walks the nested Terms arrays recursively and stops
 * at the first failure. GetEditorModel and RestoreEditorModel read the raw editor-model string and
 * write it back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal static class ContentStudioTaxonomyConfiguration
{
    public const int DefaultMaxDepth = 1;

    public static JsonObject Parse(ContentItem contentItem)
    {
        // When the item lacks the part, a default model with version 1 and maxDepth 1 is used.
        var settings = contentItem.TryGet<ContentStudioTaxonomyPart>(out var part)
            ? part.EditorModel
            : """
              {
                "version": 1,
                "maxDepth": 1
              }
              """;
        // Blank text, JSON that is not an object, and malformed JSON all fall through to the
        // default object returned below.
        if (!string.IsNullOrWhiteSpace(settings))
        {
            try
            {
                if (JsonNode.Parse(settings) is JsonObject value)
                {
                    // Missing or null keys get defaults, while any other stored keys are kept as
                    // they are.
                    value["version"] ??= 1;
                    value["maxDepth"] ??= DefaultMaxDepth;
                    return value;
                }
            }
            catch (JsonException)
            {
            }
        }

        return new JsonObject { ["version"] = 1, ["maxDepth"] = DefaultMaxDepth };
    }

    public static TaxonomyValidationResult Validate(
        ContentItem contentItem,
        ContentTypeDefinition definition)
    {
        // Types without the studio taxonomy part skip validation entirely.
        if (!IsEnabled(definition))
        {
            return TaxonomyValidationResult.Success;
        }

        return ValidateConfigured(contentItem, Parse(contentItem));
    }

    /// <summary>
    /// Returns the taxonomy editor-model JSON stored on ContentStudioTaxonomyPart.
    /// Returns null for content types that don't have the studio taxonomy part.
    /// </summary>
    public static string? GetEditorModel(
        ContentItem contentItem,
        ContentTypeDefinition definition)
    {
        if (!IsEnabled(definition))
        {
            return null;
        }

        if (contentItem.TryGet<ContentStudioTaxonomyPart>(out var part))
        {
            return part.EditorModel;
        }

        // The part may not exist yet; fall back to the default model.
        return
            """
            {
              "version": 1,
              "maxDepth": 1
            }
            """;
    }

    /// <summary>
    /// Writes the given editor model back to the taxonomy part when one is given.
    /// </summary>
    public static void RestoreEditorModel(ContentItem contentItem, string? editorModel)
    {
        // Null means there is nothing to restore, so the part is left as it is. An empty string is
        // still written.
        if (editorModel is null)
        {
            return;
        }

        contentItem.Alter<ContentStudioTaxonomyPart>(part =>
        {
            part.EditorModel = editorModel;
        });
    }

    /// <summary>
    /// Compares each part name with the part type's name using ordinal comparison.
    /// </summary>
    private static bool IsEnabled(ContentTypeDefinition definition)
        => definition.Parts.Any(part => string.Equals(
            part.PartDefinition.Name,
            nameof(ContentStudioTaxonomyPart),
            StringComparison.Ordinal));

    private static TaxonomyValidationResult ValidateConfigured(
        ContentItem contentItem,
        JsonObject settings)
    {
        // A maxDepth that can't be read as an int falls back to 1. Otherwise it is clamped to
        // 1..10, so 0 becomes 1 and 25 becomes 10.
        var maximumDepth = settings["maxDepth"] is JsonValue maxDepth &&
                           maxDepth.TryGetValue<int>(out var parsedDepth)
            ? Math.Clamp(parsedDepth, 1, 10)
            : DefaultMaxDepth;
        // A missing or non-object TaxonomyPart leaves taxonomy null. That makes termContentType
        // null, so the required-type failure is returned.
        var taxonomy = ((JsonObject)contentItem.Content)["TaxonomyPart"] as JsonObject;
        var termContentType = taxonomy?["TermContentType"]?.ToString();
        if (string.IsNullOrWhiteSpace(termContentType))
        {
            return new TaxonomyValidationResult(
                false,
                "taxonomy_term_type_required",
                "Choose a term content type in Orchard Admin before editing this taxonomy.");
        }

        // Top-level terms count as depth 1.
        return ValidateTerms(
            taxonomy?["Terms"] as JsonArray,
            contentItem.ContentItemId,
            termContentType,
            depth: 1,
            maximumDepth);
    }

    private static TaxonomyValidationResult ValidateTerms(
        JsonArray? terms,
        string taxonomyContentItemId,
        string termContentType,
        int depth,
        int maximumDepth)
    {
        if (terms is null)
        {
            return TaxonomyValidationResult.Success;
        }

        // Depth is checked only when the array has entries, so an empty Terms array just past the
        // limit still passes. For example, with maximumDepth 2, root terms are at depth 1 and
        // their children at depth 2. Any non-empty array at depth 3 fails.
        if (depth > maximumDepth && terms.Count > 0)
        {
            return new TaxonomyValidationResult(
                    false,
                    "taxonomy_depth_exceeded",
                $"This category and tag collection allows {maximumDepth} " +
                $"level{(maximumDepth == 1 ? string.Empty : "s")}. Move nested terms up before saving.");
        }

        // Entries that are not JSON objects are skipped without any checks.
        foreach (var term in terms.OfType<JsonObject>())
        {
            var contentType = term["ContentType"]?.ToString();
            // A missing ContentType gives null, which never equals the non-blank required type, so
            // the term fails.
            if (!string.Equals(contentType, termContentType, StringComparison.Ordinal))
            {
                return new TaxonomyValidationResult(
                    false,
                    "taxonomy_term_type_not_allowed",
                    $"The term type '{contentType}' is not allowed in this taxonomy. Expected '{termContentType}'.");
            }

            // Each term must point back to this taxonomy through its content item id.
            var termTaxonomyId = term["TermPart"]?["TaxonomyContentItemId"]?.ToString();
            if (!string.Equals(termTaxonomyId, taxonomyContentItemId, StringComparison.Ordinal))
            {
                return new TaxonomyValidationResult(
                    false,
                    "taxonomy_term_owner_invalid",
                    "Every term must belong to the taxonomy being edited.");
            }

            // Recursion is depth-first, and the first failing descendant's result is returned
            // unchanged.
            var childResult = ValidateTerms(
                term["Terms"] as JsonArray,
                taxonomyContentItemId,
                termContentType,
                depth + 1,
                maximumDepth);
            if (!childResult.Succeeded)
            {
                return childResult;
            }
        }

        return TaxonomyValidationResult.Success;
    }
}

internal sealed record TaxonomyValidationResult(
    bool Succeeded,
    string? Code,
    string? Detail)
{
    public static TaxonomyValidationResult Success { get; } = new(true, null, null);
}
