/*
 * Builds a stand-alone configuration from an optional appsettings.json only, without the registry,
 * environment or command-line sources.
 */
namespace BelraLia.Client.Service;

using Microsoft.Extensions.Configuration;

public static class Settings
{
    public static IConfiguration LoadConfiguration()
    {
        return new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
            .Build();
    }
}
