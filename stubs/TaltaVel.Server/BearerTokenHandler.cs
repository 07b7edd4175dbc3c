// Stand-in for the TaltaVel server, written for this project: how a request proves who it is.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using TaltaVel.Core.Signaling;

namespace TaltaVel.Server;

/// <summary>
/// Bearer tokens issued by <see cref="TokenService"/>, from the Authorization header or, on the
/// SignalR hub (whose WebSocket cannot carry headers), from the access_token query. The principal
/// carries NameIdentifier (the subject id, SignalR's user id), Name, Upn and one Role claim per role.
/// </summary>
public sealed class BearerTokenHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
    UrlEncoder encoder, TokenService tokens) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Bearer";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        string? token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim()
            : Request.Path.StartsWithSegments(SignalingHubContract.Route) ? Request.Query["access_token"].ToString()
            : null;
        if (string.IsNullOrEmpty(token))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }
        if (tokens.FindAccess(token) is not { } grant)
        {
            return Task.FromResult(AuthenticateResult.Fail("Unknown or expired token."));
        }
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, grant.SubjectId.ToString()),
            new(ClaimTypes.Name, grant.Name),
            new(ClaimTypes.Upn, grant.Upn),
        };
        claims.AddRange(grant.Roles.Select(role => new Claim(ClaimTypes.Role, role)));
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
    }
}
