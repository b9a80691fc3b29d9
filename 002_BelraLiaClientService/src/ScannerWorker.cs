/*
 * Collects system information through the scanner service on a repeating schedule and logs the
 * result, as a hosted background loop. The interval between collections is read from configuration
 * on every wait and defaults to ten minutes. A failed collection is logged and followed by a
 * thirty-minute delay before the normal wait. Cancelled delays are caught so the stopping token
 * ends the loop quietly.
 */
namespace BelraLia.Client.Service;

using BelraLia.Client.Service.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public class ScannerWorker : BackgroundService
{
    private readonly ILogger<ScannerWorker> _logger;
    private readonly IScannerService _scannerService;
    private readonly IConfiguration _configuration;

    public ScannerWorker(ILogger<ScannerWorker> logger, IScannerService scannerService, IConfiguration configuration)
    {
        _logger = logger;
        _scannerService = scannerService;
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

                // The collection call takes no token, so a stop request only takes effect after it
                // completes. The collected result is used only for the log entry below.
                var systemInfo = await _scannerService.CollectSystemInfoAsync();
                _logger.LogInformation("Collected system information: {@SystemInfo}", systemInfo);

                _logger.LogInformation("Scheduled tasks completed successfully.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred during the execution cycle.");
                // With defaults a failure leads to 30 minutes here plus 10 in
                // WaitForNextExecution, so 40 minutes pass before the next scan.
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
            // A missing or non-numeric ScannerIntervalMinutes yields 10 minutes. Otherwise the
            // parsed value is used as given, so 0 repeats scans without pause.
            var minutes = long.TryParse(_configuration["ScannerIntervalMinutes"], out var parsedMinutes)
                ? parsedMinutes
                : 10;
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
