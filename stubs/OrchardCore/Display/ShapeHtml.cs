// Stand-in for Orchard Core's shape display (OrchardCore.DisplayManagement): renders a shape through the view named like its type, a zone through its items, content as plain HTML.
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using OrchardCore.DisplayManagement.Shapes;

namespace OrchardCore.DisplayManagement;

internal static class ShapeHtml
{
    /// <summary>Displays an item of a zone: HTML as is, a shape with a model through the view named like its type, a shape without one through its items.</summary>
    public static async Task<IHtmlContent> DisplayAsync(this IHtmlHelper html, object? item)
    {
        switch (item)
        {
            case null:
                return HtmlString.Empty;
            case IHtmlContent content:
                return content;
            case Shape { Model: not null } shape:
                // Only the view named exactly like the shape type is used in this stub. Orchard's
                // display manager also tries the shape's alternates and applies its wrappers.
                return await html.PartialAsync(shape.ShapeType, shape.Model);
            case Shape shape:
                var builder = new HtmlContentBuilder();
                foreach (var child in shape.Items)
                {
                    builder.AppendHtml(await html.DisplayAsync(child));
                }

                return builder;
            default:
                return new HtmlString(HtmlEncoder.Default.Encode(item.ToString() ?? string.Empty));
        }
    }

    /// <summary>The parts of a content item (the JSON objects beside its metadata) with their fields and values, contained items nested.</summary>
    public static IHtmlContent ContentParts(JsonObject content)
    {
        var builder = new HtmlContentBuilder();
        // This stub writes each part's raw JSON properties as HTML, while Orchard renders parts
        // through their display drivers and shapes.
        foreach (var (partName, part) in content)
        {
            if (part is not JsonObject partObject)
            {
                continue;
            }

            builder.AppendHtml($"<section class=\"content-part\" data-part=\"{Encode(partName)}\">");
            foreach (var (name, value) in partObject)
            {
                AppendValue(builder, name, value);
            }

            builder.AppendHtml("</section>");
        }

        return builder;
    }

    private static void AppendValue(HtmlContentBuilder builder, string name, JsonNode? value)
    {
        switch (value)
        {
            case null:
                return;
            case JsonArray items when name == "ContentItems":
                builder.AppendHtml("<div class=\"content-items\">");
                foreach (var item in items.OfType<JsonObject>())
                {
                    builder.AppendHtml($"<article class=\"content-item\" data-content-type=\"{Encode(item["ContentType"]?.ToString())}\">");
                    builder.AppendHtml($"<h2>{Encode(item["DisplayText"]?.ToString())}</h2>");
                    builder.AppendHtml(ContentParts(item));
                    builder.AppendHtml("</article>");
                }

                builder.AppendHtml("</div>");
                return;
            case JsonObject field:
                builder.AppendHtml($"<div class=\"content-field\" data-field=\"{Encode(name)}\"><span class=\"content-field-name\">{Encode(name)}</span>");
                foreach (var (property, propertyValue) in field)
                {
                    AppendValue(builder, property, propertyValue);
                }

                builder.AppendHtml("</div>");
                return;
            case JsonArray values:
                builder.AppendHtml($"<ul class=\"content-values\" data-property=\"{Encode(name)}\">");
                foreach (var entry in values)
                {
                    builder.AppendHtml($"<li>{Encode(entry is JsonValue ? entry.ToString() : entry?.ToJsonString())}</li>");
                }

                builder.AppendHtml("</ul>");
                return;
            default:
                builder.AppendHtml($"<div class=\"content-value\" data-property=\"{Encode(name)}\">{Encode(value.ToString())}</div>");
                return;
        }
    }

    private static string Encode(string? value) => HtmlEncoder.Default.Encode(value ?? string.Empty);
}
