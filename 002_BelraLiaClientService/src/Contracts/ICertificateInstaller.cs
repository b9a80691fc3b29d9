/*
 * Declares an installer that takes one automation step run and asynchronously returns that step's
 * execution result.
 */
using BelraLia.Shared.DTO.AutomationTasks;
using System.Threading;
using System.Threading.Tasks;

namespace BelraLia.Client.Service.Contracts;

public interface ICertificateInstaller
{
    Task<StepExecutionResultDTO> Install(AutomationTaskStepRunDTO step, CancellationToken ct = default);
}
