namespace BelraLia.Client.Service;

using System.Diagnostics;
using System.Security;
using BelraLia.Client.Service.Contracts;
using BelraLia.Client.Service.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

public class Program
{
    public static async Task Main(string[] args)
    {
        // Sources added later override earlier ones for the same key, so the order below sets
        // precedence. Environment keys need the BELRALIA_ prefix, which is stripped:
        // BELRALIA_AutoUpdate sets AutoUpdate.
        var builder = Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration((context, configBuilder) =>
            {
                // Explicitly control configuration precedence and source availability.
                // Reasoning:
                // - Windows Service does NOT guarantee a usable CurrentDirectory
                // - Registry must override defaults
                // - Environment variables must override registry
                // - Command-line wins last

                // Clear defaults AFTER abstraction call
                configBuilder.Sources.Clear();

                // 1. App base directory (always valid)
                configBuilder.SetBasePath(AppContext.BaseDirectory);

                // 2. Packaged defaults
                configBuilder.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

                // 3. Optional Linux override
                if (OperatingSystem.IsLinux())
                {
                    // The absolute path does not depend on the base path. A missing file is
                    // ignored, and the packaged file then supplies the values.
                    configBuilder.AddJsonFile("/etc/belralia/client-service/appsettings.json", optional: true, reloadOnChange: true);
                }

                // 4. Windows registry (best-effort, non-fatal)
                if (OperatingSystem.IsWindows())
                {
                    configBuilder.AddRegistrySettings();
                }

                // 5. Environment variables
                configBuilder.AddEnvironmentVariables(prefix: "BELRALIA_");

                // 6. Command line (highest precedence)
                if (args != null && args.Length > 0)
                {
                    configBuilder.AddCommandLine(args);
                }
            })
            .ConfigureLogging((_, logging) =>
            {
                // This filter applies to every provider and category, so Trace and Debug output is
                // dropped.
                logging.AddFilter((category, level) =>
                {
                    // Suppress Trace and Debug logs for all categories, only show Information and above
                    return level >= LogLevel.Information;
                });
            })
            .ConfigureServices((context, services) =>
            {
                // Gives the workers the host's layered configuration, so they see registry,
                // environment and command-line overrides.
                services.AddSingleton<IConfiguration>(context.Configuration);
                services.AddHttpClient();
                services.AddHostedService<UpdateWorker>();
                services.AddHostedService<ScannerWorker>();
                services.AddHostedService<ExecuteWorker>();
                services.AddHostedService<AutomationStepWorker>();
                services.AddHostedService<PingWorker>();
                services.AddTransient<IApiAuthService, Services.ApiAuthService>();
                services.AddTransient<IApiRepo, Services.ApiRepo>();
                services.AddTransient<IRunCommandService, Services.RunCommandService>();
                services.AddTransient<IScannerService, Services.ScannerService>();
                services.AddTransient<IUpdateService, Services.UpdateService>();
                services.AddTransient<IPingService, Services.PingService>();

                if (OperatingSystem.IsWindows())
                {
                    services.AddTransient<IServiceController, Services.WindowsServiceController>();
                }
                else
                {
                    services.AddTransient<IServiceController, Services.UnsupportedPlatformServiceController>();
                }

                services.AddTransient<IAutomationStepService, Services.AutomationStepService>();
                services.AddTransient<ICertificateInstaller, Services.CertificateInstaller>();
                services.AddTransient<IScriptExecutor, Services.ScriptExecutor>();
            });
        // Each call takes effect only when the process is started by the service manager or
        // systemd. Run from a console, the host behaves as a plain console app.
        if (OperatingSystem.IsWindows())
        {
            builder.UseWindowsService();
        }
        else if (OperatingSystem.IsLinux())
        {
            builder.UseSystemd();
        }
        var host = builder.Build();
        await host.RunAsync();
    }

    /// <summary>
    /// SourceExists scans every event log, and some need elevated rights to read. The resulting
    /// SecurityException maps to false, so false means absent or unreadable. Off Windows the answer
    /// is always false.
    /// </summary>
    public static bool IsEventSourceRegistered(string sourceName)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            return EventLog.SourceExists(sourceName);
        }
        catch (SecurityException)
        {
            return false;
        }
    }

}
