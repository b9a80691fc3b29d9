/*
 * Repeatedly asks the run-command service to check for and execute pending commands, as a hosted
 * background loop. Between cycles it sleeps for an interval that is resolved from configuration on
 * each wait. A cycle that throws is logged and held for thirty minutes, and the normal wait still
 * runs after that. Cancelled delays are caught so the stopping token ends the loop rather than an
 * exception.
 */
namespace BelraLia.Client.Service;

using BelraLia.Client.Service.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public class ExecuteWorker : BackgroundService
{
    private readonly ILogger<ExecuteWorker> _logger;
    private readonly IRunCommandService _runCommandService;
    private readonly IConfiguration _configuration;

    public ExecuteWorker(ILogger<ExecuteWorker> logger, IRunCommandService runCommandService, IConfiguration configuration)
    {
        _logger = logger;
        _runCommandService = runCommandService;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("BelraLia ExecuteWorker Service started.");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _logger.LogInformation("Starting scheduled tasks...");

                // CancellationToken.None is passed instead of stoppingToken, so a stop request
                // does not interrupt a command run already in progress. The loop exits only after
                // the call returns.
                await _runCommandService.CheckAndExecuteRunCommands(CancellationToken.None);

                _logger.LogInformation("Scheduled tasks completed successfully.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred during the execution cycle.");
                // The regular interval wait still follows this thirty-minute delay, so with
                // default settings a failure pauses about 31 minutes.
                await HandleErrorDelay(stoppingToken);
            }

            await WaitForNextExecution(stoppingToken);
        }

        _logger.LogInformation("BelraLia ExecuteWorker Service is stopping.");
    }

    private async Task WaitForNextExecution(CancellationToken stoppingToken)
    {
        try
        {
            var waitTime = ResolveRunCommandInterval();

            _logger.LogInformation("Waiting for the next execution cycle: {WaitTime}...", waitTime);
            await Task.Delay(waitTime, stoppingToken); // Wait for the defined interval
        }
        catch (TaskCanceledException)
        {
            _logger.LogInformation("Service stopping requested. Exiting gracefully.");
        }
    }

    /// <summary>
    /// Picks the first positive value in this order: the seconds key, then the minutes key, then 60
    /// seconds. For example, RunCommandIntervalSeconds=0 with RunCommandIntervalMinutes=2 skips the
    /// zero and yields two minutes.
    /// </summary>
    private TimeSpan ResolveRunCommandInterval()
    {
        // Preferred: RunCommandIntervalSeconds (seconds-based).
        if (long.TryParse(_configuration["RunCommandIntervalSeconds"], out var seconds) && seconds > 0)
        {
            return TimeSpan.FromSeconds(seconds);
        }

        // Back-compat: RunCommandIntervalMinutes (minutes-based).
        if (long.TryParse(_configuration["RunCommandIntervalMinutes"], out var minutes) && minutes > 0)
        {
            return TimeSpan.FromMinutes(minutes);
        }

        return TimeSpan.FromSeconds(60);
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
