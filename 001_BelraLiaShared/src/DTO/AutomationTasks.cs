using BelraLia.Shared.Enums.AutomationTasks;
using BelraLia.Shared.Enums.Scripts;

namespace BelraLia.Shared.DTO.AutomationTasks;

public class AutomationTaskStepRunDTO
{
	public int StepRunId { get; set; }
	public int StepId { get; set; }
	public int TaskRunId { get; set; }
	public AutomationTaskStepDTO? AutomationTaskStep { get; set; }
}

public class AutomationTaskStepDTO
{
	public int ExecutionOrder { get; set; }
	public AutomationStepType StepType { get; set; }
	public ServiceActionDTO? ServiceAction { get; set; }
	public CertificateInstallDTO? CertificateInstall { get; set; }
}

public class ServiceActionDTO
{
	public string ServiceName { get; set; } = string.Empty;
	public string? StartupParameters { get; set; }
	public ServiceActionType ActionType { get; set; }
	public ServiceStartupType? StartupType { get; set; }
}

public class CertificateInstallDTO
{
	public Guid TemplateId { get; set; }
	public string? StorePath { get; set; }
	public bool Overwrite { get; set; }
	public bool Exportable { get; set; }
	public bool CleanupOldCertificates { get; set; }
	public string? SiteName { get; set; }
	public int Port { get; set; }
	public string? Hostname { get; set; }
	public bool SniEnabled { get; set; }
}

public class AutomationTaskRunVariableDTO
{
	public string Name { get; set; } = string.Empty;
	public string? Value { get; set; }
}

public class StepExecutionResultDTO
{
	public StepExecutionResultDTO(int stepRunId, int stepId, int taskRunId, int executionOrder, JobState status)
	{
		StepRunId = stepRunId;
		StepId = stepId;
		TaskRunId = taskRunId;
		ExecutionOrder = executionOrder;
		Status = status;
	}

	public int StepRunId { get; set; }
	public int StepId { get; set; }
	public int TaskRunId { get; set; }
	public int ExecutionOrder { get; set; }
	public JobState Status { get; set; }
	public AutomationStepType StepType { get; set; }
	public string Output { get; set; } = string.Empty;
	public string Error { get; set; } = string.Empty;

	public void AddOutput(string line) => Output += line + Environment.NewLine;

	public void AddError(string line) => Error += line + Environment.NewLine;

	public static StepExecutionResultDTO Failure(int stepRunId, int stepId, int taskRunId, int executionOrder, string message)
	{
		var result = new StepExecutionResultDTO(stepRunId, stepId, taskRunId, executionOrder, JobState.Failed);
		result.AddError(message);
		return result;
	}
}
