/*
 * Outcome of a PowerShell run; Success starts true, and output and error start empty.
 */
namespace BelraLia.Client.Service.Models
{
    public class PowerShellExecutionResult
    {
        public bool Success { get; set; } = true;
        public string Output { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        public int ExitCode { get; set; }
    }
}
