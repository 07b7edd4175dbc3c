// Stand-in for the TaltaVel server, written for this project: its settings (section "Server").
using TaltaVel.Core.Signaling;

namespace TaltaVel.Server;

public sealed class ServerOptions
{
    public int Port { get; set; } = 5080;
    public AdminSeed Admin { get; set; } = new();
    public bool RequireMfa { get; set; }
    public double AccessTokenMinutes { get; set; } = 15;
    public double RefreshTokenDays { get; set; } = 30;
    public double GuestTokenMinutes { get; set; } = 60;
    public double ChallengeMinutes { get; set; } = 5;
    public int MaxFailedLogins { get; set; } = 5;
    public double LockoutMinutes { get; set; } = 1;
    /// <summary>STUN/TURN servers handed to both peers of a session.</summary>
    public IceServerDto[] IceServers { get; set; } = [];
    /// <summary>Tokens a host agent may enroll with; registering without a token is always allowed.</summary>
    public string[] EnrollmentTokens { get; set; } = [];

    public sealed class AdminSeed
    {
        public string UserName { get; set; } = "admin";
        public string Password { get; set; } = "";
        public string DisplayName { get; set; } = "Administrator";
    }
}
