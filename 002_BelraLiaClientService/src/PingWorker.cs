/*
 * Calls the ping service on a repeating schedule as a hosted background loop. It passes the
 * stopping token through, so a stop can interrupt the ping itself. The pause between pings is read
 * from configuration on every wait. A ping that throws is logged and followed by a thirty-minute
 * delay, then the normal wait. Cancelled delays are caught so the loop condition, not an
 * exception, ends the service.
 */
namespace BelraLia.Client.Service;

using BelraLia.Client.Service.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public class PingWorker : BackgroundService
{
    private readonly ILogger<PingWorker> _logger;
    private readonly IPingService _pingService;
    private readonly IConfiguration _configuration;

    public PingWorker(ILogger<PingWorker> logger, IPingService pingService, IConfiguration configuration)
    {
        _logger = logger;
        _pingService = pingService;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("BelraLia Background Service started.");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _logger.LogInformation("Starting scheduled tasks...");

                // If a stop makes the ping throw, the catch below runs and the error delay ends at
                // once because the token is already cancelled.
                await _pingService.Ping(stoppingToken);

                _logger.LogInformation("Scheduled tasks completed successfully.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred during the execution cycle.");
                // With defaults a failed ping waits 30 minutes here plus 5 more in
                // WaitForNextExecution before the next attempt.
                await HandleErrorDelay(stoppingToken);
            }

            await WaitForNextExecution(stoppingToken);
        }

        _logger.LogInformation("BelraLia Background Service is stopping.");
    }

    private async Task WaitForNextExecution(CancellationToken stoppingToken)
    {
        try
        {
            // A missing or non-numeric PingIntervalMinutes gives 5 minutes. Otherwise the parsed
            // value is used as given, so 0 means no pause between pings.
            var minutes = long.TryParse(_configuration["PingIntervalMinutes"], out var parsedMinutes)
                ? parsedMinutes
                : 5;
            var waitTime = TimeSpan.FromMinutes(minutes);

            _logger.LogInformation("Waiting for the next execution cycle: {WaitTime}...", waitTime);
            await Task.Delay(waitTime, stoppingToken); // Wait for the defined interval
        }
        catch (TaskCanceledException)
        {
            _logger.LogInformation("Service stopping requested. Exiting gracefully.");
        }
    }

    private async Task HandleErrorDelay(CancellationToken stoppingToken)
    {
        try
        {
            var errorDelay = TimeSpan.FromMinutes(30);

            _logger.LogInformation("Delaying next execution cycle due to error: {ErrorDelay}...", errorDelay);
            await Task.Delay(errorDelay, stoppingToken);
        }
        catch (TaskCanceledException)
        {
            _logger.LogInformation("Service stopping requested during error delay. Exiting gracefully.");
        }
    }

}
