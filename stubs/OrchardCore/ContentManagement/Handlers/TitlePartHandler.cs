// Stand-in for Orchard Core's TitlePart handler (OrchardCore.Title): builds the title from the type's TitlePart pattern and enforces a required title.
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fluid;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Handlers;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.Title.Models;

namespace OrchardCore.Title.Handlers;

internal sealed class TitlePartHandler(IContentDefinitionManager definitionManager) : ContentPartHandler<TitlePart>
{
    private static readonly FluidParser Parser = new();

    public override async Task UpdatedAsync(UpdateContentContext context, TitlePart part)
    {
        var settings = await GetSettingsAsync(context.ContentItem);
        var options = settings?["Options"]?.ToString();
        var pattern = settings?["Pattern"]?.ToString();
        if (options is "1" or "2" or "GeneratedDisabled" or "GeneratedHidden" && !string.IsNullOrWhiteSpace(pattern))
        {
            part.Title = await RenderAsync(pattern, context.ContentItem);
            part.Content["Title"] = part.Title;
        }

        context.ContentItem.DisplayText = part.Title!;
    }

    public override async Task ValidatingAsync(ValidateContentContext context, TitlePart part)
    {
        var settings = await GetSettingsAsync(context.ContentItem);
        if (settings?["Options"]?.ToString() is "3" or "EditableRequired" && string.IsNullOrWhiteSpace(part.Title))
        {
            var partName = await GetPartNameAsync(context.ContentItem);
            context.Fail(new ValidationResult("A value is required for Title.", [$"{partName}.{nameof(TitlePart.Title)}"]));
        }
    }

    private async Task<JsonObject?> GetSettingsAsync(ContentItem contentItem)
    {
        var definition = await definitionManager.GetTypeDefinitionAsync(contentItem.ContentType);
        return definition?.Parts.FirstOrDefault(part => part.PartDefinition.Name == nameof(TitlePart))?.Settings["TitlePartSettings"] as JsonObject;
    }

    private async Task<string> GetPartNameAsync(ContentItem contentItem)
    {
        var definition = await definitionManager.GetTypeDefinitionAsync(contentItem.ContentType);
        return definition?.Parts.FirstOrDefault(part => part.PartDefinition.Name == nameof(TitlePart))?.Name ?? nameof(TitlePart);
    }

    /// <summary>Renders the Liquid pattern with <c>ContentItem</c> (its metadata, and its parts under <c>Content</c>).</summary>
    private static async Task<string> RenderAsync(string pattern, ContentItem contentItem)
    {
        // The pattern is parsed by a bare Fluid parser and rendered with a default TemplateContext
        // that holds only ContentItem, as plain dictionaries and lists. Orchard Core renders it
        // through its Liquid template manager, where its own filters and tags are registered.
        // Those filters and tags are not available here.
        if (!Parser.TryParse(pattern, out var template, out var error))
        {
            throw new InvalidOperationException($"Invalid title pattern: {error}");
        }

        var model = (Dictionary<string, object?>)ToValue(JsonSerializer.SerializeToNode(contentItem, JOptions.Default))!;
        model["Content"] = ToValue(contentItem.Content);
        var templateContext = new TemplateContext();
        templateContext.SetValue("ContentItem", model);
        return (await template.RenderAsync(templateContext, NullEncoder.Default)).Trim();
    }

    private static object? ToValue(JsonNode? node) => node switch
    {
        JsonObject json => json.ToDictionary(property => property.Key, property => ToValue(property.Value)),
        JsonArray array => array.Select(ToValue).ToList(),
        JsonValue value when value.TryGetValue<bool>(out var flag) => flag,
        JsonValue value when value.TryGetValue<decimal>(out var number) => number,
        JsonValue value => value.ToString(),
        _ => null,
    };
}
