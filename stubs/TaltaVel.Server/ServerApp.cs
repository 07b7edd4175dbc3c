// Stand-in for the TaltaVel server, written for this project: REST API (and, with the host agent,
// the SignalR hub) on 127.0.0.1, everything in memory. Settings: appsettings.json, section "Server".
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using TaltaVel.Core.Signaling;

namespace TaltaVel.Server;

public static class ServerApp
{
    /// <summary>
    /// The server, not started. Arguments are configuration overrides, e.g. "--Server:Port=0" (any
    /// free port; after StartAsync, Urls holds the bound address).
    /// </summary>
    public static WebApplication Build(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var settings = builder.Configuration.GetSection("Server");
        builder.Services.Configure<ServerOptions>(settings);
        builder.WebHost.UseUrls($"http://127.0.0.1:{settings.GetValue("Port", 5080)}");

        // Nothing it protects outlives the process, so no key ring is written to disk.
        builder.Services.AddDataProtection().UseEphemeralDataProtectionProvider();
        builder.Services.AddSingleton<ServerStore>();
        builder.Services.AddSingleton<TokenService>();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        builder.Services.AddAuthentication(BearerTokenHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BearerTokenHandler>(BearerTokenHandler.SchemeName, null);
        builder.Services.AddAuthorizationBuilder()
            .AddPolicy(ApiEndpoints.AdminPolicy, p => p.RequireRole("Admin"))
            .AddPolicy(ApiEndpoints.StaffPolicy, p => p.RequireRole(ServerStore.Roles))
            .AddPolicy(ApiEndpoints.AccountPolicy, p => p.RequireAuthenticatedUser()
                .RequireAssertion(c => !c.User.IsInRole(ApiEndpoints.GuestRole)));
        // A relay frame carries up to RelayPeer.MaxFragment (48 KB) of data, base64 in JSON; what is
        // kept for a stateful reconnect is as much as the client keeps (SignalingClient.StatefulReconnectBufferSize).
        builder.Services.AddSignalR(o => (o.MaximumReceiveMessageSize, o.StatefulReconnectBufferSize) = (128 * 1024, 1024 * 1024))
            .AddJsonProtocol(o =>
            o.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        var app = builder.Build();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapApi();
        app.MapDevices();
        // The client reconnects statefully: a short drop keeps its connection, and so its sessions.
        app.MapHub<SignalingHub>(SignalingHubContract.Route, o => o.AllowStatefulReconnects = true);
        return app;
    }
}
