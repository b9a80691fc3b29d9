using BelraLia.Shared.DTO.AgentScriptExecution;
using BelraLia.Shared.DTO.StoredScripts;
using BelraLia.Shared.Enums.Scripts;

namespace BelraLia.Shared.DTO.AZAgentTasks;

public class AZAgentTaskDTO
{
	public int Id { get; set; }
	public StoredScriptDTO? StoredScript { get; set; }
	public List<ScriptExecutionParameterDTO>? Parameters { get; set; }
	public AZAgentTaskHistoryDTO? History { get; set; }
}

public class AZAgentTaskHistoryDTO
{
	public int AZAgentTaskId { get; set; }
	public JobState State { get; set; }
	public DateTime? ExecutionEndTime { get; set; }
	public string? Output { get; set; }
	public string? ErrorDetails { get; set; }
}
