namespace TaltaVel.Client.Core;

/// <summary>The routes the host agent calls: registering its device and signing in as it.</summary>
public sealed partial class ServerApiClient
{
    /// <summary>
    /// Registers a device under the number it proposes, with an enrollment token or (null) without one.
    /// A number another device has answers 409.
    /// </summary>
    public Task<ApiDeviceRegistration> RegisterDeviceAsync(long deviceNumber, string machineName, string publicKeySpki,
        string? enrollmentToken) =>
        SendAsync<ApiDeviceRegistration>(HttpMethod.Post, "api/devices/register",
            new { deviceNumber, machineName, publicKeySpki, enrollmentToken });

    /// <summary>Trades the device's credential for an access token that speaks for the device.</summary>
    public Task<ApiDeviceToken> GetDeviceTokenAsync(Guid deviceId, string credential) =>
        SendAsync<ApiDeviceToken>(HttpMethod.Post, "api/devices/token", new { deviceId, credential });
}

/// <summary>A registered device: its id, its number and the credential it signs in with.</summary>
public sealed record ApiDeviceRegistration(Guid DeviceId, long DeviceNumber, string Credential, string? Alias);

public sealed record ApiDeviceToken(string AccessToken, DateTime ExpiresAt);
