/*
 * Holds the texts and the JSON Schema that describe the remote content-proposal API to OpenAPI
 * clients, and turns one recorded change into a size-bounded preview. The schema is a raw JSON
 * literal. It is deserialized through one shared options instance into an OpenApiSchema, and
 * ApplyProposalRequestSchema swaps that schema into an operation's JSON request body.
 * CreateChangePreview cuts a change's description and path to length. It passes the before and
 * after JSON through a recursive projection that caps depth, member count and string length, then
 * trims the result until its serialized form fits the character limit.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.OpenApi;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

/// <summary>Owns the canonical remote editing wire contract and OpenAPI shape.</summary>
internal static class ContentStudioRemoteAuthoringContract
{
    /// <summary>
    /// The limits quoted in these texts are literal numbers, not references to constants, so when a
    /// limit changes the wording has to be edited to match.
    /// </summary>
    public const string TypesListSummary = "List eligible root content types. Check canCreate, canUpdate, capabilities.allowCreate, capabilities.allowUpdate, capabilities.allowRemoveBlocks, capabilities.allowSaveDraft, capabilities.allowPublish, capabilities.maxOperations, capabilities.proposalExpiresInMinutes, capabilities.previewExpiresInMinutes, capabilities.proposalStorage, and capabilities.proposalLostOnRestart before proposing work. blockCatalog entries report canFullyPopulate/readOnlyFields; allowPublish is always false.";
    public const string SearchSummary = "Search up to 30 authorized content items by title (query is limited to 200 characters). Inspect a matching item before proposing an update.";
    public const string SchemaSummary = "Get schemas for up to four explicit content types, including writable field value keys, allowed BagPart collections and children, bounded addBlock examples, one level of nested child metadata, and schemaHints for writable/read-only fields. Examples include the exact parent BagPart targets and capped child templates. Request deeper child schemas separately.";
    public const string InspectSummary = "Inspect one editable item, its route/homepage status, nested content IDs, and current versionTag. For updates, echo that opaque tag exactly in proposals-prepare, including any quote characters; inspect again after a conflict.";
    public const string PrepareSummary = "Prepare a no-save, no-publish proposal. Create with contentItemId:null, an allowed contentType, and versionTag:null; update with the inspected contentItemId and exact versionTag, and contentType:null. Each operation is discriminated by kind: setTitle.value is plain text; setField requires exact part and field names plus a JSON object using schema-show value keys; addBlock requires the exact writable BagPart name in part and an allowed child contentType, with value as an object of part objects; moveBlock/removeBlock use nested itemId values. Review the preview in Content Studio before any human-requested draft save.";
    public const string PreviewSummary = "Render a short-lived proposal preview and same-user Content Studio review link. Preview does not save or publish; the signed-in human must review the proposal in Content Studio.";
    public const string SaveDraftSummary = "Save a same-user remote proposal as an unpublished draft only after the editor explicitly requests saving. Requires tenant AllowSaveDraft and current EditContent permission, rechecks the proposal ETag, and never publishes.";

    /// <summary>
    /// Repeats rules that ProposalRequestSchemaJson also encodes: the create/update null pairing,
    /// the required part on addBlock and the zero-based moveBlock index. They are separate
    /// literals, so an edit to one must be mirrored in the other.
    /// </summary>
    public const string PrepareDescription = "Prepare exactly one root target. For a new item, set contentItemId and versionTag to null and set contentType to an exact creatable root type from types-list. For an update, set contentType to null and provide contentItemId plus the exact opaque versionTag from content-inspect; preserve the tag byte-for-byte, including quotes. The request requires summary and operations. setTitle.value is a plain string. setField requires exact writable part and field names, and value must be an object containing only the field's schema-show value keys. addBlock requires part to name a writable BagPart collection on the target; omitting part fails. Set contentType to an allowed child type for that collection, and use value as an object whose keys are the child's exact part names and whose part values are objects. Use schema-show's bounded addBlock example and one-level nested metadata; request deeper child schemas separately. Omit TitlePart when canSetTitle is false. moveBlock requires a nested itemId and a zero-based destination in its existing collection. removeBlock requires a nested itemId and is available only when AllowRemoveBlocks is enabled; root deletion is never available. The operation prepares an in-memory proposal for 15 minutes and does not save or publish. Call proposals-preview for the rendered page and same-user review link. Only save a draft when the human editor explicitly requests it, the same authenticated Orchard user owns the proposal, AllowSaveDraft is true, and current EditContent permission and ETag checks pass. There is no publish tool.";

    public const string PreviewDescription = "The rendered preview URL expires after five minutes. The review URL opens the proposal in Content Studio and requires the same Orchard user who prepared it to sign in with UseContentStudioRemoteAuthoring. A human must inspect the rendered result before requesting a draft save; this operation itself never writes content.";

    public const string SaveDraftDescription = "This operation writes an unpublished Orchard draft. Use it only after an explicit human request to save a proposal that has been reviewed in Content Studio. It accepts only the same authenticated user's unexpired remote proposal, rechecks tenant policy, current EditContent permission, schema revision, and baseline ETag, and is idempotent after commit. It never publishes.";

    /// <summary>
    /// Built once and reused for every schema load; the custom converter is what maps the raw JSON
    /// Schema document onto OpenApiSchema, so deserializing without these options would not use it.
    /// </summary>
    private static readonly JsonSerializerOptions SchemaSerializerOptions = new()
    {
        Converters = { new OpenApiSchemaJsonConverter() },
    };

    /// <summary>
    /// Bounds for CreateChangePreview: descriptions and paths are cut to 240 and 256 characters,
    /// and each before/after value to 1,200 serialized characters overall, three container levels,
    /// eight members per object or array and 300 characters per string.
    /// </summary>
    private const int MaxPreviewCharacters = 1_200;
    private const int MaxPreviewDepth = 3;
    private const int MaxPreviewMembers = 8;
    private const int MaxPreviewStringCharacters = 300;
    private const int MaxPathCharacters = 256;
    private const int MaxDescriptionCharacters = 240;

    #region Proposal request contract
    /// <summary>
    /// Two oneOf layers shape the request. Inside operations, each branch pins kind to a const and
    /// forbids extra properties, so an item matches one branch by its kind. At the top level the
    /// branches only retype the three target properties: contentItemId "x", contentType null and
    /// versionTag "t" match the update branch, while a request giving both contentItemId and
    /// contentType matches neither and fails. maxItems 50 is the only count limit here; a lower
    /// tenant MaxOperations is not expressed in the schema.
    /// </summary>
    private const string ProposalRequestSchemaJson = """
        {
          "type": "object",
          "description": "Prepare exactly one new or existing root content item. Keep all required nullable target properties in the request: set the unused target and versionTag to null.",
          "required": ["contentItemId", "contentType", "versionTag", "summary", "operations"],
          "properties": {
            "contentItemId": { "type": ["string", "null"], "minLength": 1, "description": "Existing item ID for an update; null when creating." },
            "contentType": { "type": ["string", "null"], "minLength": 1, "description": "Exact allowed root type from types-list when creating; null when updating." },
            "versionTag": { "type": ["string", "null"], "minLength": 1, "description": "For updates, copy the exact opaque versionTag returned by content-inspect, including any quote characters. Use null when creating." },
            "summary": { "type": "string", "minLength": 1, "maxLength": 1500 },
            "operations": {
              "type": "array",
              "minItems": 1,
              "maxItems": 50,
              "description": "Use between one and the tenant's configured MaxOperations (default 20; hard limit 50).",
              "items": {
                "oneOf": [
                  {
                    "type": "object",
                    "required": ["kind", "value"],
                    "properties": {
                      "kind": { "const": "setTitle" },
                      "itemId": { "type": ["string", "null"], "description": "Nested content item ID from content-inspect; omit or use null for the root." },
                      "value": { "type": "string", "description": "Plain text title, not an object." }
                    },
                    "additionalProperties": false
                  },
                  {
                    "type": "object",
                    "required": ["kind", "part", "field", "value"],
                    "properties": {
                      "kind": { "const": "setField" },
                      "itemId": { "type": ["string", "null"], "description": "Nested content item ID from content-inspect; omit or use null for the root." },
                      "part": { "type": "string", "minLength": 1, "description": "Exact writable part name from schema-show." },
                      "field": { "type": "string", "minLength": 1, "description": "Exact writable field name from schema-show." },
                      "value": { "type": "object", "minProperties": 1, "description": "Object using only the exact value keys listed for this field by schema-show, such as {\"Text\":\"Short service name\"}." }
                    },
                    "additionalProperties": false
                  },
                  {
                    "type": "object",
                    "required": ["kind", "part", "contentType"],
                    "properties": {
                      "kind": { "const": "addBlock" },
                      "itemId": { "type": ["string", "null"], "description": "Nested parent content item ID from content-inspect; omit or use null for the root." },
                      "part": { "type": "string", "minLength": 1, "description": "Required exact BagPart collection name from schema-show. Do not omit it; the target must have this writable collection." },
                      "contentType": { "type": "string", "minLength": 1, "description": "Exact allowed child content type listed for this BagPart by schema-show." },
                      "value": { "type": ["object", "null"], "description": "Optional object keyed by the child type's exact part names. Each part value is an object. Use schema-show's addBlock example, including one-level nested child examples. A title is {\"TitlePart\":{\"Title\":\"Card title\"}}; omit TitlePart when the type reports canSetTitle:false." },
                      "index": { "type": ["integer", "null"], "minimum": 0, "description": "Optional zero-based insertion position; null or omission appends to the collection." }
                    },
                    "additionalProperties": false
                  },
                  {
                    "type": "object",
                    "required": ["kind", "itemId", "index"],
                    "properties": {
                      "kind": { "const": "moveBlock" },
                      "itemId": { "type": "string", "minLength": 1, "description": "Nested block ID from content-inspect." },
                      "index": { "type": "integer", "minimum": 0, "description": "Zero-based destination position in the same collection." }
                    },
                    "additionalProperties": false
                  },
                  {
                    "type": "object",
                    "required": ["kind", "itemId"],
                    "properties": {
                      "kind": { "const": "removeBlock" },
                      "itemId": { "type": "string", "minLength": 1, "description": "Nested block ID from content-inspect. Root content deletion is never available." }
                    },
                    "additionalProperties": false
                  }
                ]
              }
            }
          },
          "oneOf": [
            {
              "title": "Update existing content",
              "properties": {
                "contentItemId": { "type": "string", "minLength": 1 },
                "contentType": { "type": "null" },
                "versionTag": { "type": "string", "minLength": 1 }
              }
            },
            {
              "title": "Create new content",
              "properties": {
                "contentItemId": { "type": "null" },
                "contentType": { "type": "string", "minLength": 1 },
                "versionTag": { "type": "null" }
              }
            }
          ],
          "additionalProperties": false
        }
        """;
    #endregion

    /// <summary>
    /// Deserializes the literal on each call, so every caller gets its own schema object and can
    /// change it without affecting others; a null result becomes an InvalidOperationException
    /// rather than a missing schema.
    /// </summary>
    public static OpenApiSchema CreateProposalRequestSchema() =>
        JsonSerializer.Deserialize<OpenApiSchema>(ProposalRequestSchemaJson, SchemaSerializerOptions)
        ?? throw new InvalidOperationException("The Content Studio proposal input schema could not be loaded.");

    public static void ApplyProposalRequestSchema(OpenApiOperation operation)
    {
        // Only the application/json media type is replaced; an operation with no request body, no
        // content map or no such entry throws instead of being left without the proposal schema.
        if (operation.RequestBody?.Content is null
            || !operation.RequestBody.Content.TryGetValue("application/json", out var mediaType))
        {
            throw new InvalidOperationException("The proposals-prepare endpoint has no JSON request body to describe.");
        }

        // Overwrites any schema already set on that media type.
        mediaType.Schema = CreateProposalRequestSchema();
    }

    /// <summary>
    /// Description and path are cut by plain character count, while Before and After go through
    /// JSON projection; each of the four results carries its own truncation flag.
    /// </summary>
    public static ContentStudioRemoteChangePreview CreateChangePreview(ContentStudioAiChange change)
    {
        ArgumentNullException.ThrowIfNull(change);

        var (description, descriptionTruncated) = Truncate(change.Description, MaxDescriptionCharacters);
        var (path, pathTruncated) = Truncate(change.Path, MaxPathCharacters);
        var before = CreateValuePreview(change.Before);
        var after = CreateValuePreview(change.After);
        return new(description, descriptionTruncated, path, pathTruncated,
            before.Value, before.Truncated, after.Value, after.Truncated);
    }

    /// <summary>
    /// A null input yields a null, untruncated preview. Otherwise the projection runs first, and
    /// the loop below then drops trailing members of the root until its serialized form is at most
    /// 1,200 characters.
    /// </summary>
    private static ValuePreview CreateValuePreview(JsonNode? value)
    {
        if (value is null)
        {
            return new ValuePreview(null, false);
        }

        // One flag is shared by reference through the whole recursion, so an omission at any depth
        // marks the whole value truncated.
        var truncated = false;
        var projected = Project(value, 0, ref truncated);
        // Each pass removes the last member of a root object or array; a root that is a primitive
        // or already empty is replaced by a short placeholder string, which fits and ends the
        // loop.
        while (projected is not null && projected.ToJsonString().Length > MaxPreviewCharacters)
        {
            truncated = true;
            if (projected is JsonObject obj && obj.Count > 0)
            {
                obj.RemoveAt(obj.Count - 1);
            }
            else if (projected is JsonArray array && array.Count > 0)
            {
                array.RemoveAt(array.Count - 1);
            }
            else
            {
                projected = JsonValue.Create("[value omitted because it exceeds the preview limit]");
            }
        }

        return new ValuePreview(projected, truncated);
    }

    /// <summary>
    /// Dispatches by node kind: objects and arrays recurse under the depth limit, long strings are
    /// shortened, and numbers, booleans and short strings are deep-cloned, because a JsonNode can
    /// have only one parent and the result is attached to new containers.
    /// </summary>
    private static JsonNode? Project(JsonNode? node, int depth, ref bool truncated)
    {
        if (node is null)
        {
            return null;
        }

        if (node is JsonObject obj)
        {
            return ProjectObject(obj, depth, ref truncated);
        }

        if (node is JsonArray array)
        {
            return ProjectArray(array, depth, ref truncated);
        }

        if (node is JsonValue primitive && primitive.TryGetValue<string>(out var text))
        {
            if (text.Length <= MaxPreviewStringCharacters)
            {
                return node.DeepClone();
            }

            truncated = true;
            var boundedText = text[..(MaxPreviewStringCharacters - 3)] + "...";
            while (JsonSerializer.Serialize(boundedText).Length > MaxPreviewCharacters)
            {
                // Math.Max keeps the slice from going negative; the loop always ends because "..."
                // alone serializes to five characters.
                boundedText = boundedText[..Math.Max(0, (boundedText.Length / 2) - 3)] + "...";
            }

            return JsonValue.Create(boundedText);
        }

        return node.DeepClone();
    }

    /// <summary>
    /// Depth counts containers from the root at 0, so objects at depths 0 to 2 are expanded and one
    /// at depth 3 becomes a placeholder: {"a":{"b":{"c":{"d":1}}}} projects to
    /// {"a":{"b":{"c":"[nested object omitted]"}}}.
    /// </summary>
    private static JsonNode ProjectObject(JsonObject sourceObject, int depth, ref bool truncated)
    {
        if (depth >= MaxPreviewDepth)
        {
            truncated = true;
            return JsonValue.Create("[nested object omitted]")!;
        }

        var projected = new JsonObject();
        // Only the first eight members are considered. After each one is added the object built so
        // far is serialized, and the member that pushes it past 1,200 characters is removed and
        // the rest are skipped.
        foreach (var property in sourceObject.Take(MaxPreviewMembers))
        {
            var value = Project(property.Value, depth + 1, ref truncated);
            projected[property.Key] = value;
            if (projected.ToJsonString().Length > MaxPreviewCharacters)
            {
                projected.Remove(property.Key);
                truncated = true;
                return projected;
            }
        }

        // Catches members dropped by the eight-member cap; twelve source members leave eight and
        // set the flag.
        if (sourceObject.Count > projected.Count)
        {
            truncated = true;
        }

        return projected;
    }

    /// <summary>
    /// Applies the same depth, eight-item and size rules as ProjectObject to array elements in
    /// order; a null element is kept as a JSON null.
    /// </summary>
    private static JsonNode ProjectArray(JsonArray sourceArray, int depth, ref bool truncated)
    {
        if (depth >= MaxPreviewDepth)
        {
            truncated = true;
            return JsonValue.Create("[nested array omitted]")!;
        }

        var projected = new JsonArray();
        foreach (var item in sourceArray.Take(MaxPreviewMembers))
        {
            projected.Add(Project(item, depth + 1, ref truncated));
            if (projected.ToJsonString().Length > MaxPreviewCharacters)
            {
                projected.RemoveAt(projected.Count - 1);
                truncated = true;
                return projected;
            }
        }

        if (sourceArray.Count > projected.Count)
        {
            truncated = true;
        }

        return projected;
    }

    /// <summary>
    /// Cuts to maxCharacters - 3 characters and appends "...", so a 300-character description
    /// limited to 240 becomes 237 characters plus the ellipsis; values at or under the limit are
    /// returned unchanged. maxCharacters must be at least 3 for the slice to be valid.
    /// </summary>
    private static (string Text, bool Truncated) Truncate(string value, int maxCharacters)
    {
        return value.Length > maxCharacters
            ? (value[..(maxCharacters - 3)] + "...", true)
            : (value, false);
    }

    /// <summary>
    /// Pairs a projected value with whether anything was dropped; CreateChangePreview unpacks it
    /// into the flat preview record.
    /// </summary>
    private sealed record ValuePreview(JsonNode? Value, bool Truncated);
}
