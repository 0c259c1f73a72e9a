// Stand-in for Orchard Core's JSON additions (System.Text.Json.JOptions, System.Text.Json.Nodes.JObject, System.Text.Json.Settings, OrchardCore.Json): shared serializer options and merge settings.
using System.Text.Json.Nodes;

namespace System.Text.Json
{
    /// <summary>The serializer options Orchard uses for documents and content items.</summary>
    public static class JOptions
    {
        public static readonly JsonSerializerOptions Default = new()
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
        };
    }
}

namespace System.Text.Json.Nodes
{
    public static class JObject
    {
        /// <summary>Serializes an object into a JSON object with <see cref="JOptions.Default"/>.</summary>
        public static JsonObject FromObject(object value) =>
            JsonSerializer.SerializeToNode(value, value.GetType(), JOptions.Default) as JsonObject ?? [];
    }
}

namespace System.Text.Json.Settings
{
    public class JsonMergeSettings
    {
        public MergeArrayHandling MergeArrayHandling { get; set; }
    }

    public enum MergeArrayHandling
    {
        Replace,
    }
}

namespace OrchardCore.Json
{
    /// <summary>The serializer options used to write documents in HTTP responses.</summary>
    public class DocumentJsonSerializerOptions
    {
        public System.Text.Json.JsonSerializerOptions SerializerOptions { get; } = new(System.Text.Json.JOptions.Default);
    }
}
