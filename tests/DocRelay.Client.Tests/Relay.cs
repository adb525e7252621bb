/*
 * InitializeAsync must start the server before the client, because the port is picked at start and
 * the client is pointed at the resulting address. It then waits until the client has registered
 * its printers, so tests never race the handshake. Both hosts share one temporary root, which is
 * deleted after the client and then the server stop.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RelayStandIn;

namespace DocRelay.Client.Tests;

/// <summary>
/// The stand-in relay server on a free loopback port and the client joined as Program.Main joins
/// it, with its settings given as the command line would give them.
/// </summary>
public class Relay : IAsyncLifetime
{
    public readonly string Spool;
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private WebApplication? _server;
    private IHost? _client;
    public HttpClient Http { get; } = new();

    public Relay()
    {
        Spool = Path.Combine(_root, "Spool");
        Directory.CreateDirectory(Spool);
    }

    protected virtual string[] ClientSettings =>
        ["--PrintSettings:Printers:0:Name=Office", "--PrintSettings:Printers:0:Action=SaveToSpool"];

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port. The credentials must match the client's, or its
        // login gets 401.
        _server = RelayServer.Build([$"--contentRoot={_root}", "--urls=http://127.0.0.1:0",
            "--RelayServer:Company=Acme", "--RelayServer:UserName=agent", "--RelayServer:Password=pw"]);
        await _server.StartAsync();
        // Urls reports the actual port only after StartAsync.
        Http.BaseAddress = new Uri(_server.Urls.Single());

        var builder = Host.CreateApplicationBuilder([$"--contentRoot={_root}",
            $"--ConnectionOptions:ServerUri={Http.BaseAddress}", "--ConnectionOptions:Company=Acme",
            "--ConnectionOptions:Username=agent", "--ConnectionOptions:Password=pw",
            $"--PrintSettings:SpoolPath={Spool}", .. ClientSettings]);
        builder.Services.ConfigureSettings(builder.Configuration);
        builder.Services.AddHostedService<Agent>();
        _client = builder.Build();
        await _client.StartAsync();
        await Eventually(async () => (await ConnectedClient())?.GetProperty("printers").GetArrayLength() > 0);
    }

    public async Task DisposeAsync()
    {
        await StopClient();
        await _server!.StopAsync();
        Directory.Delete(_root, true);
    }

    public Task StopClient() => _client!.StopAsync();

    /// <summary>
    /// What the stand-in shows of the connected client, or null when none is connected.
    /// </summary>
    public async Task<JsonElement?> ConnectedClient()
    {
        var response = await Http.GetAsync("client");
        // Only 404 means no client; any other status is read as JSON.
        return response.StatusCode == HttpStatusCode.NotFound ? null : await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<bool> Send(object message)
    {
        // Default options keep property names as written, so dataFields keys such as Order stay
        // PascalCase and match the placeholders. Without these options, the web defaults would
        // camelCase them.
        var response = await Http.PostAsJsonAsync("client/send", message, JsonSerializerOptions.Default);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<bool>();
    }

    public static async Task Eventually(Func<Task<bool>> condition)
    {
        // Polls every 50 ms. The deadline is checked only after a failed try, and the test fails
        // after about 10 seconds.
        for (var deadline = DateTime.Now.AddSeconds(10); !await condition(); await Task.Delay(50))
        {
            Assert.True(DateTime.Now < deadline, "timed out waiting");
        }
    }
}
