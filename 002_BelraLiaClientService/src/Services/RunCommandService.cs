using System.Net.Http.Json;
using BelraLia.Client.Service.Contracts;
using BelraLia.Client.Service.Models;
using BelraLia.Shared.DTO.AgentScriptExecution;
using BelraLia.Shared.DTO.AZAgentTasks;
using BelraLia.Shared.DTO.StoredScripts;
using BelraLia.Shared.Enums.Scripts;
using BelraLia.Shared.Utils.Automation;
using System.Net.Http;

namespace BelraLia.Client.Service.Services;

public class RunCommandService : IRunCommandService {
    private readonly IHttpClientFactory _httpClient;
    private readonly ILogger<RunCommandService> _logger;
    private readonly IApiRepo _apiRepo;
    private readonly IApiAuthService _apiAuthService;
    private readonly IScriptExecutor _scriptExecutor;

    public RunCommandService(IHttpClientFactory httpClient, ILogger<RunCommandService> logger, IApiRepo apiRepo, IScriptExecutor scriptExecutor, IApiAuthService apiAuthService) {
        _httpClient = httpClient;
        _logger = logger;
        _apiRepo = apiRepo;
        _scriptExecutor = scriptExecutor;
        _apiAuthService = apiAuthService;
    }

    public async Task CheckAndExecuteRunCommands(CancellationToken ct = default) {
        try {
            var metadata = await _apiAuthService.GetAzureInstanceMetadata();

            _logger.LogInformation("Checking for run commands...");

            var tasks = await FetchPendingTasks(metadata?.Compute?.ResourceId, ct);

            foreach(var task in tasks ?? []) {
                await ProcessTask(task, ct);
            }
        } catch(Exception ex) {
            _logger.LogError(ex, "Error occurred while checking and executing run commands.");
            throw;
        }

    }

    private async Task<IEnumerable<AZAgentTaskDTO>> FetchPendingTasks(string resourceId, CancellationToken ct) => await _apiRepo.GetTasks(JobState.Pending, resourceId, ct);

    private async Task ProcessTask(AZAgentTaskDTO task, CancellationToken ct) {


        if(task?.StoredScript?.ScriptData == null) {
            _logger.LogWarning("Skipping task {TaskId}: Invalid script data or missing history.", task?.Id);
            return;
        }

        if(task.History == null) {
            task.History = new AZAgentTaskHistoryDTO { AZAgentTaskId = task.Id, State = JobState.Pending };
        }

        try {

            if(!ValidateMandatoryTaskParameters(task, out var missingParams)) {
                _logger.LogError("Task {TaskId} is missing mandatory parameters: {MissingParams}",
                    task.Id,
                    string.Join(", ", missingParams));

                await UpdateTaskState(task, JobState.Faulted, ct, executionResult: new PowerShellExecutionResult {
                    Output = string.Empty,
                    Error = $"Missing mandatory parameters: {string.Join(", ", missingParams)}"
                });

                return;
            }

            await UpdateTaskState(task, JobState.Executing, ct);

            var executionResult = await ExecuteScript(task);
            var finalState = executionResult.Success ? JobState.Completed : JobState.Faulted;

            await UpdateTaskState(task, finalState, ct, executionResult);
        } catch(Exception ex) {
            _logger.LogError(ex, "Error while processing task {TaskId}", task.Id);
            await UpdateTaskState(task, JobState.Faulted, ct, executionResult: new PowerShellExecutionResult {
                Output = string.Empty,
                Error = ex.Message
            });
        }
    }

    private static bool ValidateMandatoryTaskParameters(AZAgentTaskDTO task, out List<string> missingParams) {
        var storedScript = task.StoredScript;

        if(storedScript?.ScriptType == StoredScriptType.Basher) {
            missingParams = (task.Parameters ?? [])
                .Where(p => p.Mandatory && string.IsNullOrWhiteSpace(p.Value))
                .Select(p => string.IsNullOrWhiteSpace(p.Name) ? "UnnamedParameter" : p.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return missingParams.Count == 0;
        }

        return PowerShellParameterExtractor.ValidateMandatoryTaskParameters(
            task.StoredScript?.ScriptData ?? string.Empty,
            task.Parameters,
            out missingParams);
    }

    private async Task<PowerShellExecutionResult> ExecuteScript(AZAgentTaskDTO task) {

        try {
            _logger.LogInformation("Executing script for task {TaskId}...", task.Id);

            var scriptExecution = MappingScriptExecution.FromAzAgentTask(task, null);
            var compatibilityError = ValidateAgentScriptCompatibility(scriptExecution.ScriptType, scriptExecution.Version);
            if (!string.IsNullOrWhiteSpace(compatibilityError))
            {
                return new PowerShellExecutionResult
                {
                    Success = false,
                    Output = string.Empty,
                    Error = compatibilityError
                };
            }

            return await _scriptExecutor.RunScriptAsync(scriptExecution);

        } catch(Exception ex) {
            _logger.LogError(ex, "Script execution failed for task {TaskId}", task.Id);
            return new PowerShellExecutionResult {
                Success = false,
                Output = string.Empty,
                Error = ex.Message
            };
        }
    }

    private static string? ValidateAgentScriptCompatibility(StoredScriptType scriptType, PowershellVersionType psVersion)
    {
        if (scriptType == StoredScriptType.Basher && !OperatingSystem.IsLinux())
        {
            return $"Bash scripts can only run on Linux agents. Current OS: {GetCurrentOsLabel()}.";
        }

        if (scriptType != StoredScriptType.Basher && psVersion == PowershellVersionType.WindowsPowerShell && !OperatingSystem.IsWindows())
        {
            return $"Windows PowerShell is only supported on Windows agents. Current OS: {GetCurrentOsLabel()}. Select PowerShell Core for Linux agents.";
        }

        return null;
    }

    private static string GetCurrentOsLabel()
    {
        if (OperatingSystem.IsWindows())
        {
            return "Windows";
        }

        if (OperatingSystem.IsLinux())
        {
            return "Linux";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "macOS";
        }

        return "Unknown";
    }

    private async Task UpdateTaskState(AZAgentTaskDTO task, JobState state, CancellationToken ct, PowerShellExecutionResult? executionResult = null) {

        if(task.History is not null) {
            task.History.State = state;
            task.History.ExecutionEndTime = DateTime.UtcNow;

            if(executionResult != null) {
                task.History.Output = executionResult.Output;
                task.History.ErrorDetails = executionResult.Error;
            }
        }

        await _apiRepo.UpdateTask(task, ct);
    }
}
