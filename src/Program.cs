using DocRelay.Client.Models.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DocRelay.Client;

/// <summary>
/// Main program will make use of the Host class to load configuration and run the Agent service
/// </summary>
public class Program
{
    public static void Main(string[] args)
    {
        // The default builder also reads appsettings files, environment variables and command-line
        // arguments, so any of them can supply the sections bound below.
        var builder = Host.CreateApplicationBuilder(args);
        // Options must be registered before Build; later registrations are not seen by the built
        // host.
        builder.Services.ConfigureSettings(builder.Configuration);
        // This only takes effect when the process runs as a Windows service; started from a
        // console, the host keeps its console lifetime.
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "TORDALOR DocRelay Client";
        });
        builder.Services.AddHostedService<Agent>();

        var host = builder.Build();
        // Blocks until the host shuts down.
        host.Run();
    }
}

public static class Settings
{
    /// <summary>
    /// The section names must match the configuration keys exactly. The binder does not enforce
    /// required members, so a missing section or key leaves defaults or nulls in place instead of
    /// failing.
    /// </summary>
    public static IServiceCollection ConfigureSettings(this IServiceCollection services,
        IConfiguration configuration)
    {
        // Bind the settings to the configuration options
        services.Configure<ConnectionOptions>(configuration.GetSection("ConnectionOptions"));

        // Define settings for print actions
        services.Configure<PrintSettings>(configuration.GetSection("PrintSettings"));

        // Define actions to take depending on the received message type 
        services.Configure<Dictionary<string, MessageHanldingOptions>>(configuration.GetSection("MessageHandlers"));

        return services;
    }
}
