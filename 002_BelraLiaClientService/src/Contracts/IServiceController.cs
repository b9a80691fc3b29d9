/*
 * Declares a service action executor that takes a step run plus a string-to-string variables
 * dictionary and returns that step's execution result.
 */
using BelraLia.Shared.DTO.AutomationTasks;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelraLia.Client.Service.Contracts;

public interface IServiceController
{
    Task<StepExecutionResultDTO> ExecuteServiceActionAsync(
        AutomationTaskStepRunDTO stepRun,
        Dictionary<string, string> variables);
}
