using BelraLia.Shared.Enums.Scripts;

namespace BelraLia.Shared.DTO.StoredScripts;

public class StoredScriptDTO
{
	public string? ScriptData { get; set; }
	public StoredScriptType ScriptType { get; set; }
	public PowershellVersionType PowershellVersion { get; set; }
}
