// Stand-in for Orchard Core's content parts and their indexes (OrchardCore.Title, .Lists, .Taxonomies, .Autoroute, .PublishLater): typed parts the module reads and the index rows it queries.
using System.Text.Json.Nodes;
using OrchardCore.ContentManagement;
using YesSql.Indexes;

namespace OrchardCore.Title.Models
{
    public class TitlePart : ContentPart
    {
        public string? Title { get; set; }
    }
}

namespace OrchardCore.Lists.Models
{
    public class ListPartSettings
    {
        public string[] ContainedContentTypes { get; set; } = [];

        public bool EnableOrdering { get; set; }
    }

    public class ContainedPart : ContentPart
    {
        public string ListContentItemId { get; set; } = null!;

        public string ListContentType { get; set; } = null!;

        public int Order { get; set; }
    }
}

namespace OrchardCore.Taxonomies.Models
{
    public class TaxonomyPart : ContentPart
    {
        public string TermContentType { get; set; } = null!;

        public List<ContentItem> Terms { get; set; } = [];
    }

    public class TermPart : ContentPart
    {
        public string TaxonomyContentItemId { get; set; } = null!;
    }
}

namespace OrchardCore.Autoroute.Core.Indexes
{
    /// <summary>The route path of a content item version that has an AutoroutePart path.</summary>
    public class AutoroutePartIndex : MapIndex
    {
        public string? ContainedContentItemId { get; set; }

        public string Path { get; set; } = null!;
    }

    internal sealed class AutoroutePartIndexProvider : IIndexProvider
    {
        public IEnumerable<object> Map(object document)
        {
            // This stub writes only the path, so ContainedContentItemId is never set. Orchard's
            // provider also records the item id, JSON path and published and latest flags, and
            // adds rows for contained items.
            if (document is ContentItem item && item.Content["AutoroutePart"]?["Path"]?.ToString() is { Length: > 0 } path)
            {
                yield return new AutoroutePartIndex { Path = path };
            }
        }
    }
}

namespace OrchardCore.PublishLater.Indexes
{
    /// <summary>The scheduled publication time of a content item version that has a PublishLaterPart.</summary>
    public class PublishLaterPartIndex : MapIndex
    {
        public string ContentItemId { get; set; } = null!;

        public DateTime? ScheduledPublishDateTimeUtc { get; set; }

        public bool Published { get; set; }

        public bool Latest { get; set; }
    }

    internal sealed class PublishLaterPartIndexProvider : IIndexProvider
    {
        public IEnumerable<object> Map(object document)
        {
            if (document is ContentItem item && item.Content["PublishLaterPart"] is JsonObject part)
            {
                yield return new PublishLaterPartIndex
                {
                    ContentItemId = item.ContentItemId,
                    ScheduledPublishDateTimeUtc = part["ScheduledPublishUtc"] is JsonValue value && value.TryGetValue<DateTime>(out var scheduled) ? scheduled : null,
                    Published = item.Published,
                    Latest = item.Latest,
                };
            }
        }
    }
}

namespace OrchardCore.ContentManagement.Routing
{
    /// <summary>The route values of a content item's display route.</summary>
    public class AutorouteOptions
    {
        public Microsoft.AspNetCore.Routing.RouteValueDictionary GlobalRouteValues { get; set; } = new()
        {
            ["Area"] = "OrchardCore.Contents",
            ["Controller"] = "Item",
            ["Action"] = "Display",
        };

        public string ContentItemIdKey { get; set; } = "contentItemId";

        public string ContainedContentItemIdKey { get; set; } = "containedContentItemId";

        public string JsonPathKey { get; set; } = "jsonPath";
    }
}

namespace OrchardCore.Media.Fields
{
    /// <summary>
    /// This stub is empty, while Orchard's MediaField holds the selected media paths and their
    /// media texts.
    /// </summary>
    public class MediaField : ContentField
    {
    }
}

namespace OrchardCore.Media.Settings
{
    public class MediaFieldSettings
    {
        public bool Required { get; set; }

        public bool Multiple { get; set; } = true;

        public bool AllowMediaText { get; set; } = true;

        public bool AllowAnchors { get; set; }

        public string[] AllowedExtensions { get; set; } = [];
    }
}

namespace OrchardCore
{
    /// <summary>Generates the 26-character identifiers Orchard uses for content items and versions.</summary>
    public static class IdGenerator
    {
        private const string Alphabet = "0123456789abcdefghjkmnpqrstvwxyz";

        public static string GenerateId()
        {
            var bytes = Guid.NewGuid().ToByteArray();
            var id = new char[26];
            var bits = 0;
            var buffer = 0;
            var index = 0;
            foreach (var value in bytes)
            {
                buffer = (buffer << 8) | value;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    id[index++] = Alphabet[(buffer >> bits) & 31];
                }
            }

            id[index] = Alphabet[(buffer << (5 - bits)) & 31];
            return new string(id);
        }
    }
}
