// Stand-in for the TaltaVel server, written for this project: everything it knows, in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using TaltaVel.Core.Protocol;
using TaltaVel.Core.Signaling;

namespace TaltaVel.Server;

/// <summary>Users, devices and sessions. The hub records devices and sessions here.</summary>
public sealed class ServerStore
{
    public static readonly string[] Roles = ["Admin", "Technician", "Auditor"];

    public ServerStore(IOptions<ServerOptions> options)
    {
        var seed = options.Value.Admin;
        var admin = new UserRecord { UserName = seed.UserName, DisplayName = seed.DisplayName, Roles = ["Admin"] };
        admin.SetPassword(seed.Password, temporary: true);
        Users[admin.Id] = admin;
    }

    public ConcurrentDictionary<Guid, UserRecord> Users { get; } = new();
    public ConcurrentDictionary<Guid, DeviceRecord> Devices { get; } = new();
    public ConcurrentDictionary<Guid, SessionRecord> Sessions { get; } = new();

    public UserRecord? FindUser(string userName) =>
        Users.Values.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
}

public sealed class UserRecord
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string UserName { get; init; }
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public string[] Roles { get; set; } = [];
    public bool IsEnabled { get; set; } = true;
    public bool MustChangePassword { get; set; }
    public int FailedLogins { get; set; }
    public DateTime? LockedUntil { get; set; }
    /// <summary>Base32 TOTP secret; set while two-factor is on.</summary>
    public string? MfaSecret { get; set; }
    /// <summary>Secret handed out by the account's two-factor setup, until a code confirms it.</summary>
    public string? PendingMfaSecret { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public bool MfaEnabled => MfaSecret is not null;

    private byte[] _salt = [];
    private byte[] _hash = [];

    public void SetPassword(string password, bool temporary)
    {
        _salt = RandomNumberGenerator.GetBytes(16);
        _hash = Hash(password, _salt);
        MustChangePassword = temporary;
    }

    public bool CheckPassword(string password) => CryptographicOperations.FixedTimeEquals(Hash(password, _salt), _hash);

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 50_000, HashAlgorithmName.SHA256, 32);
}

public sealed class DeviceRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public long DeviceNumber { get; init; }
    public string MachineName { get; set; } = "";
    public string? Alias { get; set; }
    public string? GroupName { get; set; }
    public string? OsVersion { get; set; }
    public bool UnattendedEnabled { get; set; }
    public bool IsOnline { get; set; }
    public DateTime? LastSeenAt { get; set; }
    /// <summary>The device key (SPKI, base64) and the hash of the device's credential, from its registration.</summary>
    public string PublicKeySpki { get; set; } = "";
    public byte[] CredentialHash { get; init; } = [];
    /// <summary>The hub connection of the online device.</summary>
    public string? ConnectionId { get; set; }
}

public sealed class SessionRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid DeviceId { get; init; }
    public SessionMode Mode { get; init; }
    public DateTime RequestedAt { get; init; } = DateTime.UtcNow;
    public DateTime? ConnectedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public string Status { get; set; } = "Requested";
    public ConnectionPath ConnectionPath { get; set; }
    public string? EndReason { get; set; }
    public string TechnicianName { get; init; } = "";
    public SessionPermissions Permissions { get; init; }
    /// <summary>The hub connections of the two parties.</summary>
    public string ViewerConnectionId { get; init; } = "";
    public string HostConnectionId { get; init; } = "";
}
