using System.Diagnostics;
using BelraLia.Client.Service.Contracts;
using BelraLia.Client.Service.Helpers;
using BelraLia.Client.Service.Models;
using BelraLia.Shared.DTO.AgentScriptExecution;
using BelraLia.Shared.Enums.Scripts;

namespace BelraLia.Client.Service.Services;

/// <summary>
/// Runs a script from a temporary file: bash with the parameter values as positional arguments, or
/// PowerShell with the parameters as PowerShell values.
/// </summary>
public class ScriptExecutor : IScriptExecutor
{
    private readonly ILogger<ScriptExecutor> _logger;

    public ScriptExecutor(ILogger<ScriptExecutor> logger)
    {
        _logger = logger;
    }

    public async Task<PowerShellExecutionResult> RunScriptAsync(ScriptExecutionDTO script)
    {
        var isBash = script.ScriptType == StoredScriptType.Basher;
        var scriptPath = Path.Combine(Path.GetTempPath(), $"belralia-{Guid.NewGuid()}{(isBash ? ".sh" : ".ps1")}");

        try
        {
            await File.WriteAllTextAsync(scriptPath, script.ScriptData);

            var startInfo = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            if (isBash)
            {
                startInfo.FileName = "bash";
                startInfo.ArgumentList.Add(scriptPath);
                foreach (var parameter in script.Parameters)
                {
                    startInfo.ArgumentList.Add(parameter.Value ?? string.Empty);
                }
            }
            else
            {
                startInfo.FileName = script.Version == PowershellVersionType.WindowsPowerShell ? "powershell.exe" : "pwsh";
                var parameters = PowerShellParameterHelper.BuildParameterString(script.Parameters, useCommandMode: true);
                foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", $"& '{scriptPath}' {parameters}" })
                {
                    startInfo.ArgumentList.Add(argument);
                }
            }

            using var process = Process.Start(startInfo)!;
            // Both streams are read while the script runs, so a full pipe cannot block it.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();

            return new PowerShellExecutionResult
            {
                Success = process.ExitCode == 0,
                Output = await output,
                Error = await error,
                ExitCode = process.ExitCode
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not run the {ScriptType} script.", script.ScriptType);
            return new PowerShellExecutionResult
            {
                Success = false,
                Error = ex.Message,
                ExitCode = -1
            };
        }
        finally
        {
            File.Delete(scriptPath);
        }
    }
}
