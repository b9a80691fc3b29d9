/*
 * Applies an HTTPS certificate to an IIS site binding by running a PowerShell script embedded in
 * the assembly. The method checks the platform and certificate, then copies the script to a
 * uniquely named temp file. It runs powershell.exe on that file, passing the site, hostname,
 * thumbprint, port and SNI flag as arguments. Output lines go to the callback, and error lines go
 * to both the logger and the callback. Success means the process exited with code 0 within 60
 * seconds; any other outcome after the certificate check is logged and returned as false.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace BelraLia.Client.Service.Helpers
{
    public static class IISBindingHelper
    {
        /// <summary>
        /// Returns false rather than throwing on non-Windows hosts. A null certificate or blank
        /// thumbprint throws ArgumentException to the caller, because that check sits outside the
        /// try block.
        /// </summary>
        public static async Task<bool> UpdateBindingAsync(
            string siteName,
            int port,
            string hostname,
            X509Certificate2 cert,
            bool overwrite,
            bool sniEnabled,
            ILogger logger,
            Action<string>? logCallback = null,
            CancellationToken ct = default)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                logger.LogWarning("Skipping IIS binding update: not running on Windows.");
                logCallback?.Invoke("Skipping IIS binding update: not running on Windows.");
                return false;
            }

            if (cert == null || string.IsNullOrWhiteSpace(cert.Thumbprint))
            {
                throw new ArgumentException("Certificate or thumbprint was null or empty.", nameof(cert));
            }

            var thumbprint = cert.Thumbprint;
            var sniFlag = sniEnabled ? "1" : "0";
            var resourceName = "BelraLia.Client.Service.Files.Update-IISBinding.ps1";
            // A new GUID per call keeps concurrent calls from writing to the same script file; the
            // finally block removes the file however the method exits.
            var tempScriptPath = Path.Combine(Path.GetTempPath(), $"iis-binding-{Guid.NewGuid()}.ps1");

            try
            {
                // The resource name must match the embedded file's manifest name exactly; a
                // mismatch yields null here, which becomes a FileNotFoundException and so a false
                // result.
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                    ?? throw new FileNotFoundException("Embedded PowerShell script not found.", resourceName);

                using var reader = new StreamReader(stream);
                string scriptContent = await reader.ReadToEndAsync(ct);
                await File.WriteAllTextAsync(tempScriptPath, scriptContent, ct);

                // ArgumentList quotes each entry separately, so a site name or hostname containing
                // spaces reaches the script as one value, and null names are passed as empty
                // strings. Redirecting output requires UseShellExecute to be false.
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        ArgumentList =
                        {
                            "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", tempScriptPath,
                            "-SiteName", siteName ?? string.Empty,
                            "-Hostname", hostname ?? string.Empty,
                            "-Thumbprint", thumbprint,
                            "-Port", port.ToString(),
                            "-SniFlag", sniFlag
                        },
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                var stdout = new List<string>();
                var stderr = new List<string>();

                process.OutputDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                    {
                        stdout.Add(e.Data);
                        logCallback?.Invoke(e.Data);
                    }
                };
                process.ErrorDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                    {
                        var error = $"[stderr] {e.Data}";
                        stderr.Add(error);
                        logger.LogError(error);
                        logCallback?.Invoke(error);
                    }
                };

                // Asynchronous reading begins right after Start so that neither redirected pipe
                // fills up and stalls the script.
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // The script gets 60 seconds; if the delay wins the race, the whole process tree
                // is killed and false is returned. The token is given to both tasks, so cancelling
                // can also end the wait early.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(60), ct);
                var waitTask = Task.Run(() => process.WaitForExit(), ct);

                if (await Task.WhenAny(timeoutTask, waitTask) == timeoutTask)
                {
                    try { process.Kill(true); } catch { }
                    logger.LogError("PowerShell script timed out after 60 seconds.");
                    logCallback?.Invoke("PowerShell script timed out after 60 seconds.");
                    return false;
                }

                // Only the exit code decides success; lines written to stderr are logged but do
                // not by themselves fail the call.
                if (process.ExitCode != 0)
                {
                    var error = $"IIS binding failed. ExitCode: {process.ExitCode}";
                    logger.LogError(error);
                    logCallback?.Invoke(error);
                    return false;
                }

                logger.LogInformation("IIS binding updated successfully.");
                logCallback?.Invoke("IIS binding updated successfully.");
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unhandled exception in UpdateBindingAsync.");
                logCallback?.Invoke("Unhandled exception: " + ex.Message);
                return false;
            }
            finally
            {
                // Deletion errors are swallowed so that cleanup cannot replace the method's
                // result.
                try { File.Delete(tempScriptPath); } catch { }
            }
        }
    }
}
