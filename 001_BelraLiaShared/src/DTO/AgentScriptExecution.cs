using BelraLia.Shared.Enums.Scripts;

namespace BelraLia.Shared.DTO.AgentScriptExecution;

public class ScriptExecutionParameterDTO
{
	public string Name { get; set; } = string.Empty;
	public string? Value { get; set; }
	public string? ParameterType { get; set; }
	public bool IsArray { get; set; }
	public bool Mandatory { get; set; }
}

public class ScriptExecutionDTO
{
	public StoredScriptType ScriptType { get; set; }
	public PowershellVersionType Version { get; set; }
	public string ScriptData { get; set; } = string.Empty;
	public List<ScriptExecutionParameterDTO> Parameters { get; set; } = new();
}
