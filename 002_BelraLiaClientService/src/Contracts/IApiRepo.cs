/*
 * Declares the asynchronous calls the client makes against a remote API. It covers pulling run
 * commands, tasks, ready automation steps and their run variables, and reporting system
 * information. It also covers ping and latest-version lookups, and pushing task updates, step
 * results and global variables back. Every member takes an optional cancellation token.
 */
using BelraLia.Client.Service.Models;
using BelraLia.Shared.DTO.AgentScriptExecution;
using BelraLia.Shared.DTO.AutomationTasks;
using BelraLia.Shared.DTO.AZAgentTasks;
using BelraLia.Shared.DTO.Cert;
using BelraLia.Shared.Enums.Scripts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BelraLia.Client.Service.Contracts;

public interface IApiRepo
{
    public Task<string> GetRunCommands(CancellationToken ct = default);
    public Task<bool> Ping(string ResourceId, CancellationToken ct = default);
    public Task ReportInformation(SystemInfoModel Model, CancellationToken ct = default);
    public Task<string> GetLatestVersion(string platform, CancellationToken ct = default);
    /// <summary>
    /// Both filters are nullable, so a caller may pass null for the state, the resource id or both.
    /// </summary>
    public Task<IEnumerable<AZAgentTaskDTO>> GetTasks(JobState? State, string? ResourceId, CancellationToken ct = default);
    public Task<bool> UpdateTask(AZAgentTaskDTO taskDto, CancellationToken ct = default);
    public Task<IEnumerable<AutomationTaskStepRunDTO>> GetReadySteps(string resourceId, CancellationToken ct = default);
    public Task<List<AutomationTaskRunVariableDTO>> GetTaskRunVariables(int taskRunId, CancellationToken ct = default);
    public Task<bool> UpdateStepResult(StepExecutionResultDTO result, CancellationToken ct = default);
    /// <summary>
    /// The nullable return type means callers must be ready for no order coming back.
    /// </summary>
    public Task<AcmeOrderDto?> GetLatestFinalizedOrder(Guid templateId, CancellationToken ct = default);
    public Task AppendGlobalVariables(IEnumerable<AutomationTaskRunVariableDTO> variables, CancellationToken ct = default);
}
