using System.Runtime.InteropServices;
using BelraLia.Client.Service.Contracts;
using BelraLia.Shared.DTO.AutomationTasks;

namespace BelraLia.Client.Service.Services;

/// <summary>
/// Used on non-Windows targets so WinServiceAction steps fail fast instead of calling Windows-only APIs.
/// </summary>
public class UnsupportedPlatformServiceController : IServiceController
{
    public Task<StepExecutionResultDTO> ExecuteServiceActionAsync(
        AutomationTaskStepRunDTO stepRun,
        Dictionary<string, string> variables)
    {
        var step = stepRun.AutomationTaskStep;
        var message =
            $"WinServiceAction is only supported on Windows. Current platform: {RuntimeInformation.OSDescription}.";

        return Task.FromResult(StepExecutionResultDTO.Failure(
            stepRun.StepRunId,
            stepRun.StepId,
            stepRun.TaskRunId,
            step?.ExecutionOrder ?? 0,
            message));
    }
}
