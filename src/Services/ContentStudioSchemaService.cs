/*
 * Builds a per-user schema of the content model by listing every content type definition, working
 * out the user's capabilities for each type and keeping only the types the user can see. Each
 * remaining type is mapped to a schema record with its parts, fields and deep-cloned settings. The
 * names, stereotypes and term types of editable types are gathered once and passed into part
 * mapping, where they limit which content a bag, menu or taxonomy part may offer. A revision hash
 * is computed over every definition, hidden ones included, together with the extension catalog
 * revision.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using Microsoft.AspNetCore.Authorization;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentManagement.Metadata.Settings;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

public sealed partial class ContentStudioSchemaService : IContentStudioSchemaService
{
    private const string ValueKey = "Value";

    /// <summary>
    /// Default value keys by field type name, used only when the extension catalog resolves no
    /// editor for a field. Lookup is ordinal, so a name that differs in case gets an empty key
    /// list.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> FieldValueKeys =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["BooleanField"] = [ValueKey],
            ["ContentPickerField"] = ["ContentItemIds"],
            ["DateField"] = [ValueKey],
            ["DateTimeField"] = [ValueKey],
            ["EditorJsField"] = ["Data"],
            ["GeoPointField"] = ["Latitude", "Longitude"],
            ["HtmlField"] = ["Html"],
            ["LinkField"] = ["Url", "Text", "Target"],
            ["LocalizationSetContentPickerField"] = ["LocalizationSets"],
            ["MarkdownField"] = ["Markdown"],
            ["MediaField"] = ["Paths", "MediaTexts", "AttachedFileNames", "Anchors"],
            ["MultiTextField"] = ["Values"],
            ["NumericField"] = [ValueKey],
            ["TaxonomyField"] = ["TaxonomyContentItemId", "TermContentItemIds"],
            ["TextField"] = ["Text"],
            ["TimeField"] = [ValueKey],
            ["UserPickerField"] = ["UserIds"],
            ["YoutubeField"] = ["EmbeddedAddress", "RawAddress"],
        };

    private readonly IContentDefinitionManager _contentDefinitionManager;
    private readonly IAuthorizationService _authorizationService;
    /// <summary>
    /// Resolves field editors and supplies the revision that is folded into the schema revision.
    /// </summary>
    private readonly IContentStudioExtensionCatalog _extensionCatalog;

    public ContentStudioSchemaService(
        IContentDefinitionManager contentDefinitionManager,
        IAuthorizationService authorizationService,
        IContentStudioExtensionCatalog extensionCatalog)
    {
        _contentDefinitionManager = contentDefinitionManager;
        _authorizationService = authorizationService;
        _extensionCatalog = extensionCatalog;
    }

    public async Task<SchemaResponse> BuildAsync(ClaimsPrincipal user)
    {
        // FindFirstValue returns null when the user has no name identifier claim, and that null is
        // passed on unchanged to the capability lookup.
        var definitionsTask = _contentDefinitionManager.ListTypeDefinitionsAsync();
        var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);

        // Ordinal sorting fixes both the order in which capabilities are evaluated and the order
        // fed into the revision hash, so the same model always yields the same string.
        var definitions = (await definitionsTask)
            .OrderBy(definition => definition.Name, StringComparer.Ordinal)
            .ToArray();

        var capabilities = new Dictionary<string, TypeCapabilities>(StringComparer.Ordinal);
        foreach (var definition in definitions)
        {
            // Capabilities are awaited one type at a time, and every definition gets an entry,
            // including types that are filtered out below.
            capabilities[definition.Name] = await GetCapabilitiesAsync(user, userId, definition);
        }

        // Custom settings types are dropped unless they are Content Studio settings. A type then
        // stays only if at least one of the four capability flags is set.
        var definitionsWithContentPermissions = definitions
            .Where(definition =>
                !ContentStudioContentTypeClassification.IsCustomSettings(definition) ||
                ContentStudioContentTypeClassification.IsContentStudioSettings(definition))
            .Where(definition => IsVisible(capabilities[definition.Name]))
            .ToArray();

        // CanEdit is one of the visibility flags, so every editable type has already passed the
        // visibility filter.
        var editableDefinitions = definitionsWithContentPermissions
            .Where(definition => capabilities[definition.Name].CanEdit)
            .ToArray();

        var editableNames = editableDefinitions.Select(static definition => definition.Name).ToHashSet(StringComparer.Ordinal);
        // Stereotypes are matched case-insensitively and type names ordinally; blank stereotypes
        // are ignored.
        var editableStereotypes = editableDefinitions
            .Select(static definition => definition.GetStereotype())
            .Where(static stereotype => !string.IsNullOrWhiteSpace(stereotype))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var editableTaxonomyTermTypes = editableDefinitions
            .Where(ContentStudioContentTypeClassification.HasTermPart)
            .Select(static definition => definition.Name)
            .ToHashSet(StringComparer.Ordinal);

        var types = new Dictionary<string, ContentTypeSchema>(StringComparer.Ordinal);
        foreach (var definition in definitionsWithContentPermissions)
        {
            // When the type has no ContentStudioPart this is null, and ParseStudioSettings then
            // returns the default editor model.
            var studioPart = definition.Parts.FirstOrDefault(static part =>
                string.Equals(part.PartDefinition.Name, "ContentStudioPart", StringComparison.Ordinal));
            // The four Content Studio parts hold studio configuration rather than content, so they
            // are left out of the part list.
            var parts = definition.Parts
                .Where(part => !string.Equals(part.PartDefinition.Name, "ContentStudioPart", StringComparison.Ordinal) &&
                    !string.Equals(part.PartDefinition.Name, "ContentStudioMenuPart", StringComparison.Ordinal) &&
                    !string.Equals(part.PartDefinition.Name, "ContentStudioTaxonomyPart", StringComparison.Ordinal) &&
                    !string.Equals(part.PartDefinition.Name, "ContentStudioSettingsPart", StringComparison.Ordinal))
                .Select(part => MapPart(part, editableNames, editableStereotypes, editableTaxonomyTermTypes))
                .ToArray();

            types[definition.Name] = new ContentTypeSchema(
                definition.Name,
                definition.DisplayName,
                NullIfEmpty(definition.GetDescription()),
                NullIfEmpty(definition.GetStereotype()),
                new ContentTypeFlags(
                    definition.IsCreatable(),
                    definition.IsListable(),
                    definition.IsDraftable(),
                    definition.IsVersionable(),
                    definition.IsSecurable()),
                capabilities[definition.Name],
                parts,
                CloneSettings(definition.Settings),
                ParseStudioSettings(studioPart));
        }

        // The revision is computed from the full sorted list, not just the visible types, so a
        // change to a hidden type also changes it.
        return new SchemaResponse(CreateDefinitionRevision(definitions, _extensionCatalog.Revision), types);
    }

    private static bool IsVisible(TypeCapabilities capabilities) =>
        capabilities.CanList || capabilities.CanView || capabilities.CanCreate || capabilities.CanEdit;

    /// <summary>
    /// Maps one part and restricts its allowed children to types the user can edit. For example, a
    /// BagPart listing ["Card", "Hero"] when only Card is editable yields ["Card"].
    /// </summary>
    private ContentPartSchema MapPart(
        ContentTypePartDefinition part,
        HashSet<string> editableNames,
        HashSet<string> editableStereotypes,
        HashSet<string> editableTaxonomyTermTypes)
    {
        var settings = part.GetSettings<ContentTypePartSettings>();
        var fields = part.PartDefinition.Fields.Select(MapField).ToArray();
        var partTypeName = part.PartDefinition.Name;
        var isBag = string.Equals(partTypeName, "BagPart", StringComparison.Ordinal);
        var isMenu = string.Equals(partTypeName, "MenuItemsListPart", StringComparison.Ordinal);
        var isTaxonomy = string.Equals(partTypeName, "TaxonomyPart", StringComparison.Ordinal);
        var partKind = GetPartKind(isBag, isMenu, isTaxonomy, fields.Length > 0);
        // For every part other than a bag, menu or taxonomy, both contained lists stay null rather
        // than empty.
        var containedContentTypes = isBag
            ? GetStringArray(part.Settings, "BagPartSettings", "ContainedContentTypes")
                .Where(editableNames.Contains)
                .ToArray()
            : null;
        var containedStereotypes = isBag
            ? GetStringArray(part.Settings, "BagPartSettings", "ContainedStereotypes")
                .Where(editableStereotypes.Contains)
                .ToArray()
            : null;
        if (isMenu)
        {
            // For a menu, contained types stay null and the stereotype list is either exactly
            // MenuItem or empty, whatever the part settings say.
            containedStereotypes = editableStereotypes.Contains("MenuItem")
                ? ["MenuItem"]
                : [];
        }
        else if (isTaxonomy)
        {
            // A taxonomy part ignores its own settings and is offered every editable type that has
            // a term part.
            containedContentTypes = [.. editableTaxonomyTermTypes];
            containedStereotypes = [];
        }

        return new ContentPartSchema(
            part.Name,
            partTypeName,
            part.DisplayName(),
            NullIfEmpty(part.Description()),
            NullIfEmpty(settings.Position),
            NullIfEmpty(part.Editor()),
            NullIfEmpty(part.DisplayMode()),
            partKind,
            fields,
            containedContentTypes,
            containedStereotypes,
            MergePartAISettings(part));
    }

    /// <summary>
    /// Checks run in a fixed order, so a BagPart that also has fields is still reported as "bag".
    /// Only a plain part falls through to the field check.
    /// </summary>
    private static string GetPartKind(bool isBag, bool isMenu, bool isTaxonomy, bool hasFields)
    {
        if (isBag)
        {
            return "bag";
        }

        if (isMenu)
        {
            return "menu";
        }

        if (isTaxonomy)
        {
            return "taxonomy";
        }

        return hasFields ? "field-container" : "part";
    }

    /// <summary>
    /// An editor resolved from the extension catalog takes precedence over the built-in keys. For
    /// example, a TextField with no extension editor gets ["Text"], and an unknown field type gets
    /// [].
    /// </summary>
    private ContentFieldSchema MapField(ContentPartFieldDefinition field)
    {
        var settings = field.GetSettings<ContentPartFieldSettings>();
        var fieldTypeName = field.FieldDefinition.Name;
        var editor = _extensionCatalog.ResolveFieldEditor(fieldTypeName, field.Editor());
        var valueKeys = editor?.Editor.ValueKeys
            ?? (FieldValueKeys.TryGetValue(fieldTypeName, out var defaultValueKeys) ? defaultValueKeys : []);
        // The adapter is only produced when an extension editor was resolved.
        var adapter = editor is null
            ? null
            : new ContentFieldEditorAdapter(
                editor.Extension.Id,
                editor.Editor.Id,
                editor.Editor.ElementName);

        return new ContentFieldSchema(
            field.Name,
            fieldTypeName,
            field.DisplayName(),
            NullIfEmpty(field.Description()),
            NullIfEmpty(settings.Position),
            NullIfEmpty(field.Editor()),
            NullIfEmpty(field.DisplayMode()),
            valueKeys,
            adapter,
            CloneSettings(field.Settings));
    }

    /// <summary>
    /// Returns an empty array when the group is missing, the property is missing or the property is
    /// not an array. Null and blank entries are dropped, and a non-string element makes GetValue
    /// throw.
    /// </summary>
    private static string[] GetStringArray(System.Text.Json.Nodes.JsonObject settings, string group, string property)
    {
        if (settings[group] is not System.Text.Json.Nodes.JsonObject nested ||
            nested[property] is not System.Text.Json.Nodes.JsonArray array)
        {
            return [];
        }

        return array
            .Select(static value => value?.GetValue<string>())
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>()
            .ToArray();
    }

    /// <summary>
    /// The deep copy keeps the returned settings from sharing nodes with the definition, so writes
    /// such as the guidance merge never alter the stored definition.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject CloneSettings(System.Text.Json.Nodes.JsonObject settings) =>
        (System.Text.Json.Nodes.JsonObject)settings.DeepClone();

    /// <summary>
    /// Combines the part definition's reusable AI guidance with the type-level part override, and
    /// returns the part settings untouched when no reusable guidance exists.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject MergePartAISettings(ContentTypePartDefinition part)
    {
        var settings = CloneSettings(part.Settings);
        var reusableGuidance = part.PartDefinition.Settings["ContentStudioAISettings"] as System.Text.Json.Nodes.JsonObject;
        if (reusableGuidance is null)
        {
            return settings;
        }

        // Cloned so that the assignments below do not modify the part definition's settings.
        var mergedGuidance = (System.Text.Json.Nodes.JsonObject)reusableGuidance.DeepClone();
        var partGuidance = settings["ContentStudioAISettings"] as System.Text.Json.Nodes.JsonObject;
        if (partGuidance is not null)
        {
            // Part guidance is the editor override, but it may be a complete
            // default object. Non-empty values take precedence; blanks fall
            // back to the reusable definition.
            foreach (var item in partGuidance)
            {
                // Null values are skipped, non-string values are always copied, and strings are
                // copied only when not blank. For example, reusable {Prompt:"A"} with part
                // {Prompt:""} keeps "A", while part {Enabled:false} overrides a reusable true.
                if (item.Value is not null &&
                    (item.Value is not System.Text.Json.Nodes.JsonValue value ||
                        !value.TryGetValue<string>(out var text) || !string.IsNullOrWhiteSpace(text)))
                {
                    mergedGuidance[item.Key] = item.Value.DeepClone();
                }
            }
        }

        // Either storage layer can disable guidance, so an enabled result
        // requires both to agree.
        if (!IsAIGuidanceEnabled(reusableGuidance) || !IsAIGuidanceEnabled(partGuidance))
        {
            // For example, reusable Enabled true and part Enabled false give false, even though
            // the merge above may already have copied something else.
            mergedGuidance["Enabled"] = false;
        }

        // The merged object replaces the part's own guidance object in the cloned settings.
        settings["ContentStudioAISettings"] = mergedGuidance;
        return settings;
    }

    /// <summary>
    /// A null object or a missing Enabled counts as enabled. A present value that is not a JSON
    /// boolean, such as the string "true", counts as disabled.
    /// </summary>
    private static bool IsAIGuidanceEnabled(System.Text.Json.Nodes.JsonObject? guidance) =>
        guidance?["Enabled"] is not { } enabledNode ||
        (enabledNode is System.Text.Json.Nodes.JsonValue value &&
            value.TryGetValue<bool>(out var enabled) &&
            enabled);

    /// <summary>
    /// Falls back to {"version": 1} when there is no studio part, the editor model is blank, the
    /// JSON is not an object (for example an array) or it fails to parse.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject ParseStudioSettings(ContentTypePartDefinition? studioPart)
    {
        var editorModel = studioPart?.GetSettings<ContentStudioPartSettings>().EditorModel;
        if (string.IsNullOrWhiteSpace(editorModel))
        {
            return new System.Text.Json.Nodes.JsonObject { ["version"] = 1 };
        }

        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(editorModel);
            return node as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject { ["version"] = 1 };
        }
        catch (System.Text.Json.JsonException)
        {
            return new System.Text.Json.Nodes.JsonObject { ["version"] = 1 };
        }
    }

    /// <summary>
    /// Whitespace-only strings also become null, so optional schema values are never blank strings.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    // Derives the schema revision from the content model itself. An
    // identical model therefore keeps the same revision, and changing the
    // model changes the revision.
    private static string CreateDefinitionRevision(
        IEnumerable<ContentTypeDefinition> definitions,
        string extensionRevision)
    {
        // Each type, part and field contributes its names and serialized settings, separated by
        // '|' and ':'. Because the input is the sorted definition list, the result does not depend
        // on the store's ordering.
        var builder = new StringBuilder();
        builder.Append(extensionRevision);
        foreach (var definition in definitions)
        {
            builder.Append(definition.Name).Append('|')
                .Append(definition.DisplayName).Append('|')
                .Append(definition.Settings.ToJsonString());
            foreach (var part in definition.Parts)
            {
                builder.Append('|').Append(part.Name).Append(':')
                    .Append(part.PartDefinition.Name).Append(':')
                    .Append(part.Settings.ToJsonString()).Append(':')
                    .Append(part.PartDefinition.Settings.ToJsonString());
                foreach (var field in part.PartDefinition.Fields)
                {
                    builder.Append('|').Append(field.Name).Append(':')
                        .Append(field.FieldDefinition.Name).Append(':')
                        .Append(field.Settings.ToJsonString());
                }
            }
        }

        // Only the first 16 hex characters, which is 64 bits of the SHA-256 digest, are kept as
        // the revision.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        return Convert.ToHexStringLower(hash)[..16];
    }
}
