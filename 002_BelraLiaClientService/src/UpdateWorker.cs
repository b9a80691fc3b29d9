/*
 * Runs the software update service periodically as a hosted background loop, unless the AutoUpdate
 * setting switches it off at start. Each cycle calls the update service with the stopping token
 * and then waits a configured number of minutes. A failing cycle is logged and held for thirty
 * minutes before that wait as well. Cancelled delays are caught so a stop ends the loop without an
 * exception.
 */
namespace BelraLia.Client.Service;

using BelraLia.Client.Service.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public class UpdateWorker : BackgroundService
{
    private readonly ILogger<UpdateWorker> _logger;
    private readonly IUpdateService _updateService;
    private readonly IConfiguration _configuration;

    public UpdateWorker(ILogger<UpdateWorker> logger, IUpdateService updateService, IConfiguration configuration)
    {
        _logger = logger;
        _updateService = updateService;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The setting is checked only once, at start. Returning completes only this background
        // service and leaves the other hosted workers running. A later change to AutoUpdate has no
        // effect until the service restarts.
        if (!IsAutoUpdateEnabled())
        {
            _logger.LogInformation("AutoUpdate is disabled. Stopping update worker now.");
            return;
        }

        _logger.LogInformation("BelraLia Update Service started.");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _logger.LogInformation("Starting update task...");

                await _updateService.UpdateSoftware(stoppingToken);

                _logger.LogInformation("Update task completed successfully.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred during the update task.");
                await HandleErrorDelay(stoppingToken);
            }

            await WaitForNextExecution(stoppingToken);
        }

        _logger.LogInformation("BelraLia Update Service is stopping.");
    }

    /// <summary>
    /// Defaults to enabled: empty, whitespace or unrecognised values give true, and integers are
    /// enabled unless 0. True/false text is parsed case-insensitively. For example, "0" and "False"
    /// disable updates, while "2" and "off" leave them on.
    /// </summary>
    private bool IsAutoUpdateEnabled()
    {
        var raw = _configuration["AutoUpdate"];
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        if (int.TryParse(raw, out var i))
        {
            return i != 0;
        }

        if (bool.TryParse(raw, out var b))
        {
            return b;
        }

        return true;
    }

    private async Task WaitForNextExecution(CancellationToken stoppingToken)
    {
        try
        {
            // Prefer a configured interval; default to 3 hours for updates.
            var minutes = long.TryParse(_configuration["UpdateIntervalMinutes"], out var parsedMinutes) && parsedMinutes > 0
                ? parsedMinutes
                : 180;
            // An UpdateIntervalMinutes value that is 0, negative or non-numeric falls back to 180
            // minutes, so the TimeSpan built here is always positive.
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
