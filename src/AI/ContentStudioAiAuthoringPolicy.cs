/*
 * Builds the rules and JSON views through which an AI assistant may read and edit content items,
 * driven by a schema of types, parts and fields plus their raw settings. DescribeType turns a
 * type's schema into a compact description of its writable parts, fields and bag children, and
 * Project copies only the writable values out of stored content, recursing into bag children.
 * Apply validates a batch of operations one by one on working copies, then either writes the
 * combined result back into the caller's object or throws with every error. Locate finds the item
 * an operation targets, and NewBlock, NewPart and SetField build and check the values written.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZenriTra.OrchardCore.ContentStudio.Api.Models;
using ZenriTra.OrchardCore.ContentStudio.Core.Models;
using OrchardCore;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

internal static partial class ContentStudioAiAuthoringPolicy
{
    private const string TitleKey = "Title";
    private const string ContentItemsKey = "ContentItems";
    private const string ContentTypeKey = "ContentType";
    private const string ContentItemIdKey = "ContentItemId";
    private const string OptionsKey = "Options";
    private const string EditableOption = "Editable";
    /// <summary>
    /// Lowercase alternative to "Value" used when reading predefined list options.
    /// </summary>
    private const string LowerValueKey = "value";
    private const string TitlePartName = "TitlePart";

    /// <summary>
    /// Only these field types can ever be written; any other type fails CanEditField before its
    /// settings are read.
    /// </summary>
    private static readonly HashSet<string> WritableFields = new(StringComparer.Ordinal)
    {
        "TextField",
        "HtmlField",
        "MarkdownField",
        "BooleanField",
        "NumericField",
        "LinkField"
    };

    /// <summary>
    /// Only a setting whose text is exactly "false" disables an item, so a missing
    /// ContentStudioAISettings section or a missing Enabled key leaves it enabled.
    /// </summary>
    public static bool Enabled(JsonObject settings) =>
        settings["ContentStudioAISettings"]?["Enabled"]?.ToString() != "false";

    /// <summary>
    /// A type is allowed as a root only if it is enabled, is not a block, menu, taxonomy or
    /// settings type by stereotype, name or attached part, and the user can edit or create it. An
    /// empty AllowedContentTypes list admits every type; a non-empty one must contain the name with
    /// exact, case-sensitive matching.
    /// </summary>
    public static bool IsRootAllowed(ContentTypeSchema type, ContentStudioAuthoringOptions options) =>
        Enabled(type.RawSettings) &&
        type.Stereotype is not ("Block" or "Menu" or "MenuItem" or "Taxonomy" or "CustomSettings") &&
        type.Name is not "Menu" and not "Taxonomy" &&
        !type.Parts.Any(part => part.DefinitionName is "MenuPart" or "TaxonomyPart" or "TermPart") &&
        (options.AllowedContentTypes.Length == 0 ||
         options.AllowedContentTypes.Contains(type.Name, StringComparer.Ordinal)) &&
        (type.Capabilities.CanEdit || type.Capabilities.CanCreate);

    /// <summary>
    /// HtmlField and MarkdownField are refused when sanitizing is turned off or Liquid rendering is
    /// on, and code-style editors are always refused. For a TextField, the Type setting is read
    /// first, then Options, and the field counts as writable only when the result is "Editable" or
    /// "0", with a missing setting defaulting to "Editable".
    /// </summary>
    public static bool CanEditField(ContentFieldSchema field) =>
        Enabled(field.RawSettings) &&
        WritableFields.Contains(field.FieldType) &&
        field.Editor is not ("CodeMirror" or "Monaco" or "Liquid") &&
        !((field.FieldType is "HtmlField" or "MarkdownField") &&
          (field.RawSettings[field.FieldType + "Settings"]?["SanitizeHtml"]?.ToString() == "false" ||
           field.RawSettings[field.FieldType + "Settings"]?["RenderLiquid"]?.ToString() == "true")) &&
        (field.FieldType != "TextField" ||
         (field.RawSettings["TextFieldSettings"]?["Type"]?.ToString() ??
          field.RawSettings["TextFieldSettings"]?[OptionsKey]?.ToString() ?? EditableOption)
         is EditableOption or "0");

    /// <summary>
    /// The Options setting defaults to "Editable" when absent; only the four listed values make the
    /// title writable.
    /// </summary>
    public static bool IsEditableTitle(ContentPartSchema part) =>
        part.DefinitionName == TitlePartName && Enabled(part.RawSettings) &&
        (part.RawSettings["TitlePartSettings"]?[OptionsKey]?.ToString() ?? EditableOption) is EditableOption
            or "EditableRequired" or "0" or "3";

    public static bool IsBag(ContentPartSchema part) =>
        part.DefinitionName == "BagPart" && Enabled(part.RawSettings);

    /// <summary>
    /// Parts that are not bags, not TitlePart and have no writable fields are left out entirely.
    /// TitlePart is always listed, with canSetTitle showing whether it can be written, so the
    /// description can still mention a title that cannot be set.
    /// </summary>
    public static JsonObject DescribeType(ContentTypeSchema type, IReadOnlyDictionary<string, ContentTypeSchema> schema)
    {
        var output = new JsonObject
        {
            ["name"] = type.Name,
            ["displayName"] = type.DisplayName
        };
        AddGuidance(output, type.RawSettings, includeUseWhen: true);
        var parts = new JsonArray();
        foreach (var part in type.Parts.Where(part => Enabled(part.RawSettings)))
        {
            var bag = IsBag(part);
            var editableTitle = IsEditableTitle(part);
            var fields = new JsonArray();
            foreach (var field in part.Fields.Where(CanEditField))
            {
                fields.Add(DescribeField(field));
            }
            // Parts with nothing the assistant can write are skipped here, after their fields have
            // been collected.
            if (!bag && part.DefinitionName != TitlePartName && fields.Count == 0)
            {
                continue;
            }

            var partOutput = new JsonObject
            {
                ["name"] = part.Name,
                ["type"] = part.DefinitionName
            };
            if (part.DisplayName != part.Name)
            {
                partOutput["displayName"] = part.DisplayName;
            }
            if (part.DefinitionName == TitlePartName)
            {
                partOutput["canSetTitle"] = editableTitle;
            }
            // Bag children are listed by name in ordinal order so the description is stable across
            // calls regardless of dictionary order.
            if (bag)
            {
                var allowed = schema.Values
                    .Where(child => AllowedChild(part, child))
                    .Select(child => child.Name)
                    .Order(StringComparer.Ordinal)
                    .ToArray();
                partOutput["allowedContentTypes"] = new JsonArray(allowed.Select(name => (JsonNode)JsonValue.Create(name)!).ToArray());
            }
            AddGuidance(partOutput, part.RawSettings);
            if (fields.Count > 0)
            {
                partOutput["fields"] = fields;
            }
            parts.Add(partOutput);
        }

        output["parts"] = parts;
        // Examples are added last, after parts and guidance are in place.
        ContentStudioAiSchemaExamples.AddTo(output, type, schema);
        return output;
    }

    /// <summary>
    /// Describes one writable field, including its value keys, its length or range limits, its
    /// required flag, predefined choices and a short hint, all taken from the field's raw settings.
    /// </summary>
    private static JsonObject DescribeField(ContentFieldSchema field)
    {
        var output = new JsonObject
        {
            ["name"] = field.Name,
            ["type"] = field.FieldType,
            ["valueKeys"] = new JsonArray(
                field.ValueKeys.Select(key => (JsonNode)JsonValue.Create(key)!).ToArray())
        };
        if (field.DisplayName != field.Name)
        {
            output["displayName"] = field.DisplayName;
        }

        var settings = field.RawSettings[field.FieldType + "Settings"];
        // Required is true only when the setting's text is exactly "true"; a missing settings
        // object yields false.
        output["required"] = settings?["Required"]?.ToString() == "true";
        CopyIfPresent(output, "maxLength", settings?["MaxLength"]);
        CopyIfPresent(output, "minLength", settings?["MinLength"]);
        CopyIfPresent(output, "min", settings?["Minimum"]);
        CopyIfPresent(output, "max", settings?["Maximum"]);
        // Options whose "Value" and "value" are both absent are skipped. For example, {Name:"Red",
        // Value:"red"} becomes {"name":"Red","value":"red"}, while {Name:"red", Value:"red"}
        // becomes just "red" because the label adds nothing.
        if (field.RawSettings["TextFieldPredefinedListEditorSettings"]?[OptionsKey] is JsonArray choices &&
            choices.Count > 0)
        {
            var accepted = new JsonArray();
            foreach (var choice in choices)
            {
                var value = choice?["Value"] ?? choice?[LowerValueKey];
                if (value is null)
                {
                    continue;
                }
                var label = choice?["Name"] ?? choice?["name"];
                accepted.Add(label is not null && label.ToString() != value.ToString()
                    ? new JsonObject { ["name"] = label.ToString(), [LowerValueKey] = value.DeepClone() }
                    : value.DeepClone());
            }
            if (accepted.Count > 0)
            {
                output["options"] = accepted;
            }
        }
        // The field's Description wins over the part-field Hint, which wins over the
        // field-settings Hint; the text is cut to 160 characters, so a 200-character hint keeps
        // its first 160.
        var hint = field.Description ?? field.RawSettings["ContentPartFieldSettings"]?["Hint"]?.ToString() ??
            settings?["Hint"]?.ToString();
        if (!string.IsNullOrWhiteSpace(hint))
        {
            output["hint"] = hint[..Math.Min(hint.Length, 160)];
        }
        AddGuidance(output, field.RawSettings);
        return output;
    }

    /// <summary>
    /// UseWhen is copied only for types; parts and fields get just instructions and avoidWhen.
    /// </summary>
    private static void AddGuidance(JsonObject output, JsonObject settings, bool includeUseWhen = false)
    {
        var guidance = settings["ContentStudioAISettings"];
        if (includeUseWhen)
        {
            CopyIfPresent(output, "useWhen", guidance?["UseWhen"]);
        }
        CopyIfPresent(output, "instructions", guidance?["Instructions"]);
        CopyIfPresent(output, "avoidWhen", guidance?["AvoidWhen"]);
    }

    /// <summary>
    /// Values that are blank when turned into text are skipped, and copied values are deep-cloned
    /// so the output never shares nodes with the settings.
    /// </summary>
    private static void CopyIfPresent(JsonObject output, string key, JsonNode? value)
    {
        if (value is not null && !string.IsNullOrWhiteSpace(value.ToString()))
        {
            output[key] = value.DeepClone();
        }
    }

    /// <summary>
    /// Returns an empty object when nesting goes past depth 8, the type is unknown, or the type is
    /// disabled. Parts with no stored object or nothing writable to show are omitted, so the result
    /// holds only values the assistant could change.
    /// </summary>
    public static JsonObject Project(JsonObject content, string typeName,
        IReadOnlyDictionary<string, ContentTypeSchema> schema, int depth = 0)
    {
        if (depth > 8 || !schema.TryGetValue(typeName, out var type) || !Enabled(type.RawSettings))
        {
            return [];
        }

        var output = new JsonObject();
        foreach (var part in type.Parts.Where(part => Enabled(part.RawSettings)))
        {
            if (content[part.Name] is not JsonObject values)
            {
                continue;
            }
            var projected = ProjectPart(part, values, schema, depth);
            if (projected.Count > 0)
            {
                output[part.Name] = projected;
            }
        }
        return output;
    }

    private static JsonObject ProjectPart(ContentPartSchema part, JsonObject values,
        IReadOnlyDictionary<string, ContentTypeSchema> schema, int depth)
    {
        var output = new JsonObject();
        // The title is copied only from an editable TitlePart, so read-only titles do not show up
        // in the projection.
        if (IsEditableTitle(part) && values[TitleKey] is { } title)
        {
            output[TitleKey] = title.DeepClone();
        }
        foreach (var field in part.Fields.Where(CanEditField))
        {
            if (values[field.Name] is not JsonObject stored)
            {
                continue;
            }
            var projected = new JsonObject();
            // Only the field's declared value keys are copied, and keys whose stored value is null
            // are skipped here.
            foreach (var key in field.ValueKeys)
            {
                if (stored[key] is { } value)
                {
                    projected[key] = value.DeepClone();
                }
            }
            if (projected.Count > 0)
            {
                output[field.Name] = projected;
            }
        }
        if (IsBag(part) && values[ContentItemsKey] is JsonArray children)
        {
            output[ContentItemsKey] = ProjectChildren(part, children, schema, depth);
        }
        return output;
    }

    /// <summary>
    /// Children that are not objects, have an unknown type, or are not allowed in this bag are
    /// dropped from the projection instead of causing an error.
    /// </summary>
    private static JsonArray ProjectChildren(ContentPartSchema part, JsonArray children,
        IReadOnlyDictionary<string, ContentTypeSchema> schema, int depth)
    {
        JsonArray output = [];
        foreach (var child in children.OfType<JsonObject>())
        {
            var childType = child[ContentTypeKey]?.GetValue<string>() ?? string.Empty;
            if (!schema.TryGetValue(childType, out var descriptor) || !AllowedChild(part, descriptor))
            {
                continue;
            }
            // Each child is projected one level deeper, and its ContentType and any ContentItemId
            // are added back so later operations can address it by ID.
            var projected = Project(child, childType, schema, depth + 1);
            projected[ContentTypeKey] = childType;
            if (child[ContentItemIdKey] is { } id)
            {
                projected[ContentItemIdKey] = id.DeepClone();
            }
            output.Add(projected);
        }
        return output;
    }

    /// <summary>
    /// Either every operation succeeds and content receives the combined result, or a
    /// ContentStudioAiException lists all failures and content is left as it was.
    /// </summary>
    public static IReadOnlyList<ContentStudioAiChange> Apply(JsonObject content, string typeName,
        IReadOnlyList<ContentStudioAiOperation> operations,
        IReadOnlyDictionary<string, ContentTypeSchema> schema,
        ContentStudioAuthoringOptions options)
    {
        // The configured maximum is kept between 1 and 50; for example, 0 becomes 1 and 100
        // becomes 50, so a batch of 51 is always rejected.
        var limit = Math.Clamp(options.MaxOperations, 1, 50);
        if (operations.Count == 0 || operations.Count > limit)
        {
            throw new ContentStudioAiException($"Provide between 1 and {limit} edits.");
        }

        // Preflight each edit individually against a disposable copy. Earlier edits remain
        // in the candidate, so later edits can use block IDs returned by add.
        var candidate = (JsonObject)content.DeepClone();
        var changes = new List<ContentStudioAiChange>();
        var errors = new List<ContentStudioAiOperationError>();
        for (var index = 0; index < operations.Count; index++)
        {
            // Each operation runs on its own copy of the candidate, so a failing operation leaves
            // no partial writes behind. For example, with three operations where the second fails,
            // the third still runs against the result of the first, and all errors are reported
            // together.
            var attempt = (JsonObject)candidate.DeepClone();
            var operation = operations[index];
            try
            {
                if (operation is null)
                {
                    throw new ContentStudioAiException("An operation must be an object.");
                }
                changes.Add(ApplyOperation(attempt, typeName, operation, schema, options));
                // Only a successful attempt becomes the new candidate.
                candidate = attempt;
            }
            catch (ContentStudioAiException exception)
            {
                // Errors record the operation index, the kind shortened to 120 characters, and a
                // JSON-pointer-style path into the request.
                errors.Add(new ContentStudioAiOperationError(
                    index,
                    ShortName(operation?.Kind),
                    $"/operations/{index}",
                    exception.Message));
            }
        }
        if (errors.Count > 0)
        {
            throw new ContentStudioAiException(
                string.Join(" ", errors.Select(error =>
                    $"operation {error.Index} ({error.Kind}) at {error.Path}: {error.Detail}")),
                errors);
        }

        // Content is cleared and refilled instead of being replaced, so callers holding this same
        // object see the new values.
        content.Clear();
        foreach (var entry in candidate)
        {
            content[entry.Key] = entry.Value?.DeepClone();
        }
        return changes;
    }

    /// <summary>
    /// Finds the target item first (the root when ItemId is null) and dispatches on Kind. Title,
    /// field and add changes return their own change records, while removal and moves build theirs
    /// here.
    /// </summary>
    private static ContentStudioAiChange ApplyOperation(JsonObject content, string typeName,
        ContentStudioAiOperation operation,
        IReadOnlyDictionary<string, ContentTypeSchema> schema,
        ContentStudioAuthoringOptions options)
    {
        // A missing value becomes a default JsonElement, whose kind is Undefined; AddBlock treats
        // that as an empty value set.
        var value = operation.Value ?? default;
        var target = Locate(content, typeName, operation.ItemId, schema, "/content", (null, -1), 0) ??
                     throw new ContentStudioAiException("The requested block is unavailable.");
        JsonNode? before = null, after = null;
        string label;
        var path = target.Path;
        switch (operation.Kind)
        {
            case "setTitle":
                return SetTitle(target, value);
            case "setField":
                return SetOperationField(target, operation, value);
            case "addBlock":
                return AddBlock(target, operation, value, schema);
            case "removeBlock":
                if (!options.AllowRemoveBlocks)
                {
                    throw new ContentStudioAiException("Removing blocks is disabled for this workspace.");
                }
                if (target.Parent is null)
                {
                    throw new ContentStudioAiException("The assistant cannot remove a root item.");
                }
                // The removed block is projected before removal so the change shows what
                // disappeared.
                before = Project(target.Content, target.Type.Name, schema);
                target.Parent.RemoveAt(target.Index);
                label = "Remove " + target.Type.DisplayName;
                break;
            case "moveBlock":
                // The destination is checked against the count before removal. For example, in
                // three blocks, moving index 0 to 2 removes it (leaving two) and inserts at 2, the
                // end; destination 3 is rejected.
                if (target.Parent is null || operation.Index is not { } destination ||
                    destination < 0 || destination >= target.Parent.Count)
                {
                    throw new ContentStudioAiException("Select a block and a valid destination in the same collection.");
                }
                target.Parent.RemoveAt(target.Index);
                target.Parent.Insert(operation.Index.Value, target.Content);
                // Positions in the change are shown counting from 1, while Index counts from 0.
                before = JsonValue.Create($"Position {target.Index + 1}");
                after = JsonValue.Create($"Position {operation.Index + 1}");
                label = "Move " + target.Type.DisplayName;
                break;
            default:
                throw new ContentStudioAiException("This edit is not supported.");
        }
        return new ContentStudioAiChange(label, path, before, after);
    }

    /// <summary>
    /// Writes to the first editable TitlePart only, creating the part object if it is absent; the
    /// value must be a JSON string.
    /// </summary>
    private static ContentStudioAiChange SetTitle(Target target, JsonElement operationValue)
    {
        var part = target.Type.Parts.FirstOrDefault(IsEditableTitle) ??
                   throw new ContentStudioAiException("This title is generated or cannot be changed by the assistant.");
        if (operationValue.ValueKind != JsonValueKind.String)
        {
            throw new ContentStudioAiException("A title must be text.");
        }
        var before = target.Content[part.Name]?[TitleKey]?.DeepClone();
        EnsureObject(target.Content, part.Name)[TitleKey] = operationValue.GetString();
        var after = target.Content[part.Name]?[TitleKey]?.DeepClone();
        return new ContentStudioAiChange(
            "Update " + target.Type.DisplayName + " title",
            target.Path + "/" + part.Name + "/Title",
            before,
            after);
    }

    /// <summary>
    /// Part and field are found by exact name, and errors list the allowed names so the request can
    /// be corrected.
    /// </summary>
    private static ContentStudioAiChange SetOperationField(
        Target target,
        ContentStudioAiOperation operation,
        JsonElement operationValue)
    {
        var part = FindPart(target.Type, operation.Part);
        var field = part.Fields.FirstOrDefault(field => field.Name == operation.Field && CanEditField(field)) ??
                    throw new ContentStudioAiException(
                        $"Field '{ShortName(operation.Field)}' is not writable on {target.Type.Name}.{part.Name}. " +
                        $"Allowed fields: {Names(part.Fields.Where(CanEditField).Select(field => field.Name))}.");
        if (operationValue.ValueKind != JsonValueKind.Object)
        {
            throw new ContentStudioAiException(
                $"setField value must be an object. {part.Name}.{field.Name} accepts keys: {Names(field.ValueKeys)}.");
        }

        // Entries provided later in the batch observe earlier writes to the same field.
        var projectedBefore = ProjectFieldValues(target.Content[part.Name]?[field.Name] as JsonObject, field);
        // EnsureObject creates the part object when the item has none, so a field can be set on a
        // part that was never stored.
        var scopedPart = EnsureObject(target.Content, part.Name);
        SetField(scopedPart, field, ReadObject(operationValue));
        var projectedAfter = ProjectFieldValues(target.Content[part.Name]?[field.Name] as JsonObject, field);
        var path = target.Path + "/" + part.Name + "/" + field.Name;
        return new ContentStudioAiChange(
            "Update " + target.Type.DisplayName + ": " + field.DisplayName,
            path,
            projectedBefore,
            projectedAfter);
    }

    /// <summary>
    /// Adds a new child to a bag part of the target. The insert index is kept within 0..Count, so
    /// with four children an index of -3 becomes 0, 10 becomes 4, and a missing index appends.
    /// </summary>
    private static ContentStudioAiChange AddBlock(Target target, ContentStudioAiOperation operation,
        JsonElement operationValue, IReadOnlyDictionary<string, ContentTypeSchema> schema)
    {
        var part = FindPart(target.Type, operation.Part, bagsOnly: true);
        var childType = RequireAllowedChild(target.Type, part, operation.ContentType, schema);
        var values = operationValue.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? []
            : ReadObject(operationValue);
        var item = NewBlock(childType, values, schema, 0);
        var children = EnsureArray(EnsureObject(target.Content, part.Name), ContentItemsKey);
        var index = Math.Clamp(operation.Index ?? children.Count, 0, children.Count);
        children.Insert(index, item);
        var projected = Project(item, childType.Name, schema, 0);
        var path = target.Path + $"/{part.Name}/ContentItems/{index}";
        return new ContentStudioAiChange("Add " + childType.DisplayName + " to " + part.DisplayName, path, null, projected);
    }

    /// <summary>
    /// Returns the requested child type only when the part is an enabled bag and the type is known
    /// and allowed; otherwise the error lists the allowed type names.
    /// </summary>
    private static ContentTypeSchema RequireAllowedChild(ContentTypeSchema parent, ContentPartSchema bag,
        string? requestedType, IReadOnlyDictionary<string, ContentTypeSchema> schema)
    {
        if (IsBag(bag) && requestedType is not null && schema.TryGetValue(requestedType, out var child) &&
            AllowedChild(bag, child))
        {
            return child;
        }
        var allowed = Names(schema.Values.Where(child => AllowedChild(bag, child)).Select(child => child.Name));
        throw new ContentStudioAiException(
            $"addBlock contentType '{ShortName(requestedType)}' is not allowed in {parent.Name}.{bag.Name}. " +
            $"Allowed types: {allowed}.");
    }

    /// <summary>
    /// Builds a new content item with a fresh ContentItemId. Each key in values must name an
    /// enabled part of the type, and nesting deeper than 8 levels is rejected.
    /// </summary>
    private static JsonObject NewBlock(ContentTypeSchema type, JsonObject values,
        IReadOnlyDictionary<string, ContentTypeSchema> schema, int depth)
    {
        if (depth > 8)
        {
            throw new ContentStudioAiException("The requested block structure is too deep.");
        }
        var output = new JsonObject
        {
            [ContentTypeKey] = type.Name,
            [ContentItemIdKey] = IdGenerator.GenerateId()
        };
        foreach (var (partName, node) in values)
        {
            var part = FindPart(type, partName);
            // A non-editable TitlePart is refused even when named, because its title is generated.
            if (part.DefinitionName == TitlePartName && !IsEditableTitle(part))
            {
                throw new ContentStudioAiException($"{type.Name} has a generated title. Omit {part.Name} from this block entirely; set its editable heading/body fields instead.");
            }
            if (node is not JsonObject partValues)
            {
                throw new ContentStudioAiException($"{type.Name}.{partName} must be an object. For a title, use {{\"TitlePart\":{{\"Title\":\"Card title\"}}}}.");
            }
            output[part.Name] = NewPart(type, part, partValues, schema, depth);
        }
        return output;
    }

    /// <summary>
    /// Copies a string Title into an editable TitlePart and builds bag children for a ContentItems
    /// array of at most 30 entries. Every other key, including a title that is not a string or a
    /// larger array, is passed to SetNewPartField as a field name.
    /// </summary>
    private static JsonObject NewPart(ContentTypeSchema type, ContentPartSchema part, JsonObject values,
        IReadOnlyDictionary<string, ContentTypeSchema> schema, int depth)
    {
        var output = new JsonObject();
        foreach (var (name, node) in values)
        {
            if (IsEditableTitle(part) && name == TitleKey && node is JsonValue title &&
                title.TryGetValue<string>(out _))
            {
                output[TitleKey] = node.DeepClone();
                continue;
            }
            if (IsBag(part) && name == ContentItemsKey && node is JsonArray bag && bag.Count <= 30)
            {
                output[ContentItemsKey] = NewChildren(type, part, bag, schema, depth);
                continue;
            }
            SetNewPartField(output, part, new KeyValuePair<string, JsonNode?>(name, node));
        }
        return output;
    }

    private static void SetNewPartField(JsonObject output, ContentPartSchema part,
        KeyValuePair<string, JsonNode?> value)
    {
        // The key must match a writable field and its value must be an object; anything else
        // throws.
        var field = part.Fields.FirstOrDefault(field => field.Name == value.Key && CanEditField(field));
        if (field is null || value.Value is not JsonObject fieldValues)
        {
            throw new ContentStudioAiException($"The assistant cannot set {part.Name}.{value.Key}.");
        }

        SetField(output, field, fieldValues);
    }

    /// <summary>
    /// Each child object names its type under ContentType, which must be allowed in this bag. The
    /// key is removed from a copy before NewBlock so it is not read as a part name.
    /// </summary>
    private static JsonArray NewChildren(ContentTypeSchema type, ContentPartSchema part, JsonArray children,
        IReadOnlyDictionary<string, ContentTypeSchema> schema, int depth)
    {
        JsonArray output = [];
        foreach (var child in children.OfType<JsonObject>())
        {
            var childName = child[ContentTypeKey] is JsonValue typeValue && typeValue.TryGetValue<string>(out var value)
                ? value
                : string.Empty;
            if (!schema.TryGetValue(childName, out var childType) || !AllowedChild(part, childType))
            {
                throw new ContentStudioAiException(
                    $"Nested ContentType must be an allowed type name in {type.Name}.{part.Name}: " +
                    $"{Names(schema.Values.Where(child => AllowedChild(part, child)).Select(child => child.Name))}.");
            }
            var childValues = (JsonObject)child.DeepClone();
            childValues.Remove(ContentTypeKey);
            output.Add(NewBlock(childType, childValues, schema, depth + 1));
        }
        // OfType skips entries that are not objects, so a shorter output means at least one such
        // entry, and the whole request fails.
        if (output.Count != children.Count)
        {
            throw new ContentStudioAiException("Every nested block must be an object.");
        }
        return output;
    }

    /// <summary>
    /// Values must be non-empty and use only the field's declared value keys, and every entry is
    /// checked before any is written. Writes merge into the existing field object, so keys not
    /// supplied keep their stored values.
    /// </summary>
    private static void SetField(JsonObject part, ContentFieldSchema field, JsonObject values)
    {
        if (values.Count == 0 || values.Any(value => !field.ValueKeys.Contains(value.Key, StringComparer.Ordinal)))
        {
            throw new ContentStudioAiException(field.Name + " requires a nonempty value object using these keys: " + Names(field.ValueKeys) + ".");
        }
        foreach (var value in values)
        {
            ValidateFieldValue(field, value);
        }
        // For predefined-list fields, the Text value must equal one option's Value (or value) when
        // both are turned into text.
        if (field.RawSettings["TextFieldPredefinedListEditorSettings"]?[OptionsKey] is JsonArray options &&
            options.Count > 0 && values["Text"] is { } selected &&
            !options.Any(option => (option?["Value"] ?? option?[LowerValueKey])?.ToString() == selected.ToString()))
        {
            var allowed = Names(options.Select(option =>
                (option?["Value"] ?? option?[LowerValueKey])?.ToString() ?? string.Empty));
            throw new ContentStudioAiException($"Choose one of {field.Name}'s configured values: {allowed}.");
        }
        var target = EnsureObject(part, field.Name);
        foreach (var value in values)
        {
            target[value.Key] = value.Value?.DeepClone();
        }
    }

    /// <summary>
    /// A null entry is accepted and is stored as null. BooleanField needs a JSON boolean,
    /// NumericField a value readable as decimal, and other fields a string of at most 32,000
    /// characters.
    /// </summary>
    private static void ValidateFieldValue(ContentFieldSchema field,
        KeyValuePair<string, JsonNode?> entry)
    {
        if (entry.Value is null)
        {
            return;
        }
        if (entry.Value is not JsonValue scalar || !(field.FieldType switch
            {
                "BooleanField" => scalar.TryGetValue<bool>(out _),
                "NumericField" => scalar.TryGetValue<decimal>(out _),
                _ => scalar.TryGetValue<string>(out var value) && value.Length <= 32_000
            }))
        {
            throw new ContentStudioAiException("The field value has an unsupported type or is too long.");
        }
        // Non-string values (booleans and numbers) need no character checks.
        if (!scalar.TryGetValue<string>(out var text))
        {
            return;
        }

        // The Unicode replacement character and control characters other than tab, line feed and
        // carriage return are rejected.
        if (text.Contains('\uFFFD') ||
            text.Any(character => char.IsControl(character) &&
                                  character is not ('\t' or '\n' or '\r')))
        {
            throw new ContentStudioAiException("The text contains invalid characters. Write it again as clean text or valid HTML.");
        }
        if (field.FieldType == "HtmlField" && MarkdownEmphasisPattern().IsMatch(text))
        {
            throw new ContentStudioAiException("HTML fields need valid HTML tags, not Markdown emphasis. Use <em> or <strong> instead of asterisks.");
        }
    }

    /// <summary>
    /// Matches **text** or *text* on a single line, where a single asterisk pair must not touch
    /// another asterisk; for example "**bold**" and "*it*" both match.
    /// </summary>
    [GeneratedRegex(@"\*\*[^*\r\n]+\*\*|(?<!\*)\*[^*\r\n]+\*(?!\*)")]
    private static partial Regex MarkdownEmphasisPattern();

    /// <summary>
    /// Returns null when the field has no stored object, so a first write shows no before value.
    /// Unlike ProjectPart, keys stored as explicit null are kept.
    /// </summary>
    private static JsonObject? ProjectFieldValues(JsonObject? stored, ContentFieldSchema field)
    {
        if (stored is null)
        {
            return null;
        }
        var output = new JsonObject();
        foreach (var key in field.ValueKeys)
        {
            if (stored.TryGetPropertyValue(key, out var value))
            {
                output[key] = value?.DeepClone();
            }
        }
        return output;
    }

    /// <summary>
    /// Only enabled parts are candidates, and only bags when bagsOnly is set. Names are compared
    /// exactly, so a null or blank name never matches and gets its own message.
    /// </summary>
    private static ContentPartSchema FindPart(ContentTypeSchema type, string? name,
        bool bagsOnly = false)
    {
        var editable = type.Parts.Where(part => Enabled(part.RawSettings) && (!bagsOnly || IsBag(part))).ToArray();
        var found = editable.FirstOrDefault(part => part.Name == name);
        return found ?? throw new ContentStudioAiException(
            string.IsNullOrWhiteSpace(name)
                ? $"part is required. Allowed {(bagsOnly ? "bag " : string.Empty)}parts of {type.Name}: {Names(editable.Select(part => part.Name))}."
                : $"Part '{ShortName(name)}' is not writable on {type.Name}. Allowed {(bagsOnly ? "bag " : string.Empty)}parts: {Names(editable.Select(part => part.Name))}.");
    }

    /// <summary>
    /// Keeps names from requests short in messages: null or empty becomes "(missing)", and longer
    /// text is cut to 120 characters.
    /// </summary>
    private static string ShortName(string? name) =>
        string.IsNullOrEmpty(name) ? "(missing)" : name[..Math.Min(name.Length, 120)];

    /// <summary>
    /// Joins names in ordinal order, cut to 1000 characters, or "(none)" when there are none.
    /// </summary>
    private static string Names(IEnumerable<string> values)
    {
        var output = string.Join(", ", values.Order(StringComparer.Ordinal));
        return output.Length == 0 ? "(none)" : output[..Math.Min(output.Length, 1000)];
    }

    /// <summary>
    /// A child must be enabled and be listed either by exact name or by its stereotype; a child
    /// with no stereotype can only be allowed by name.
    /// </summary>
    private static bool AllowedChild(ContentPartSchema part, ContentTypeSchema child) =>
        Enabled(child.RawSettings) &&
        ((part.AllowedContentTypes?.Contains(child.Name, StringComparer.Ordinal) == true) ||
         (child.Stereotype is not null &&
          part.AllowedStereotypes?.Contains(child.Stereotype, StringComparer.Ordinal) == true));

    /// <summary>
    /// Parent and Index give the target's place in its containing ContentItems array; the root has
    /// a null Parent and Index -1.
    /// </summary>
    private sealed record Target(JsonObject Content, ContentTypeSchema Type, string Path, JsonArray? Parent, int Index);

    /// <summary>
    /// With a null itemId the root itself is returned. Otherwise the search runs depth-first
    /// through bag children in part and array order and returns the first item whose ContentItemId
    /// matches, giving up past depth 8.
    /// </summary>
    private static Target? Locate(JsonObject content, string typeName, string? itemId,
        IReadOnlyDictionary<string, ContentTypeSchema> schema, string path,
        (JsonArray? Parent, int Index) location,
        int depth)
    {
        if (depth > 8 || !schema.TryGetValue(typeName, out var type) || !Enabled(type.RawSettings))
        {
            return null;
        }
        if (itemId is null || content[ContentItemIdKey]?.ToString() == itemId)
        {
            return new Target(content, type, path, location.Parent, location.Index);
        }
        foreach (var bag in type.Parts.Where(IsBag))
        {
            if (content[bag.Name]?[ContentItemsKey] is not JsonArray children)
            {
                continue;
            }

            if (LocateInBag(children, bag, itemId, schema, path, depth) is { } located)
            {
                return located;
            }
        }
        return null;
    }

    private static Target? LocateInBag(JsonArray children, ContentPartSchema part, string itemId,
        IReadOnlyDictionary<string, ContentTypeSchema> schema, string path, int depth)
    {
        for (var index = 0; index < children.Count; index++)
        {
            if (children[index] is not JsonObject child)
            {
                continue;
            }

            // Children of unknown or disallowed types are skipped, so operations cannot reach
            // items that Project would not show.
            var childType = child[ContentTypeKey]?.ToString() ?? string.Empty;
            if (!schema.TryGetValue(childType, out var descriptor) || !AllowedChild(part, descriptor))
            {
                continue;
            }

            // The path grows one bag level at a time, for example
            // "/content/BagPart/ContentItems/2", matching the paths used in change records.
            if (Locate(child, childType, itemId, schema, @$"{path}/{part.Name}/ContentItems/{index}",
                    (children, index), depth + 1) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Parses the element's raw JSON again to get a mutable JsonObject that does not depend on the
    /// operation's JsonElement.
    /// </summary>
    private static JsonObject ReadObject(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new ContentStudioAiException("Content values must be JSON objects.");
        }
        return JsonNode.Parse(value.GetRawText())!.AsObject();
    }

    /// <summary>
    /// A non-object value stored under the key is replaced by a new empty object.
    /// </summary>
    private static JsonObject EnsureObject(JsonObject parent, string key)
    {
        if (parent[key] is JsonObject existing)
        {
            return existing;
        }
        var output = new JsonObject();
        parent[key] = output;
        return output;
    }

    /// <summary>
    /// A non-array value stored under the key is replaced by a new empty array, which new children
    /// are then inserted into.
    /// </summary>
    private static JsonArray EnsureArray(JsonObject parent, string key)
    {
        if (parent[key] is JsonArray existing)
        {
            return existing;
        }
        var output = new JsonArray();
        parent[key] = output;
        return output;
    }
}
