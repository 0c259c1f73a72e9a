// Stand-in for Orchard Core's content definition manager (OrchardCore.ContentManagement.Metadata): reads the ContentDefinition steps of the site's recipes.
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using OrchardCore.ContentManagement.Metadata.Models;

namespace OrchardCore.ContentManagement.Metadata;

/// <summary>Finds the recipe files at <c>&lt;content root&gt;/App_Data/Recipes/*.recipe.json</c> and their steps.</summary>
internal sealed class RecipeFiles(IHostEnvironment environment)
{
    /// <summary>The steps named <paramref name="stepName"/> of every recipe, in file order.</summary>
    public IEnumerable<JsonObject> GetSteps(string stepName)
    {
        var folder = Path.Combine(environment.ContentRootPath, "App_Data", "Recipes");
        if (!Directory.Exists(folder))
        {
            yield break;
        }

        foreach (var file in Directory.GetFiles(folder, "*.recipe.json").Order(StringComparer.Ordinal))
        {
            var recipe = JsonNode.Parse(File.ReadAllText(file), documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (recipe?["steps"] is not JsonArray steps)
            {
                continue;
            }

            foreach (var step in steps.OfType<JsonObject>())
            {
                if (string.Equals(step["name"]?.ToString(), stepName, StringComparison.OrdinalIgnoreCase))
                {
                    yield return step;
                }
            }
        }
    }
}

internal sealed class ContentDefinitionManager(RecipeFiles recipes) : IContentDefinitionManager
{
    /// <summary>
    /// Definitions are read from the recipe files once, on the first lookup, and kept for the life
    /// of this instance, so files changed after that are not seen. Orchard Core keeps definitions
    /// in the site's stored content definition document instead.
    /// </summary>
    private readonly Lazy<IReadOnlyDictionary<string, ContentTypeDefinition>> _types = new(() => Load(recipes));

    public Task<ContentTypeDefinition?> GetTypeDefinitionAsync(string name) =>
        Task.FromResult(name is not null && _types.Value.TryGetValue(name, out var definition) ? definition : null);

    public Task<IEnumerable<ContentTypeDefinition>> ListTypeDefinitionsAsync() =>
        Task.FromResult<IEnumerable<ContentTypeDefinition>>(_types.Value.Values.ToArray());

    private static IReadOnlyDictionary<string, ContentTypeDefinition> Load(RecipeFiles recipes)
    {
        var steps = recipes.GetSteps("ContentDefinition").ToArray();
        var parts = new Dictionary<string, ContentPartDefinition>(StringComparer.Ordinal);
        foreach (var part in steps.SelectMany(step => (step["ContentParts"] as JsonArray ?? []).OfType<JsonObject>()))
        {
            var name = part["Name"]!.ToString();
            var fields = (part["ContentPartFieldDefinitionRecords"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(field => new ContentPartFieldDefinition(
                    new ContentFieldDefinition(field["FieldName"]!.ToString()),
                    field["Name"]!.ToString(),
                    CloneObject(field["Settings"])));
            parts[name] = new ContentPartDefinition(name, fields, CloneObject(part["Settings"]));
        }

        var types = new Dictionary<string, ContentTypeDefinition>(StringComparer.Ordinal);
        foreach (var type in steps.SelectMany(step => (step["ContentTypes"] as JsonArray ?? []).OfType<JsonObject>()))
        {
            var name = type["Name"]!.ToString();
            var typeParts = (type["ContentTypePartDefinitionRecords"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(typePart =>
                {
                    var partName = typePart["PartName"]!.ToString();
                    var partDefinition = parts.GetValueOrDefault(partName) ?? new ContentPartDefinition(partName, [], []);
                    return new ContentTypePartDefinition(typePart["Name"]?.ToString() ?? partName, partDefinition, CloneObject(typePart["Settings"]));
                })
                .OrderBy(typePart => double.TryParse(typePart.Settings["ContentTypePartSettings"]?["Position"]?.ToString(),
                    System.Globalization.CultureInfo.InvariantCulture, out var position) ? position : 0);
            // A later ContentDefinition step that declares the same type name replaces the earlier
            // definition whole, as parts with the same name do above. Orchard Core's recipe step
            // instead alters the existing definition and merges its settings.
            types[name] = new ContentTypeDefinition(name, type["DisplayName"]?.ToString() ?? name, typeParts, CloneObject(type["Settings"]));
        }

        return types;
    }

    private static JsonObject CloneObject(JsonNode? node) => node is JsonObject json ? (JsonObject)json.DeepClone() : [];
}
