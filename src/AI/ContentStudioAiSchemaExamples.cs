/*
 * Builds AI-facing authoring hints for one content type and, when some bag part in the schema can
 * hold that type, a template "addBlock" example with placeholder values. AddTo always writes
 * schemaHints first, then looks for target bag parts, then walks the type's enabled parts through
 * BuildPartValues, which fills in values and collects completion requirements into one shared
 * list. A single child budget, passed by reference, caps how many child items are inlined across
 * every bag part, and a flag records when allowed children were left out. The finished example is
 * attached only if its serialized UTF-8 size fits the limit.
 */
using System.Text.Json.Nodes;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

internal static class ContentStudioAiSchemaExamples
{
    /// <summary>
    /// Appended to a field type to find that field's settings object, e.g. "TextField" becomes
    /// "TextFieldSettings".
    /// </summary>
    private const string SettingsSuffix = "Settings";
    private const string LinkFieldType = "LinkField";
    private const string ValueProperty = "value";
    /// <summary>
    /// Shared budget for the whole example, not per bag: a second bag part gets nothing if the
    /// first one used both slots.
    /// </summary>
    private const int MaxInlineChildren = 2;
    /// <summary>
    /// Compared against the serialized UTF-8 byte length of the finished example.
    /// </summary>
    private const int MaxExampleBytes = 4096;
    private const int MaxSchemaHints = 48;
    /// <summary>
    /// AddRequirement itself stops at 64 entries, so the list can exceed this cap, and the excess
    /// is what sets completionRequirementsTruncated.
    /// </summary>
    private const int MaxCompletionRequirements = 32;
    private const int MaxTargetParts = 8;
    private const string ValidationNote = "This is a schema-shaped template, not an Orchard validation guarantee. Replace placeholders with real author-supplied values; Orchard validation remains authoritative.";

    public static void AddTo(JsonObject description, ContentTypeSchema type, IReadOnlyDictionary<string, ContentTypeSchema> schema)
    {
        description["schemaHints"] = DescribeSchemaHints(type);

        // FindTargetParts returns at most MaxTargetParts + 1 entries, so a count above
        // MaxTargetParts is how truncation is detected.
        var targetParts = FindTargetParts(type, schema);
        if (targetParts.Count is 0)
        {
            // No bag part can hold this type, so the description gets only the hints: neither an
            // example nor an omission note.
            return;
        }

        var requirements = new List<JsonObject>();
        var childBudget = MaxInlineChildren;
        var omittedChildren = false;
        // The empty prefix makes top-level requirement paths such as "TitlePart.Title"; child
        // items extend it with "Bag.ContentItems[n].".
        var values = BuildPartValues(type, schema, string.Empty, includeChildren: true, ref childBudget, requirements, ref omittedChildren);
        var example = new JsonObject
        {
            ["kind"] = "addBlock",
            ["contentType"] = type.Name,
            [ValueProperty] = values,
            ["isTemplate"] = true,
            ["readyToSubmit"] = false,
            ["inlineChildLimit"] = MaxInlineChildren,
            ["childrenOmittedByLimit"] = omittedChildren,
            ["validationNote"] = ValidationNote,
            ["completionRequirements"] = new JsonArray(requirements.Take(MaxCompletionRequirements).ToArray()),
            ["targetParts"] = new JsonArray(targetParts
                .Take(MaxTargetParts)
                .Select(target => (JsonNode)new JsonObject { ["contentType"] = target.ContentType, ["part"] = target.Part })
                .ToArray()),
        };

        // Only the first MaxCompletionRequirements were copied above; this flag tells the reader
        // the list is partial.
        if (requirements.Count > MaxCompletionRequirements)
        {
            example["completionRequirementsTruncated"] = true;
        }
        if (targetParts.Count > MaxTargetParts)
        {
            example["targetPartsTruncated"] = true;
        }

        // The example is serialized only to measure it; if it is too large, schemaHints still
        // stand and a note replaces the example.
        if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(example).Length <= MaxExampleBytes)
        {
            description["example"] = example;
        }
        else
        {
            description["exampleOmitted"] = "The schema-shaped example exceeds the inline size limit.";
        }
    }

    private static JsonObject DescribeSchemaHints(ContentTypeSchema type)
    {
        // A title counts as "editable" only when both checks pass; an enabled TitlePart that is
        // not editable gives "generated", and no enabled TitlePart gives "unavailable" even if
        // IsEditableTitle matched.
        var hasEditableTitle = type.Parts.Any(ContentStudioAiAuthoringPolicy.IsEditableTitle);
        var hasGeneratedTitle = type.Parts.Any(part => part.DefinitionName == "TitlePart"
            && ContentStudioAiAuthoringPolicy.Enabled(part.RawSettings));
        var writableFields = new JsonArray();
        var readOnlyFields = new JsonArray();
        var writableCount = 0;
        var readOnlyCount = 0;

        // Only fields that are enabled and sit in enabled parts are described; every pair is then
        // sorted into writable or read-only.
        foreach (var (part, field) in type.Parts
            .Where(part => ContentStudioAiAuthoringPolicy.Enabled(part.RawSettings))
            .SelectMany(part => part.Fields
                .Where(field => ContentStudioAiAuthoringPolicy.Enabled(field.RawSettings))
                .Select(field => (part, field))))
        {
            if (ContentStudioAiAuthoringPolicy.CanEditField(field))
            {
                // The counter keeps rising past the cap so the truncation flags below can tell
                // that fields were dropped; e.g. 50 writable fields give 48 entries and
                // writableFieldsTruncated.
                if (writableCount++ < MaxSchemaHints)
                {
                    writableFields.Add(DescribeWritableField(part, field));
                }
                continue;
            }

            if (readOnlyCount++ < MaxSchemaHints)
            {
                readOnlyFields.Add(new JsonObject
                {
                    ["part"] = part.Name,
                    ["name"] = field.Name,
                    ["type"] = field.FieldType,
                    ["required"] = IsRequired(field),
                });
            }
        }

        var hints = new JsonObject
        {
            ["valueShape"] = "An addBlock value is an object keyed by enabled part names. Field values are objects keyed by each field's valueKeys.",
            ["title"] = hasGeneratedTitle ? (hasEditableTitle ? "editable" : "generated") : "unavailable",
            ["writableFields"] = writableFields,
            ["readOnlyFields"] = readOnlyFields,
        };

        // Routing is described only when an enabled AutoroutePart is present; otherwise the hints
        // carry no routing key.
        if (type.Parts.Any(part => part.DefinitionName == "AutoroutePart"
            && ContentStudioAiAuthoringPolicy.Enabled(part.RawSettings)))
        {
            hints["routing"] = new JsonObject
            {
                ["managedBy"] = "Orchard",
                ["canSetPath"] = false,
                ["note"] = "Use the tenant's Autoroute settings. Confirm the actual route through content-search or content-inspect after a human save; do not guess a route before it exists.",
            };
        }

        if (writableCount > MaxSchemaHints)
        {
            hints["writableFieldsTruncated"] = true;
        }
        if (readOnlyCount > MaxSchemaHints)
        {
            hints["readOnlyFieldsTruncated"] = true;
        }

        return hints;
    }

    private static JsonObject DescribeWritableField(ContentPartSchema part, ContentFieldSchema field)
    {
        var output = new JsonObject
        {
            ["part"] = part.Name,
            ["name"] = field.Name,
            ["type"] = field.FieldType,
            ["valueKeys"] = new JsonArray(field.ValueKeys.Select(key => (JsonNode)JsonValue.Create(key)).ToArray()),
            ["required"] = IsRequired(field),
        };

        // Each constraint is read from the field's own settings object, keyed by field type plus
        // "Settings"; a missing object or key yields null and AddConstraint skips it.
        AddConstraint(output, "minLength", field.RawSettings[field.FieldType + SettingsSuffix]?["MinLength"]);
        AddConstraint(output, "maxLength", field.RawSettings[field.FieldType + SettingsSuffix]?["MaxLength"]);
        AddConstraint(output, "min", field.RawSettings[field.FieldType + SettingsSuffix]?["Minimum"]);
        AddConstraint(output, "max", field.RawSettings[field.FieldType + SettingsSuffix]?["Maximum"]);
        // Options exist only for TextFields with a predefined-list Options array; an empty result
        // leaves "options" absent.
        var options = ReadPredefinedOptions(field);
        if (options.Count is > 0)
        {
            output["options"] = options;
        }

        if (field.FieldType == LinkFieldType)
        {
            output["guidance"] = "Resolve known tenant-page destinations from content-search route/isHomepage results before choosing Url. Use only supplied or known external destinations; do not invent destinations.";
        }

        return output;
    }

    private static JsonObject BuildPartValues(
        ContentTypeSchema type,
        IReadOnlyDictionary<string, ContentTypeSchema> schema,
        string pathPrefix,
        bool includeChildren,
        ref int childBudget,
        List<JsonObject> requirements,
        ref bool omittedChildren)
    {
        var values = new JsonObject();

        // Disabled parts are skipped entirely, so they contribute neither values nor requirements.
        foreach (var part in type.Parts.Where(part => ContentStudioAiAuthoringPolicy.Enabled(part.RawSettings)))
        {
            if (ContentStudioAiAuthoringPolicy.IsEditableTitle(part))
            {
                values[part.Name] = BuildTitleValue(part, pathPrefix, requirements);
            }
            else if (ContentStudioAiAuthoringPolicy.IsBag(part))
            {
                // Nested bag parts are expanded only at the top level; child items are built with
                // includeChildren false, so bags inside children stay empty.
                if (includeChildren)
                {
                    var children = BuildChildren(part, schema, pathPrefix, ref childBudget, requirements, ref omittedChildren);
                    if (children.Count is > 0)
                    {
                        values[part.Name] = new JsonObject { ["ContentItems"] = children };
                    }
                }
            }
            else
            {
                // A part whose fields all get skipped is left out of the value object rather than
                // written as an empty object.
                var fields = BuildFieldValues(part, pathPrefix, requirements);
                if (fields.Count is > 0)
                {
                    values[part.Name] = fields;
                }
            }
        }

        return values;
    }

    private static JsonObject BuildTitleValue(ContentPartSchema part, string pathPrefix, List<JsonObject> requirements)
    {
        // The requirement is recorded only for the required-title setting, but the placeholder
        // title is written either way.
        if (IsRequiredTitle(part))
        {
            AddRequirement(requirements, pathPrefix + part.Name + ".Title", part.Name, "Title", "TitlePart.Title", writable: true);
        }

        return new JsonObject { ["Title"] = "Replace with author-supplied title." };
    }

    private static JsonObject BuildFieldValues(
        ContentPartSchema part,
        string pathPrefix,
        List<JsonObject> requirements)
    {
        var values = new JsonObject();

        foreach (var field in part.Fields.Where(field => ContentStudioAiAuthoringPolicy.Enabled(field.RawSettings)))
        {
            var path = pathPrefix + part.Name + "." + field.Name;
            var required = IsRequired(field);
            // A read-only field never gets a value; if it is required it is still listed, marked
            // writable false, so the author knows it must be filled outside this template.
            if (!ContentStudioAiAuthoringPolicy.CanEditField(field))
            {
                if (required)
                {
                    AddRequirement(requirements, path, part.Name, field.Name, field.FieldType, writable: false);
                }

                continue;
            }

            // A writable field with no value keys yields neither a value nor a requirement, even
            // when it is required.
            if (field.ValueKeys.Count is 0)
            {
                continue;
            }

            var fieldValue = new JsonObject();
            // Keys are de-duplicated with ordinal comparison, so keys differing only in case
            // become separate properties.
            foreach (var key in field.ValueKeys.Distinct(StringComparer.Ordinal))
            {
                fieldValue[key] = CreateFieldValue(field, key);
            }

            values[field.Name] = fieldValue;
            if (required)
            {
                AddRequirement(requirements, path, part.Name, field.Name, field.FieldType, writable: true);
            }
        }

        return values;
    }

    private static JsonArray BuildChildren(
        ContentPartSchema bag,
        IReadOnlyDictionary<string, ContentTypeSchema> schema,
        string pathPrefix,
        ref int childBudget,
        List<JsonObject> requirements,
        ref bool omittedChildren)
    {
        var children = new JsonArray();
        // Sorting by name keeps the choice of which two child types are shown stable across calls.
        var allowed = schema.Values
            .Where(child => IsAllowedChild(bag, child))
            .OrderBy(child => child.Name, StringComparer.Ordinal)
            .ToArray();
        // When children exist but the budget is spent, the omission flag is raised; when none are
        // allowed, it is left unchanged.
        if (allowed.Length is 0 || childBudget is <= 0)
        {
            omittedChildren |= allowed.Length is > 0;
            return children;
        }

        // A single allowed type is shown twice to illustrate a list of items; with two or more
        // types, only the first two by name are used.
        var visibleChildren = allowed.Length is 1 ? new[] { allowed[0], allowed[0] } : allowed.Take(2).ToArray();
        // E.g. visibleChildren of two with one budget slot left inlines just one child.
        var inlineCount = Math.Min(visibleChildren.Length, childBudget);
        for (var index = 0; index < inlineCount; index++)
        {
            var childIndex = children.Count;
            var child = visibleChildren[index];
            // childIndex equals the loop index because each pass adds exactly one child, giving
            // paths like "BagPart.ContentItems[0].".
            var childPath = pathPrefix + bag.Name + $".ContentItems[{childIndex}].";
            var childValue = new JsonObject { ["ContentType"] = child.Name };
            foreach (var property in BuildPartValues(child, schema, childPath, includeChildren: false, ref childBudget, requirements, ref omittedChildren))
            {
                // Each value is cloned because a JsonNode can belong to only one parent, and it
                // already sits in the object BuildPartValues returned.
                childValue[property.Key] = property.Value?.DeepClone();
            }

            children.Add(childValue);
            // The budget is reduced only here, since the nested BuildPartValues call never reaches
            // BuildChildren.
            childBudget--;
        }

        // Compares allowed types with distinct types shown: three allowed types with two shown
        // sets the flag, while one type shown twice does not.
        if (allowed.Length > children.Select(child => child?["ContentType"]?.ToString()).Distinct(StringComparer.Ordinal).Count())
        {
            omittedChildren = true;
        }
        return children;
    }

    private static JsonNode CreateFieldValue(ContentFieldSchema field, string key)
    {
        // Boolean and numeric fields get false and 0 for every value key, whatever the key is.
        if (field.FieldType == "BooleanField")
        {
            return JsonValue.Create(false);
        }
        if (field.FieldType == "NumericField")
        {
            return JsonValue.Create(0);
        }

        // For a predefined-list TextField, the example uses a real option value instead of
        // placeholder text.
        if (field.FieldType == "TextField" && key == "Text")
        {
            var predefinedOptions = ReadPredefinedOptions(field).OfType<JsonObject>().ToArray();
            if (predefinedOptions.Length is > 0)
            {
                var defaultValue = field.RawSettings["TextFieldPredefinedListEditorSettings"]?["DefaultValue"]?.ToString();
                // The configured DefaultValue is matched as text against each option; if none
                // matches, or no default is set, the first option is used.
                var selectedOption = predefinedOptions.FirstOrDefault(option => option[ValueProperty]?.ToString() == defaultValue)
                    ?? predefinedOptions[0];
                return selectedOption?[ValueProperty]?.DeepClone() ?? JsonValue.Create(string.Empty);
            }
        }

        var placeholder = (field.FieldType, key) switch
        {
            ("HtmlField", "Html") => "<p>Replace with author-supplied content.</p>",
            ("MarkdownField", "Markdown") => "Replace with author-supplied content.",
            (LinkFieldType, "Url") => "Replace with a known or supplied destination.",
            (LinkFieldType, "Target") => "_self",
            (LinkFieldType, "Text") => "Replace with author-supplied link text.",
            _ => "Replace with author-supplied text.",
        };

        return JsonValue.Create(placeholder);
    }

    private static List<TargetPart> FindTargetParts(
        ContentTypeSchema type,
        IReadOnlyDictionary<string, ContentTypeSchema> schema)
    {
        // Candidate parents must be enabled types; each bag part that admits the type becomes one
        // target, ordered by type name and then part name.
        return schema.Values
            .Where(parent => ContentStudioAiAuthoringPolicy.Enabled(parent.RawSettings))
            .SelectMany(parent => parent.Parts
                .Where(bag => ContentStudioAiAuthoringPolicy.IsBag(bag) && IsAllowedChild(bag, type))
                .Select(bag => new TargetPart(parent.Name, bag.Name)))
            .OrderBy(target => target.ContentType, StringComparer.Ordinal)
            .ThenBy(target => target.Part, StringComparer.Ordinal)
            .Take(MaxTargetParts + 1)
            .ToList();
    }

    private static bool IsAllowedChild(ContentPartSchema bag, ContentTypeSchema child)
    {
        return ContentStudioAiAuthoringPolicy.Enabled(child.RawSettings) && AllowsChild(bag, child);
    }

    private static bool AllowsChild(ContentPartSchema bag, ContentTypeSchema child)
    {
        // A child qualifies by exact ordinal name in AllowedContentTypes or by its stereotype in
        // AllowedStereotypes; a null list matches nothing, and a child without a stereotype can
        // match only by name.
        return ContentStudioAiAuthoringPolicy.IsBag(bag)
            && ((bag.AllowedContentTypes?.Contains(child.Name, StringComparer.Ordinal) ?? false)
                || (child.Stereotype is not null && (bag.AllowedStereotypes?.Contains(child.Stereotype, StringComparer.Ordinal) ?? false)));
    }

    private static JsonArray ReadPredefinedOptions(ContentFieldSchema field)
    {
        var output = new JsonArray();
        if (field.FieldType != "TextField"
            || field.RawSettings["TextFieldPredefinedListEditorSettings"]?["Options"] is not JsonArray options)
        {
            return output;
        }

        foreach (var rawOption in options)
        {
            // Both "Value" and "value" spellings are accepted; an option with neither is dropped.
            var rawValue = rawOption?["Value"] ?? rawOption?[ValueProperty];
            if (rawValue is null)
            {
                continue;
            }

            var option = new JsonObject
            {
                [ValueProperty] = rawValue.DeepClone(),
            };
            // A name is kept only when its text differs from the value, so options whose label
            // equals the value carry just "value".
            var rawName = rawOption?["Name"] ?? rawOption?["name"];
            if (rawName is not null && rawName.ToString() != rawValue.ToString())
            {
                option["name"] = rawName.ToString();
            }
            output.Add(option);
        }

        return output;
    }

    private static void AddConstraint(JsonObject output, string name, JsonNode? value)
    {
        // Whitespace-only settings are treated as absent; the kept node is cloned because it still
        // belongs to the field's settings.
        if (value is not null && !string.IsNullOrWhiteSpace(value.ToString()))
        {
            output[name] = value.DeepClone();
        }
    }

    private static bool IsRequired(ContentFieldSchema field)
    {
        // Comparison is against the exact text "true", which a JSON true or the string "true" both
        // give; any other casing counts as not required.
        return field.RawSettings[field.FieldType + SettingsSuffix]?["Required"]?.ToString() == "true";
    }

    private static bool IsRequiredTitle(ContentPartSchema part)
    {
        // The Options setting is compared as text, so both the named form and the numeric text
        // listed here match.
        var option = part.RawSettings["TitlePartSettings"]?["Options"]?.ToString();
        return option is "EditableRequired" or "3";
    }

    private static void AddRequirement(
        List<JsonObject> requirements,
        string path,
        string part,
        string field,
        string type,
        bool writable)
    {
        // Requirements are capped at 64 and de-duplicated by path, so a second call with the same
        // path is ignored.
        if (requirements.Count >= 64 || requirements.Any(item => item["path"]?.ToString() == path))
        {
            return;
        }

        requirements.Add(new JsonObject
        {
            ["path"] = path,
            ["part"] = part,
            ["field"] = field,
            ["type"] = type,
            ["writable"] = writable,
            ["required"] = true,
        });
    }

    /// <summary>
    /// Names one place the type can be added: the parent content type and the bag part on it.
    /// </summary>
    private sealed record TargetPart(string ContentType, string Part);
}
