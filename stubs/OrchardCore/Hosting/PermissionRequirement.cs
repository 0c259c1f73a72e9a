// Stand-in for Orchard Core's permission requirement and its handler (OrchardCore.Security): met by a "Permission" claim for the permission or one that implies it, or the role "Administrator".
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using OrchardCore.Security.Permissions;

namespace OrchardCore.Security;

public class PermissionRequirement(Permission permission) : IAuthorizationRequirement
{
    public Permission Permission { get; } = permission;
}

internal sealed class PermissionHandler : AuthorizationHandler<PermissionRequirement>
{
    public const string PermissionClaimType = "Permission";
    public const string AdministratorRole = "Administrator";

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
    {
        if (IsGranted(context.User, requirement.Permission))
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }

    internal static bool IsGranted(ClaimsPrincipal user, Permission permission)
    {
        // In this stub, a signed-out user is never granted anything. In Orchard Core, the
        // permissions given to the Anonymous role still apply to signed-out users.
        if (user.Identity?.IsAuthenticated != true)
        {
            return false;
        }

        if (user.IsInRole(AdministratorRole))
        {
            return true;
        }

        var held = user.FindAll(PermissionClaimType).Select(claim => claim.Value).ToHashSet(StringComparer.Ordinal);
        var pending = new Stack<Permission>([permission]);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (pending.TryPop(out var current))
        {
            if (!seen.Add(current.Name))
            {
                continue;
            }

            if (held.Contains(current.Name))
            {
                return true;
            }

            foreach (var implying in current.ImpliedBy)
            {
                pending.Push(implying);
            }
        }

        return false;
    }
}
