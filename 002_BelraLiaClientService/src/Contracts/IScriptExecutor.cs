/*
 * Declares an executor that runs one script execution DTO asynchronously and returns a PowerShell
 * execution result, without a cancellation token.
 */
using BelraLia.Client.Service.Models;
using BelraLia.Shared.DTO.AgentScriptExecution;
using System.Threading.Tasks;

namespace BelraLia.Client.Service.Contracts;

public interface IScriptExecutor
{
    Task<PowerShellExecutionResult> RunScriptAsync(ScriptExecutionDTO script);
}
