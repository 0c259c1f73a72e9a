// Stand-in for Orchard Core's content model (OrchardCore.ContentManagement): a content item is metadata plus a JSON object holding its parts.
#nullable disable
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace OrchardCore.ContentManagement;

/// <summary>A piece of content whose data lives in a JSON object.</summary>
public class ContentElement
{
    /// <summary>The JSON data of this element (a content item's parts, or a part's properties).</summary>
    [JsonIgnore]
    public JsonObject Content { get; set; } = [];
}

/// <summary>A content part: its properties are read from and written to the part's JSON object.</summary>
public class ContentPart : ContentElement
{
}

/// <summary>A content field: its properties are read from and written to the field's JSON object.</summary>
public class ContentField : ContentElement
{
}

/// <summary>One version of a content item.</summary>
[JsonConverter(typeof(ContentItemConverter))]
public class ContentItem : ContentElement
{
    /// <summary>The document id of this version in the store.</summary>
    public int Id { get; set; }

    public string ContentItemId { get; set; }

    public string ContentItemVersionId { get; set; }

    public string ContentType { get; set; }

    public bool Published { get; set; }

    public bool Latest { get; set; }

    public DateTime? ModifiedUtc { get; set; }

    public DateTime? PublishedUtc { get; set; }

    public DateTime? CreatedUtc { get; set; }

    public string Owner { get; set; }

    public string Author { get; set; }

    public string DisplayText { get; set; }
}

/// <summary>Writes a content item Orchard-style: its metadata at the top level with its parts beside it.</summary>
internal sealed class ContentItemConverter : JsonConverter<ContentItem>
{
    public override ContentItem Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (JsonNode.Parse(ref reader) is not JsonObject json)
        {
            return null;
        }

        var item = new ContentItem();
        foreach (var (name, value) in json.ToArray())
        {
            switch (name)
            {
                case nameof(ContentItem.ContentItemId): item.ContentItemId = ReadString(value); break;
                case nameof(ContentItem.ContentItemVersionId): item.ContentItemVersionId = ReadString(value); break;
                case nameof(ContentItem.ContentType): item.ContentType = ReadString(value); break;
                case nameof(ContentItem.DisplayText): item.DisplayText = ReadString(value); break;
                case nameof(ContentItem.Owner): item.Owner = ReadString(value); break;
                case nameof(ContentItem.Author): item.Author = ReadString(value); break;
                case nameof(ContentItem.Latest): item.Latest = value?.GetValue<bool>() ?? false; break;
                case nameof(ContentItem.Published): item.Published = value?.GetValue<bool>() ?? false; break;
                case nameof(ContentItem.ModifiedUtc): item.ModifiedUtc = value?.GetValue<DateTime>(); break;
                case nameof(ContentItem.PublishedUtc): item.PublishedUtc = value?.GetValue<DateTime>(); break;
                case nameof(ContentItem.CreatedUtc): item.CreatedUtc = value?.GetValue<DateTime>(); break;
                case nameof(ContentItem.Id): break;
                default:
                    json.Remove(name);
                    item.Content[name] = value;
                    break;
            }
        }

        return item;
    }

    public override void Write(Utf8JsonWriter writer, ContentItem value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString(nameof(ContentItem.ContentItemId), value.ContentItemId);
        writer.WriteString(nameof(ContentItem.ContentItemVersionId), value.ContentItemVersionId);
        writer.WriteString(nameof(ContentItem.ContentType), value.ContentType);
        writer.WriteString(nameof(ContentItem.DisplayText), value.DisplayText);
        writer.WriteBoolean(nameof(ContentItem.Latest), value.Latest);
        writer.WriteBoolean(nameof(ContentItem.Published), value.Published);
        WriteDate(writer, nameof(ContentItem.ModifiedUtc), value.ModifiedUtc);
        WriteDate(writer, nameof(ContentItem.PublishedUtc), value.PublishedUtc);
        WriteDate(writer, nameof(ContentItem.CreatedUtc), value.CreatedUtc);
        writer.WriteString(nameof(ContentItem.Owner), value.Owner);
        writer.WriteString(nameof(ContentItem.Author), value.Author);
        foreach (var (name, part) in value.Content)
        {
            writer.WritePropertyName(name);
            if (part is null)
            {
                writer.WriteNullValue();
            }
            else
            {
                part.WriteTo(writer, options);
            }
        }

        writer.WriteEndObject();
    }

    private static string ReadString(JsonNode value) =>
        value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text) ? text : value?.ToString();

    private static void WriteDate(Utf8JsonWriter writer, string name, DateTime? value)
    {
        if (value is { } date)
        {
            writer.WriteString(name, date);
        }
        else
        {
            writer.WriteNull(name);
        }
    }
}
