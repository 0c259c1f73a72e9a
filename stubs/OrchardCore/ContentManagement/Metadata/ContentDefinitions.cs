// Stand-in for Orchard Core's content definitions (OrchardCore.ContentManagement.Metadata(.Models/.Settings)): content types, their parts and fields, with JSON settings.
using System.Text.Json;
using System.Text.Json.Nodes;
using OrchardCore.ContentManagement.Metadata.Models;

namespace OrchardCore.ContentManagement.Metadata
{
    /// <summary>Reads the content types defined for the site.</summary>
    public interface IContentDefinitionManager
    {
        Task<ContentTypeDefinition?> GetTypeDefinitionAsync(string name);

        Task<IEnumerable<ContentTypeDefinition>> ListTypeDefinitionsAsync();
    }
}

namespace OrchardCore.ContentManagement.Metadata.Models
{
    public class ContentTypeDefinition(string name, string displayName, IEnumerable<ContentTypePartDefinition> parts, JsonObject settings)
    {
        public string Name { get; } = name;

        public string DisplayName { get; } = displayName;

        public IEnumerable<ContentTypePartDefinition> Parts { get; } = parts.ToArray();

        public JsonObject Settings { get; } = settings;
    }

    public class ContentTypePartDefinition(string name, ContentPartDefinition partDefinition, JsonObject settings)
    {
        public string Name { get; } = name;

        public ContentPartDefinition PartDefinition { get; } = partDefinition;

        public JsonObject Settings { get; } = settings;
    }

    public class ContentPartDefinition(string name, IEnumerable<ContentPartFieldDefinition> fields, JsonObject settings)
    {
        public string Name { get; } = name;

        public IEnumerable<ContentPartFieldDefinition> Fields { get; } = fields.ToArray();

        public JsonObject Settings { get; } = settings;
    }

    public class ContentPartFieldDefinition(ContentFieldDefinition fieldDefinition, string name, JsonObject settings)
    {
        public string Name { get; } = name;

        public ContentFieldDefinition FieldDefinition { get; } = fieldDefinition;

        public JsonObject Settings { get; } = settings;
    }

    public class ContentFieldDefinition(string name)
    {
        public string Name { get; } = name;
    }

    public static class ContentDefinitionExtensions
    {
        /// <summary>Reads the settings object named like <typeparamref name="T"/>, or a new one.</summary>
        public static T GetSettings<T>(this ContentTypePartDefinition definition) where T : new() => Read<T>(definition.Settings);

        public static T GetSettings<T>(this ContentPartFieldDefinition definition) where T : new() => Read<T>(definition.Settings);

        public static string? GetStereotype(this ContentTypeDefinition definition) => TypeSettings(definition)?["Stereotype"]?.ToString();

        public static string? GetDescription(this ContentTypeDefinition definition) => TypeSettings(definition)?["Description"]?.ToString();

        public static bool IsCreatable(this ContentTypeDefinition definition) => TypeFlag(definition, "Creatable");

        public static bool IsListable(this ContentTypeDefinition definition) => TypeFlag(definition, "Listable");

        public static bool IsDraftable(this ContentTypeDefinition definition) => TypeFlag(definition, "Draftable");

        public static bool IsVersionable(this ContentTypeDefinition definition) => TypeFlag(definition, "Versionable");

        public static bool IsSecurable(this ContentTypeDefinition definition) => TypeFlag(definition, "Securable");

        public static string DisplayName(this ContentTypePartDefinition definition) =>
            NonEmpty(definition.Settings["ContentTypePartSettings"]?["DisplayName"]?.ToString())
            ?? NonEmpty(definition.PartDefinition.Settings["ContentPartSettings"]?["DisplayName"]?.ToString())
            ?? definition.Name;

        public static string? Description(this ContentTypePartDefinition definition) =>
            NonEmpty(definition.Settings["ContentTypePartSettings"]?["Description"]?.ToString())
            ?? definition.PartDefinition.Settings["ContentPartSettings"]?["Description"]?.ToString();

        public static string? Editor(this ContentTypePartDefinition definition) => definition.Settings["ContentTypePartSettings"]?["Editor"]?.ToString();

        public static string? DisplayMode(this ContentTypePartDefinition definition) => definition.Settings["ContentTypePartSettings"]?["DisplayMode"]?.ToString();

        public static string DisplayName(this ContentPartFieldDefinition definition) =>
            NonEmpty(definition.Settings["ContentPartFieldSettings"]?["DisplayName"]?.ToString()) ?? definition.Name;

        public static string? Description(this ContentPartFieldDefinition definition) => definition.Settings["ContentPartFieldSettings"]?["Description"]?.ToString();

        public static string? Editor(this ContentPartFieldDefinition definition) => definition.Settings["ContentPartFieldSettings"]?["Editor"]?.ToString();

        public static string? DisplayMode(this ContentPartFieldDefinition definition) => definition.Settings["ContentPartFieldSettings"]?["DisplayMode"]?.ToString();

        private static JsonNode? TypeSettings(ContentTypeDefinition definition) => definition.Settings["ContentTypeSettings"];

        private static bool TypeFlag(ContentTypeDefinition definition, string name) =>
            TypeSettings(definition)?[name] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

        private static string? NonEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

        private static T Read<T>(JsonObject settings) where T : new() =>
            settings[typeof(T).Name] is JsonObject json ? json.Deserialize<T>(JOptions.Default) ?? new T() : new T();
    }
}

namespace OrchardCore.ContentManagement.Metadata.Settings
{
    /// <summary>
    /// Only Position is kept in this stub. Orchard's ContentTypePartSettings also has DisplayName,
    /// Description, Editor and DisplayMode, which here are read straight from the settings JSON by
    /// the extension methods above.
    /// </summary>
    public class ContentTypePartSettings
    {
        public string? Position { get; set; }
    }

    /// <summary>
    /// Only Position is kept in this stub, while Orchard's ContentPartFieldSettings also has
    /// DisplayName, Description, Editor and DisplayMode.
    /// </summary>
    public class ContentPartFieldSettings
    {
        public string? Position { get; set; }
    }
}
