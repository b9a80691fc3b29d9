using BelraLia.Client.Service.Contracts;
using BelraLia.Shared.DTO.AutomationTasks;
using BelraLia.Shared.Enums.AutomationTasks;

namespace BelraLia.Client.Service.Services;

/// <summary>
/// Runs the automation steps that the backend has ready for this machine and reports each result.
/// </summary>
public class AutomationStepService : IAutomationStepService
{
    private readonly ILogger<AutomationStepService> _logger;
    private readonly IApiRepo _apiRepo;
    private readonly IApiAuthService _apiAuthService;
    private readonly IServiceController _serviceController;
    private readonly ICertificateInstaller _certificateInstaller;

    public AutomationStepService(
        ILogger<AutomationStepService> logger,
        IApiRepo apiRepo,
        IApiAuthService apiAuthService,
        IServiceController serviceController,
        ICertificateInstaller certificateInstaller)
    {
        _logger = logger;
        _apiRepo = apiRepo;
        _apiAuthService = apiAuthService;
        _serviceController = serviceController;
        _certificateInstaller = certificateInstaller;
    }

    public async Task CheckAndExecuteAutomationSteps()
    {
        var metadata = await _apiAuthService.GetAzureInstanceMetadata();
        var stepRuns = await _apiRepo.GetReadySteps(metadata?.Compute?.ResourceId);

        foreach (var stepRun in stepRuns ?? [])
        {
            var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var variable in await _apiRepo.GetTaskRunVariables(stepRun.TaskRunId))
            {
                variables[variable.Name] = variable.Value ?? string.Empty;
            }

            var step = stepRun.AutomationTaskStep;
            _logger.LogInformation("Executing automation step run {StepRunId} ({StepType}).", stepRun.StepRunId, step?.StepType);

            var result = step?.StepType switch
            {
                AutomationStepType.WinServiceAction => await _serviceController.ExecuteServiceActionAsync(stepRun, variables),
                AutomationStepType.CertificateInstall => await _certificateInstaller.Install(stepRun),
                _ => StepExecutionResultDTO.Failure(
                    stepRun.StepRunId,
                    stepRun.StepId,
                    stepRun.TaskRunId,
                    step?.ExecutionOrder ?? 0,
                    $"Unsupported automation step type: {step?.StepType}")
            };
            result.StepType = step?.StepType ?? result.StepType;

            var reported = await _apiRepo.UpdateStepResult(result);
            _logger.LogInformation("Automation step run {StepRunId} ended {Status}; result reported: {Reported}.", stepRun.StepRunId, result.Status, reported);
        }
    }
}
