/*
 * Finds the contained collections that a type definition declares within an item's JSON content.
 */
using System.Text.Json.Nodes;
using OrchardCore.ContentManagement.Metadata.Models;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Services;

internal interface IContentStudioContentGraph
{
    IEnumerable<ContentStudioContainedCollection> GetContainedCollections(JsonObject content, ContentTypeDefinition definition);
}
