namespace BelraLia.Shared.Enums.AutomationTasks;

public enum ServiceActionType
{
	Start,
	Stop,
	Restart,
	ConfigureStartupType
}

public enum ServiceStartupType
{
	Automatic,
	Manual,
	Disabled
}

public enum AutomationStepType
{
	WinServiceAction,
	CertificateInstall
}
