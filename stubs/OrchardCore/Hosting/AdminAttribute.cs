// Stand-in for Orchard Core's admin marker (OrchardCore.Admin): tells whether the current request is an admin page.
using Microsoft.AspNetCore.Http;

namespace OrchardCore.Admin;

/// <summary>
/// Only endpoint metadata marks an admin request here; Orchard Core also treats paths under its
/// admin prefix as admin.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class AdminAttribute : Attribute
{
    /// <summary>True when the request's endpoint carries [Admin].</summary>
    public static bool IsApplied(HttpContext context)
        => context.GetEndpoint()?.Metadata.GetMetadata<AdminAttribute>() is not null;
}
