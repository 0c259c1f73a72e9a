// Stand-in for Orchard Core's remote management (OrchardCore.RemoteManagement): capability providers, the access permission and CLI metadata kept on endpoints.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using OrchardCore.Security;
using OrchardCore.Security.Permissions;

namespace OrchardCore.RemoteManagement;

public interface IRemoteManagementCapabilityProvider
{
    ValueTask<IEnumerable<RemoteManagementCapability>> GetCapabilitiesAsync();
}

public class RemoteManagementCapability
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;
}

public static class RemoteManagementPermissions
{
    public static readonly Permission AccessRemoteManagement = new("AccessRemoteManagement", "Access remote management");
}

public enum CliInputMode
{
    None,
    OptionalJsonStdin,
}

/// <summary>A positional argument of a CLI command.</summary>
public class CliArgumentMetadata(string name, int position)
{
    public string Name { get; } = name;

    public int Position { get; } = position;
}

/// <summary>How a CLI names and calls an endpoint: the command path, the verb, its capability, input and arguments.</summary>
public class CliOperationMetadata(IReadOnlyList<string> commandPath, string verb)
{
    public IReadOnlyList<string> CommandPath { get; } = commandPath;

    public string Verb { get; } = verb;

    public string Capability { get; set; } = string.Empty;

    public CliInputMode InputMode { get; set; }

    public IList<CliArgumentMetadata> Arguments { get; } = [];
}

public static class CliEndpointConventionBuilderExtensions
{
    /// <summary>Keeps the CLI metadata on the endpoint.</summary>
    public static RouteHandlerBuilder WithCliCommand(this RouteHandlerBuilder builder, CliOperationMetadata metadata)
        => builder.WithMetadata(metadata);
}

public static class RemoteManagementEndpointRouteBuilderExtensions
{
    /// <summary>Lists what the registered capability providers report, for a client signed in under "Api" with AccessRemoteManagement.</summary>
    public static RouteHandlerBuilder MapRemoteManagementCapabilities(this IEndpointRouteBuilder routes) =>
        routes.MapGet("api/remote-management/capabilities", async (IEnumerable<IRemoteManagementCapabilityProvider> providers) =>
            {
                var capabilities = new List<RemoteManagementCapability>();
                foreach (var provider in providers)
                {
                    capabilities.AddRange(await provider.GetCapabilitiesAsync());
                }

                return Results.Ok(capabilities);
            })
            .RequireAuthorization(policy => policy
                .AddAuthenticationSchemes("Api")
                .RequireAuthenticatedUser()
                .AddRequirements(new PermissionRequirement(RemoteManagementPermissions.AccessRemoteManagement)));
}
