// Stand-in for the TaltaVel server, written for this project: the REST routes the host agent calls
// (registration, with or without an enrollment token, and its credential traded for an access token).
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using TaltaVel.Core.Identity;
using TaltaVel.Core.Security;

namespace TaltaVel.Server;

public sealed record DeviceRegistrationRequest(long DeviceNumber, string? MachineName, string? PublicKeySpki,
    string? EnrollmentToken);
public sealed record DeviceRegistration(Guid DeviceId, long DeviceNumber, string Credential, string? Alias);
public sealed record DeviceTokenRequest(Guid DeviceId, string? Credential);
public sealed record DeviceToken(string AccessToken, DateTime ExpiresAt);

public static class DeviceEndpoints
{
    public const string DeviceRole = "Device";

    public static void MapDevices(this WebApplication app)
    {
        app.MapPost("/api/devices/register", Register);
        app.MapPost("/api/devices/token", (DeviceTokenRequest body, ServerStore store, TokenService tokens,
            IOptions<ServerOptions> o) =>
        {
            if (!store.Devices.TryGetValue(body.DeviceId, out var device)
                || !CryptographicOperations.FixedTimeEquals(Hash(body.Credential ?? ""), device.CredentialHash))
            {
                return ApiEndpoints.Fail(401, "Unknown device or wrong credential.");
            }
            var expires = DateTime.UtcNow.AddMinutes(o.Value.AccessTokenMinutes);
            var token = tokens.IssueAccess(new AccessGrant(device.Id, device.MachineName, $"device:{device.DeviceNumber}",
                [DeviceRole], expires));
            return Results.Ok(new DeviceToken(token, expires));
        });
    }

    /// <summary>A new device under the number it proposes; 409 when another device has that number.</summary>
    private static IResult Register(DeviceRegistrationRequest body, ServerStore store, IOptions<ServerOptions> o)
    {
        if (body.EnrollmentToken is not null && !o.Value.EnrollmentTokens.Contains(body.EnrollmentToken))
        {
            return ApiEndpoints.Fail(403, "The enrollment token is not valid.");
        }
        if (!DeviceNumber.IsValid(body.DeviceNumber))
        {
            return ApiEndpoints.Fail(400, "A device number has 9 digits.");
        }
        var spki = body.PublicKeySpki ?? "";
        if (!Base64.IsValid(spki) || !DevicePublicKey.IsValidSpki(Convert.FromBase64String(spki)))
        {
            return ApiEndpoints.Fail(400, "The device key is not a P-256 public key.");
        }
        var credential = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var device = new DeviceRecord
        {
            DeviceNumber = body.DeviceNumber,
            MachineName = body.MachineName ?? "",
            PublicKeySpki = spki,
            CredentialHash = Hash(credential),
        };
        lock (store)
        {
            if (store.Devices.Values.Any(d => d.DeviceNumber == body.DeviceNumber))
            {
                return ApiEndpoints.Fail(409, $"The device number {body.DeviceNumber} is taken.");
            }
            store.Devices[device.Id] = device;
        }
        return Results.Ok(new DeviceRegistration(device.Id, device.DeviceNumber, credential, device.Alias));
    }

    private static byte[] Hash(string credential) => SHA256.HashData(Encoding.UTF8.GetBytes(credential));
}
