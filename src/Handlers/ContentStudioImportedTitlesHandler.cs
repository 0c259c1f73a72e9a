/*
 * Runs during content import for items whose type includes ContentStudioPart and fills in titles
 * for the items nested inside them. It walks each contained "ContentItems" collection depth-first
 * and deserializes each allowed child. For a child whose type has a TitlePart and whose
 * DisplayText is blank, it runs the registered TitlePart handlers' UpdatedAsync. It then writes
 * the re-serialized child back into the owner's JSON in place. Children that fail to deserialize,
 * have an unknown type or are not allowed by the collection are left as they were.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenriTra.OrchardCore.ContentStudio.Api.Services;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Handlers;
using OrchardCore.ContentManagement.Metadata;
using OrchardCore.ContentManagement.Metadata.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Handlers;

internal sealed class ContentStudioImportedTitlesHandler : ContentHandlerBase
{
    private readonly IContentDefinitionManager _definitions;
    private readonly IContentStudioContentGraph _graph;
    private readonly ITypeActivatorFactory<ContentPart> _partFactory;
    private readonly IContentPartHandlerResolver _partHandlers;

    public ContentStudioImportedTitlesHandler(
        IContentDefinitionManager definitions,
        IContentStudioContentGraph graph,
        ITypeActivatorFactory<ContentPart> partFactory,
        IContentPartHandlerResolver partHandlers)
    {
        _definitions = definitions;
        _graph = graph;
        _partFactory = partFactory;
        _partHandlers = partHandlers;
    }

    public override async Task ImportingAsync(ImportContentContext context)
    {
        var definition = await _definitions.GetTypeDefinitionAsync(context.ContentItem.ContentType);
        // The check uses the part definition name. A null definition, meaning an unknown type,
        // also ends the import hook here.
        if (definition?.Parts.Any(part => part.PartDefinition.Name == "ContentStudioPart") != true)
        {
            return;
        }

        await InitializeChildrenAsync(context.ContentItem, definition);
    }

    private async Task InitializeChildrenAsync(ContentItem owner, ContentTypeDefinition definition)
    {
        foreach (var collection in _graph.GetContainedCollections((JsonObject)owner.Content, definition))
        {
            // Collections with any other value key, or with no items array, are skipped.
            if (collection.ValueKey != "ContentItems" || collection.Items is not { } children)
            {
                continue;
            }

            // An index loop is used because elements are replaced in place while walking the
            // array.
            for (var index = 0; index < children.Count; index++)
            {
                if (children[index] is not JsonObject node)
                {
                    continue;
                }

                var initialized = await InitializeChildAsync(
                    node,
                    collection.Allows);
                if (initialized is not null)
                {
                    // A null result keeps the original JSON node, for example for a disallowed
                    // type.
                    children[index] = initialized;
                }
            }
        }
    }

    private async Task<JsonNode?> InitializeChildAsync(JsonObject node, Func<ContentTypeDefinition, bool> allows)
    {
        var child = node.Deserialize<ContentItem>(JOptions.Default);
        if (child is null)
        {
            return null;
        }

        var definition = await _definitions.GetTypeDefinitionAsync(child.ContentType);
        if (definition is null || !allows(definition))
        {
            return null;
        }

        // Grandchildren are processed before this child's own title, so nested items are finished
        // before the child is serialized.
        await InitializeChildrenAsync(child, definition);
        await InitializeTitleAsync(child, definition);

        // Serializing back is what carries the changes into the owner's JSON. Changes made only to
        // the deserialized object would otherwise be lost.
        return JsonSerializer.SerializeToNode(child, JOptions.Default);
    }

    private async Task InitializeTitleAsync(ContentItem child, ContentTypeDefinition definition)
    {
        var titlePart = definition.Parts.FirstOrDefault(part => part.PartDefinition.Name == "TitlePart");
        // An existing non-blank DisplayText is kept, so imported titles are never recomputed.
        if (titlePart is null || !string.IsNullOrWhiteSpace(child.DisplayText))
        {
            return;
        }

        var activator = _partFactory.GetTypeActivator("TitlePart");
        // The part is read under the name it has in the type definition, which may differ from
        // "TitlePart" for named parts. If it is missing, a new instance is created and welded
        // under that name.
        var title = child.Get(activator.Type, titlePart.Name) as ContentPart;
        if (title is null)
        {
            title = activator.CreateInstance();
            child.Weld(titlePart.Name, title);
        }

        // Each TitlePart handler is called as if the child had just been updated, with a fresh
        // update context built around the child.
        var context = new UpdateContentContext(child);
        foreach (var handler in _partHandlers.GetHandlers("TitlePart"))
        {
            await handler.UpdatedAsync(context, title);
        }
    }
}
