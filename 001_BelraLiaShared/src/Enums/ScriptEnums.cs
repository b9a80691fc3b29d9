namespace BelraLia.Shared.Enums.Scripts;

public enum JobState
{
	Pending,
	Executing,
	Running,
	Completed,
	Succeeded,
	Failed,
	Faulted
}

public enum StoredScriptType
{
	PowerShell,
	Basher
}

public enum PowershellVersionType
{
	WindowsPowerShell,
	PowerShellCore
}
