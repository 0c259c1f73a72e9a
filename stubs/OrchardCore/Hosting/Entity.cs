// Stand-in for Orchard Core's entities (OrchardCore.Entities): an object that keeps extra data as JSON properties.
using System.Text.Json.Nodes;

namespace OrchardCore.Entities;

public interface IEntity
{
    JsonObject Properties { get; }
}
