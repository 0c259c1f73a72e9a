/*
 * Records for AI editing: a preview of an edited content item with save and publish flags, and a
 * single edit operation. The Description attributes attach readable guidance to each operation
 * property, so anything building a schema from these attributes can explain the expected
 * arguments.
 */
using System.ComponentModel;
using System.Text.Json;
using OrchardCore.ContentManagement;

namespace ZenriTra.OrchardCore.ContentStudio.Api.AI;

/// <summary>
/// ContentItem is the edited item; the two flags report whether it can be saved as a draft or
/// published.
/// </summary>
public sealed record ContentStudioAiPreview(ContentItem ContentItem, bool CanSaveDraft, bool CanPublish);

/// <summary>
/// Kind chooses which of the optional members matter. Every member after Kind defaults to null, so
/// an operation sets only what its kind needs, for example Part and Value for setField.
/// </summary>
public sealed record ContentStudioAiOperation(
    [property: Description("One of setField, setTitle, addBlock, moveBlock, removeBlock.")]
    string Kind,
    [property: Description("Nested ContentItemId from inspect_content, or null for the root item.")]
    string ItemId = null,
    [property: Description("Required for setField and addBlock. Exact part name from schema-show/get_content_schema; addBlock requires a BagPart such as Sections or Items.")]
    string Part = null,
    [property: Description("Exact field name for setField.")]
    string Field = null,
    [property: Description("setField: object of field value keys (e.g. {Text: ...}); setTitle: string; addBlock: object keyed by part name. Every part value must be an object, including titles: {TitlePart:{Title:'Card title'},BodyPart:{Body:{Html:'<p>Text</p>'}},Items:{ContentItems:[{ContentType:'AllowedChild',TitlePart:{Title:'Child title'}}]}}. Never use TitlePart:'Card title'.")]
    JsonElement? Value = null,
    [property: Description("Required for addBlock: exact allowed child content type from the selected BagPart schema.")]
    string ContentType = null,
    [property: Description("Zero-based insertion/destination position; null appends for addBlock.")]
    int? Index = null);
