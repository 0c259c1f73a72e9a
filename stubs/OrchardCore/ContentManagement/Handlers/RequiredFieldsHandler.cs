// Stand-in for Orchard Core's text field validation (OrchardCore.ContentFields): a TextField whose settings say Required must have a text.
using System.ComponentModel.DataAnnotations;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;

namespace OrchardCore.ContentManagement.Handlers;

internal sealed class RequiredFieldsHandler(IContentDefinitionManager definitionManager) : ContentHandlerBase
{
    public override async Task ValidatingAsync(ValidateContentContext context)
    {
        var definition = await definitionManager.GetTypeDefinitionAsync(context.ContentItem.ContentType);
        foreach (var part in definition?.Parts ?? [])
        {
            foreach (var field in part.PartDefinition.Fields.Where(field => field.FieldDefinition.Name == "TextField"))
            {
                if (field.Settings["TextFieldSettings"]?["Required"]?.ToString() is "true" or "True"
                    && string.IsNullOrWhiteSpace(context.ContentItem.Content[part.Name]?[field.Name]?["Text"]?.ToString()))
                {
                    context.Fail(new ValidationResult($"A value is required for {field.DisplayName()}.", [$"{part.Name}.{field.Name}.Text"]));
                }
            }
        }
    }
}
