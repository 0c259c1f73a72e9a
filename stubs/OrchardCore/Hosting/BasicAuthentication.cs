// Stand-in for Orchard Core's users and sign-in (OrchardCore.Users): HTTP Basic against the users in configuration "OrchardCore:Users".
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using OrchardCore.Security;

namespace OrchardCore.Users;

/// <summary>
/// Orchard Core signs users in through a login form and an Identity cookie; here every request must
/// carry Basic credentials, which are checked against the entries under configuration
/// "OrchardCore:Users".
/// </summary>
internal sealed class BasicAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IConfiguration configuration) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string DefaultScheme = "Basic";
    public const string ApiScheme = "Api";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers[HeaderNames.Authorization], out var header) ||
            !string.Equals(header.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrEmpty(header.Parameter))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        string credentials;
        try
        {
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
        }
        catch (FormatException)
        {
            return Task.FromResult(AuthenticateResult.Fail("The Basic credentials are not valid base64."));
        }

        var separator = credentials.IndexOf(':');
        if (separator < 0)
        {
            return Task.FromResult(AuthenticateResult.Fail("The Basic credentials have no password."));
        }

        var userName = credentials[..separator];
        var password = credentials[(separator + 1)..];
        var user = configuration.GetSection("OrchardCore:Users").GetChildren().FirstOrDefault(entry =>
            string.Equals(entry["UserName"], userName, StringComparison.OrdinalIgnoreCase));
        if (user is null ||
            !string.Equals(user["Password"], password, StringComparison.Ordinal) ||
            string.Equals(user["IsEnabled"], "false", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid user name or password."));
        }

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user["UserId"] ?? string.Empty),
            new(ClaimTypes.Name, user["UserName"]!),
        };
        claims.AddRange(user.GetSection("Roles").GetChildren().Select(role => new Claim(ClaimTypes.Role, role.Value!)));
        claims.AddRange(user.GetSection("Permissions").GetChildren().Select(permission => new Claim(PermissionHandler.PermissionClaimType, permission.Value!)));

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name)));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // A challenge answers 401 with a Basic prompt, whereas Orchard Core's users module
        // redirects to its login page.
        Response.Headers.WWWAuthenticate = "Basic realm=\"Orchard Core\", charset=\"UTF-8\"";
        return base.HandleChallengeAsync(properties);
    }
}
