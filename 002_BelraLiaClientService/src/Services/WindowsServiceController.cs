/*
 * Carries out one automation step that starts, stops or restarts a Windows service on the local
 * machine, or changes its startup type. Variables in the service name and startup parameters are
 * substituted first. A ServiceController for the resolved name then drives the chosen action,
 * waiting up to 30 seconds for each state change. Progress lines build up on a step result. A
 * missing action, an unknown type or an exception from the service calls yields a failure result
 * instead.
 */
using BelraLia.Client.Service.Helpers;
using BelraLia.Client.Service.Contracts;
using BelraLia.Shared.DTO.AutomationTasks;
using BelraLia.Shared.Enums.Scripts;
using BelraLia.Shared.Utils.Automation;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using BelraLia.Shared.Enums.AutomationTasks;

namespace BelraLia.Client.Service.Services
{
    [SupportedOSPlatform("windows")]
    public class WindowsServiceController : IServiceController
    {
        public async Task<StepExecutionResultDTO> ExecuteServiceActionAsync(AutomationTaskStepRunDTO stepRun, Dictionary<string, string> variables)
        {
            var hostName = Environment.MachineName;
            var step = stepRun.AutomationTaskStep;
            // A null step or null action fails at once, with execution order 0 when the step
            // itself is missing.
            if (step?.ServiceAction == null)
            {
                return StepExecutionResultDTO.Failure(
                    stepRun.StepRunId,
                    stepRun.StepId,
                    stepRun.TaskRunId,
                    step?.ExecutionOrder ?? 0,
                    $"Missing service action data on host '{hostName}'"
                );
            }

            // The original and resolved names are both kept so that a change can be reported
            // below. Empty startup parameters become null, which the start calls treat as none.
            var resolvedServiceName = AutomationHelper.ReplaceVariables(step.ServiceAction.ServiceName, variables);
            var startupParameters = !string.IsNullOrEmpty(step.ServiceAction.StartupParameters)
                ? AutomationHelper.ReplaceVariables(step.ServiceAction.StartupParameters, variables)
                : null;
            var actionType = step.ServiceAction.ActionType;

            // The result starts as Running and each branch sets its final state. Output added from
            // here on is lost if a later failure replaces this object.
            var result = new StepExecutionResultDTO(
                stepRun.StepRunId,
                stepRun.StepId,
                stepRun.TaskRunId,
                step.ExecutionOrder,
                JobState.Running
            )
            {
                StepType = step.StepType
            };
            result.AddOutput($"=== Service Action on Host: {hostName} ===");

            if (step.ServiceAction.ServiceName != resolvedServiceName)
            {
                result.AddOutput($"Service name resolved from '{step.ServiceAction.ServiceName}' to '{resolvedServiceName}'");
            }

            try
            {
                // Creating the controller does not check the name. An unknown service fails at the
                // first Status read or control call, which lands in the catch below.
                using var sc = new ServiceController(resolvedServiceName);

                switch (actionType)
                {
                    case ServiceActionType.Start:
                        // Refresh makes the already-running check use the service's current state.
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            result.Status = JobState.Succeeded;
                            result.AddOutput($"Service '{resolvedServiceName}' is already running on '{hostName}'.");
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(startupParameters))
                            {
                                // Parameters are split on single spaces with empty entries
                                // dropped, so "-a  b" becomes ["-a", "b"]; a value containing
                                // spaces cannot be passed as one argument.
                                var parameters = startupParameters.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                                sc.Start(parameters);
                                result.AddOutput($"Starting service '{resolvedServiceName}' on '{hostName}' with parameters: {startupParameters}");
                            }
                            else
                            {
                                sc.Start();
                                result.AddOutput($"Starting service '{resolvedServiceName}' on '{hostName}'...");
                            }
                            // If the service is not Running within 30 seconds, WaitForStatus
                            // throws a timeout exception, which the catch turns into a failure.
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                            result.Status = JobState.Succeeded;
                            result.AddOutput($"Service '{resolvedServiceName}' started successfully on '{hostName}'.");
                        }
                        break;

                    case ServiceActionType.Stop:
                        // A starting service is still stopped; one already stopping is only
                        // waited on, as in Restart.
                        if (sc.Status == ServiceControllerStatus.Stopped)
                        {
                            result.Status = JobState.Succeeded;
                            result.AddOutput($"Service '{resolvedServiceName}' is already stopped on '{hostName}'.");
                        }
                        else
                        {
                            if (sc.Status != ServiceControllerStatus.StopPending)
                            {
                                sc.Stop();
                            }
                            // The 30-second wait applies to both paths; a service still not
                            // Stopped by then throws into the catch.
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                            result.Status = JobState.Succeeded;
                            result.AddOutput($"Service '{resolvedServiceName}' stopped successfully on '{hostName}'.");
                        }
                        break;

                    case ServiceActionType.Restart:
                        result.AddOutput($"Restarting service '{resolvedServiceName}' on '{hostName}'...");

                        // An already stopped service skips straight to starting, so Restart also
                        // works as a start.
                        if (sc.Status != ServiceControllerStatus.Stopped)
                        {
                            if (sc.Status != ServiceControllerStatus.StopPending)
                            {
                                sc.Stop();
                            }
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }

                        if (!string.IsNullOrEmpty(startupParameters))
                        {
                            var parameters = startupParameters.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            sc.Start(parameters);
                            result.AddOutput($"Restarting service '{resolvedServiceName}' on '{hostName}' with parameters: {startupParameters}");
                        }
                        else
                        {
                            sc.Start();
                        }

                        // A restart can therefore block for up to 60 seconds: 30 for the stop and
                        // 30 for the start.
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        result.Status = JobState.Succeeded;
                        result.AddOutput($"Service '{resolvedServiceName}' restarted successfully on '{hostName}'.");
                        break;

                    case ServiceActionType.ConfigureStartupType:
                        // The startup type is nullable. A missing value fails the step and breaks
                        // out without touching the service.
                        var startupType = step.ServiceAction?.StartupType;
                        if (startupType is null)
                        {
                            result.Status = JobState.Failed;
                            result.AddError($"No StartupType provided for service '{resolvedServiceName}' on '{hostName}'.");
                            break;
                        }
                        var startupTypeValue = startupType.Value;

                        // The change goes through WindowsServiceHelper by service name rather than
                        // through the controller; an exception from it is caught below like the
                        // others.
                        WindowsServiceHelper.SetServiceStartupType(resolvedServiceName, startupTypeValue);

                        result.Status = JobState.Succeeded;
                        result.AddOutput($"Service '{resolvedServiceName}' startup type set to {startupTypeValue} on '{hostName}'.");
                        break;


                    default:
                        // Replacing the result here drops the output gathered so far, such as the
                        // host banner and the name-resolution note.
                        result = StepExecutionResultDTO.Failure(
                            stepRun.StepRunId,
                            stepRun.StepId,
                            stepRun.TaskRunId,
                            step.ExecutionOrder,
                            $"Unknown action type: {actionType} on host '{hostName}'"
                        );
                        break;
                }
            }
            catch (Exception ex)
            {
                // The failure message carries the exception text, host and resolved name, because
                // the earlier output is discarded along with the old result.
                result = StepExecutionResultDTO.Failure(
                    stepRun.StepRunId,
                    stepRun.StepId,
                    stepRun.TaskRunId,
                    step.ExecutionOrder,
                    $"Service control error on host '{hostName}': Service '{resolvedServiceName}' - {ex.Message}"
                );
            }

            // All the work above runs synchronously on the caller's thread, including the blocking
            // waits; the result is only wrapped in a completed task.
            return await Task.FromResult(result);
        }
    }
}
