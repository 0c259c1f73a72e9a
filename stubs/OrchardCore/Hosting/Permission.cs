// Stand-in for Orchard Core's permission (OrchardCore.Security.Permissions): a named right that other permissions may imply.
namespace OrchardCore.Security.Permissions;

public class Permission(string name, string? description = null, IEnumerable<Permission>? impliedBy = null)
{
    public string Name { get; } = name;

    public string? Description { get; } = description;

    public IEnumerable<Permission> ImpliedBy { get; } = impliedBy ?? [];
}
