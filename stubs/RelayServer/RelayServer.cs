// Stand-in for the relay server that the client is made for. The real server can't be had here:
// this one does only what the client's calls need, so that the client can be started and tried,
// and lets curl command the connected client through plain HTTP endpoints.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;

namespace RelayStandIn;

public class RelayOptions
{
    public string Company { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool RefuseClients { get; set; }
    public string RefuseReason { get; set; } = "refused by the relay server";
    public bool RefuseRegistration { get; set; }
}

/// <summary>
/// Type 0 logs in with Company, UserName and Password; 1 refreshes with RefreshToken.
/// </summary>
public record AuthRequest(int Type, string? Company, string? UserName, string? Password,
    string? AccessToken, string? RefreshToken);

public record RegistrationRequest(string ClientVersion);

/// <summary>
/// The one client the stand-in serves: the last one that connected and was not refused.
/// </summary>
public class ConnectedClient
{
    public string? Id { get; set; }
    public string? Version { get; set; }
    public string[] Printers { get; set; } = [];
}

public class RelayHub(ConnectedClient client, IOptions<RelayOptions> options) : Hub
{
    public override async Task OnConnectedAsync()
    {
        if (options.Value.RefuseClients)
        {
            await Clients.Caller.SendAsync("Goodbye", options.Value.RefuseReason);
            return;
        }
        client.Id = Context.ConnectionId;
        client.Version = null;
        client.Printers = [];
        await Clients.Caller.SendAsync("Hello");
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (client.Id == Context.ConnectionId)
        {
            client.Id = null;
        }
        return Task.CompletedTask;
    }

    public object Register(RegistrationRequest request)
    {
        client.Version = request.ClientVersion;
        return new { Success = true };
    }

    public bool RegisterPriortyLables(string[] printers)
    {
        client.Printers = printers;
        return !options.Value.RefuseRegistration;
    }
}

public static class RelayServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.Configure<RelayOptions>(builder.Configuration.GetSection("RelayServer"));
        builder.Services.AddSingleton<ConnectedClient>();
        builder.Services.AddSignalR();
        var app = builder.Build();

        var refreshTokens = new ConcurrentDictionary<string, byte>();
        app.MapPost("/api/Auth/Connect", (AuthRequest request, HttpRequest http, IOptions<RelayOptions> options) =>
        {
            var settings = options.Value;
            var accepted = request.Type switch
            {
                0 => request.Company == settings.Company && request.UserName == settings.UserName
                    && request.Password == settings.Password,
                1 => request.RefreshToken is not null && refreshTokens.TryRemove(request.RefreshToken, out _),
                _ => false,
            };
            if (!accepted)
            {
                return Results.Json(new
                {
                    Error = request.Type == 1 ? "InvalidRefreshToken" : "InvalidCredentials",
                    Message = request.Type == 1 ? "The refresh token is not known." : "Company, user name or password is wrong.",
                    Info = (string?)null,
                }, statusCode: StatusCodes.Status401Unauthorized);
            }
            var refreshToken = NewToken();
            refreshTokens[refreshToken] = 0;
            return Results.Json(new
            {
                AccessToken = NewToken(),
                RefreshToken = refreshToken,
                APIUri = $"{http.Scheme}://{http.Host}{http.PathBase}",
            });
        });
        app.MapHub<RelayHub>("/api/RelayHub");

        app.MapGet("/client", (ConnectedClient client) =>
            client.Id is null ? NoClient() : Results.Json(client));
        app.MapPost("/client/send", async (JsonElement message, ConnectedClient client, IHubContext<RelayHub> hub, CancellationToken aborted) =>
            client.Id is null ? NoClient() : Results.Json(await hub.Clients.Client(client.Id).InvokeAsync<bool>("Send", message, aborted)));
        app.MapGet("/client/health", async (ConnectedClient client, IHubContext<RelayHub> hub, CancellationToken aborted) =>
            client.Id is null ? NoClient() : Results.Json(await hub.Clients.Client(client.Id).InvokeAsync<JsonElement>("GetHealth", aborted)));
        app.MapPost("/client/goodbye", async (string reason, ConnectedClient client, IHubContext<RelayHub> hub) =>
        {
            if (client.Id is null)
            {
                return NoClient();
            }
            await hub.Clients.Client(client.Id).SendAsync("Goodbye", reason);
            return Results.Ok();
        });
        return app;
    }

    private static IResult NoClient() => Results.NotFound("no client is connected");

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
