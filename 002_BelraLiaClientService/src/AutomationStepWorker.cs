/*
 * Runs automation-step processing as a hosted background loop. Each cycle calls the automation
 * step service once and then sleeps for a configured interval before the next cycle. A failed
 * cycle is logged and followed by a fixed ten-minute pause, and the normal interval wait still
 * runs after that pause. Both waits catch the cancellation raised by a stop request, so the loop
 * sees the cancelled token and exits without an exception.
 */
namespace BelraLia.Client.Service;

using BelraLia.Client.Service.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public class AutomationStepWorker : BackgroundService
{
    private readonly ILogger<AutomationStepWorker> _logger;
    private readonly IAutomationStepService _automationStepService;
    private readonly IConfiguration _configuration;

    public AutomationStepWorker(
        ILogger<AutomationStepWorker> logger,
        IAutomationStepService automationStepService,
        IConfiguration configuration)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _automationStepService = automationStepService ?? throw new ArgumentNullException(nameof(automationStepService));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("BelraLia AutomationStepWorker Service started.");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _logger.LogInformation("Checking for automation steps...");
                // The service call takes no token, so a stop request is only acted on once this
                // call returns.
                await _automationStepService.CheckAndExecuteAutomationSteps();
                _logger.LogInformation("Automation step execution completed.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while processing automation steps.");
                // On failure the cycle waits here and then again in WaitForNextExecution, so with
                // defaults a failed cycle pauses 10 minutes plus 60 seconds.
                await HandleErrorDelay(stoppingToken);
            }

            await WaitForNextExecution(stoppingToken);
        }

        _logger.LogInformation("BelraLia AutomationStepWorker Service is stopping.");
    }

    private async Task WaitForNextExecution(CancellationToken stoppingToken)
    {
        try
        {
            // The interval is read on every wait rather than cached. A missing or non-numeric
            // AutomationStepIntervalSeconds falls back to 60 seconds, and a value of 0 gives no
            // pause between cycles.
            var seconds = long.TryParse(_configuration["AutomationStepIntervalSeconds"], out var parsedSeconds)
                ? parsedSeconds
                : 60;
            var waitTime = TimeSpan.FromSeconds(seconds);
            _logger.LogInformation("Waiting {Seconds} seconds before next automation step cycle...", waitTime.TotalSeconds);
            await Task.Delay(waitTime, stoppingToken);
        }
        catch (TaskCanceledException)
        {
            _logger.LogInformation("Stop requested during automation delay.");
        }
    }

    private async Task HandleErrorDelay(CancellationToken stoppingToken)
    {
        try
        {
            var errorDelay = TimeSpan.FromMinutes(10);
            _logger.LogWarning("Delaying automation step processing for {Minutes} minutes due to error.", errorDelay.TotalMinutes);
            await Task.Delay(errorDelay, stoppingToken);
        }
        catch (TaskCanceledException)
        {
            _logger.LogInformation("Stop requested during automation error delay.");
        }
    }
}
