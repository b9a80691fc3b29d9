using BelraLia.Shared.DTO.AgentScriptExecution;
using BelraLia.Shared.DTO.AZAgentTasks;

namespace BelraLia.Shared.Utils.Automation;

public static class MappingScriptExecution
{
	/// <summary>
	/// Maps a stored task to what an executor runs. With variables given, {{Name}} placeholders in
	/// the script text and the parameter values are replaced first.
	/// </summary>
	public static ScriptExecutionDTO FromAzAgentTask(AZAgentTaskDTO task, Dictionary<string, string>? variables)
	{
		var storedScript = task.StoredScript;

		return new ScriptExecutionDTO
		{
			ScriptType = storedScript?.ScriptType ?? default,
			Version = storedScript?.PowershellVersion ?? default,
			ScriptData = AutomationHelper.ReplaceVariables(storedScript?.ScriptData ?? string.Empty, variables),
			Parameters = (task.Parameters ?? [])
				.Select(p => new ScriptExecutionParameterDTO
				{
					Name = p.Name,
					Value = AutomationHelper.ReplaceVariables(p.Value, variables),
					ParameterType = p.ParameterType,
					IsArray = p.IsArray,
					Mandatory = p.Mandatory
				})
				.ToList()
		};
	}
}
