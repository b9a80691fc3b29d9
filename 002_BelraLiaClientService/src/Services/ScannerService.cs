using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using BelraLia.Client.Service.Contracts;
using BelraLia.Client.Service.Helpers;
using BelraLia.Client.Service.Models;

namespace BelraLia.Client.Service.Services;

public class ScannerService : IScannerService
{
    private readonly ILogger<ScannerService> _logger;
    private readonly IApiRepo _apiRepo;
    public ScannerService(
        ILogger<ScannerService> logger, IApiRepo apiRepo)
    {
        _logger = logger;
        _apiRepo = apiRepo;
    }

    public async Task<SystemInfoModel> CollectSystemInfoAsync(CancellationToken ct = default)
    {
        var systemInfo = new SystemInfoModel();
        try
        {
            _logger.LogInformation("Collecting system information...");
            systemInfo.Hostname = GetHostName();
            systemInfo.Domain = GetDomain();
            systemInfo.OSVersion = GetOSInfo();
            systemInfo.CPU = GetCPUInfo();
            systemInfo.RAM = GetRAMInfo();
            systemInfo.Disks = GetDiskInfo();
            (PowerShellInfo powerShellInfo, PowerShellInfo powerShellCoreInfo) = GetPowerShellCapabilities();
            systemInfo.PowerShell = powerShellInfo;
            systemInfo.PowerShellCore = powerShellCoreInfo;
            systemInfo.ServiceUser = GetCurrentServiceUser();
            systemInfo.AZAgentVersion = StaticHelpers.GetCurrentInstalledVersion();
            _logger.LogInformation("Reporting system info with AZAgentVersion: {Version}", systemInfo.AZAgentVersion);
            await _apiRepo.ReportInformation(systemInfo, ct);
            _logger.LogInformation("System information collected and sent successfully.");
            _logger.LogInformation(System.Text.Json.JsonSerializer.Serialize(systemInfo));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting system information.");
        }

        return systemInfo;
    }


    private static string GetDomain()
    {
        if (OperatingSystem.IsWindows())
        {
            return Environment.UserDomainName ?? "Unknown";
        }

        var configuredDomain = Environment.GetEnvironmentVariable("DOMAIN");
        if (!string.IsNullOrWhiteSpace(configuredDomain))
        {
            return configuredDomain;
        }

        var hostnameDomain = TryGetDomainFromHostnameCommand();
        if (!string.IsNullOrWhiteSpace(hostnameDomain))
        {
            return hostnameDomain;
        }

        var resolvDomain = TryGetDomainFromResolvConf();
        return string.IsNullOrWhiteSpace(resolvDomain) ? "local" : resolvDomain;
    }

    private static string? TryGetDomainFromResolvConf()
    {
        if (!OperatingSystem.IsLinux() || !File.Exists("/etc/resolv.conf"))
        {
            return null;
        }

        foreach (var line in File.ReadLines("/etc/resolv.conf"))
        {
            var trimmedLine = line.Trim();
            if (!trimmedLine.StartsWith("domain ", StringComparison.OrdinalIgnoreCase) &&
                !trimmedLine.StartsWith("search ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var parts = trimmedLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1)
            {
                return parts[1];
            }
        }

        return null;
    }

    private static string? TryGetDomainFromHostnameCommand()
    {
        if (!OperatingSystem.IsLinux())
        {
            return null;
        }

        try
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = "hostname",
                Arguments = "-d",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = processStartInfo };
            process.Start();
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output) ? output : null;
        }
        catch
        {
            return null;
        }
    }

    private static string GetHostName()
    {
        var machineName = Environment.MachineName;
        if (!string.IsNullOrWhiteSpace(machineName))
        {
            return machineName;
        }

        if (OperatingSystem.IsLinux() && File.Exists("/etc/hostname"))
        {
            var linuxHostname = File.ReadAllText("/etc/hostname").Trim();
            if (!string.IsNullOrWhiteSpace(linuxHostname))
            {
                return linuxHostname;
            }
        }

        return "Unknown";
    }

    private static string GetCurrentServiceUser()
    {
        if (OperatingSystem.IsWindows())
        {
            return GetCurrentWindowsServiceUser();
        }

        return Environment.UserName ?? "Unknown User";
    }

    [SupportedOSPlatform("windows")]
    private static string GetCurrentWindowsServiceUser()
    {
        try
        {
            using var windowsIdentity = WindowsIdentity.GetCurrent();
            return windowsIdentity.Name ?? "Unknown User";
        }
        catch (Exception ex)
        {
            return $"Error fetching user: {ex.Message}";
        }
    }

    private static string GetOSInfo()
    {
        if (OperatingSystem.IsWindows())
        {
            return GetWindowsOSInfo();
        }

        if (OperatingSystem.IsLinux())
        {
            var linuxName = TryReadLinuxPrettyName();
            var osDescription = RuntimeInformation.OSDescription;
            if (string.IsNullOrWhiteSpace(linuxName))
            {
                return osDescription;
            }

            return string.IsNullOrWhiteSpace(osDescription) ? linuxName : $"{linuxName} ({osDescription})";
        }

        return RuntimeInformation.OSDescription;
    }

    private static string? TryReadLinuxPrettyName()
    {
        if (!File.Exists("/etc/os-release"))
        {
            return null;
        }

        foreach (var line in File.ReadLines("/etc/os-release"))
        {
            if (!line.StartsWith("PRETTY_NAME=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return line["PRETTY_NAME=".Length..].Trim().Trim('"');
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private static string GetWindowsOSInfo()
    {
        try
        {
            using var searcher =
                new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");

            using var results = searcher.Get();
            var os = results.Cast<ManagementObject>().FirstOrDefault();
            return os?["Caption"]?.ToString() ?? RuntimeInformation.OSDescription;
        }
        catch
        {
            return RuntimeInformation.OSDescription;
        }
    }

    private static CPUInfo GetCPUInfo()
    {
        if (OperatingSystem.IsWindows())
        {
            var windowsCpuInfo = GetWindowsCpuInfo();
            if (windowsCpuInfo != null)
            {
                return windowsCpuInfo;
            }
        }

        return GetCrossPlatformCpuInfo();
    }

    [SupportedOSPlatform("windows")]
    private static CPUInfo? GetWindowsCpuInfo()
    {
        try
        {
            using var mos = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, Architecture FROM Win32_Processor");
            using var results = mos.Get();
            var cpu = results.Cast<ManagementObject>().FirstOrDefault();
            if (cpu == null)
            {
                return null;
            }

            return new CPUInfo
            {
                Name = cpu["Name"]?.ToString() ?? "Unknown CPU",
                CoreCount = Convert.ToInt32(cpu["NumberOfCores"] ?? 0, System.Globalization.CultureInfo.InvariantCulture),
                LogicalProcessorCount = Convert.ToInt32(cpu["NumberOfLogicalProcessors"] ?? 0, System.Globalization.CultureInfo.InvariantCulture),
                Architecture = cpu["Architecture"]?.ToString() ?? RuntimeInformation.ProcessArchitecture.ToString()
            };
        }
        catch
        {
            return null;
        }
    }

    private static CPUInfo GetCrossPlatformCpuInfo()
    {
        var logicalProcessorCount = Environment.ProcessorCount;
        var name = RuntimeInformation.ProcessArchitecture.ToString();
        var coreCount = logicalProcessorCount;

        if (OperatingSystem.IsLinux() && File.Exists("/proc/cpuinfo"))
        {
            try
            {
                var cpuInfoLines = File.ReadAllLines("/proc/cpuinfo");
                var modelLine = cpuInfoLines.FirstOrDefault(line => line.StartsWith("model name", StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(modelLine))
                {
                    name = modelLine.Split(':', 2).ElementAtOrDefault(1)?.Trim() ?? name;
                }

                var physicalCoreKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string? physicalId = null;
                string? coreId = null;

                foreach (var line in cpuInfoLines)
                {
                    if (line.StartsWith("physical id", StringComparison.OrdinalIgnoreCase))
                    {
                        physicalId = line.Split(':', 2).ElementAtOrDefault(1)?.Trim();
                    }
                    else if (line.StartsWith("core id", StringComparison.OrdinalIgnoreCase))
                    {
                        coreId = line.Split(':', 2).ElementAtOrDefault(1)?.Trim();
                    }
                    else if (string.IsNullOrWhiteSpace(line) && physicalId != null && coreId != null)
                    {
                        physicalCoreKeys.Add($"{physicalId}:{coreId}");
                        physicalId = null;
                        coreId = null;
                    }
                }

                if (physicalCoreKeys.Count > 0)
                {
                    coreCount = physicalCoreKeys.Count;
                }
            }
            catch
            {
                // Fall back to .NET runtime values.
            }
        }

        return new CPUInfo
        {
            Name = name,
            CoreCount = coreCount,
            LogicalProcessorCount = logicalProcessorCount,
            Architecture = RuntimeInformation.ProcessArchitecture.ToString()
        };
    }

    private static double GetRAMInfo()
    {
        if (OperatingSystem.IsWindows())
        {
            var windowsRam = GetWindowsRamInfo();
            if (windowsRam > 0)
            {
                return windowsRam;
            }
        }

        if (OperatingSystem.IsLinux())
        {
            var linuxRam = GetLinuxRamInfo();
            if (linuxRam > 0)
            {
                return linuxRam;
            }
        }

        return 0;
    }

    [SupportedOSPlatform("windows")]
    private static double GetWindowsRamInfo()
    {
        try
        {
            using var mos =
                new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            using var results = mos.Get();
            var computerSystem = results.Cast<ManagementObject>().FirstOrDefault();
            if (computerSystem?["TotalPhysicalMemory"] == null)
            {
                return 0;
            }

            var totalMemory = Convert.ToDouble(computerSystem["TotalPhysicalMemory"], System.Globalization.CultureInfo.InvariantCulture);
            return Math.Round(totalMemory / (1024 * 1024 * 1024), 2); // GB
        }
        catch
        {
            return 0;
        }
    }

    private static double GetLinuxRamInfo()
    {
        if (!File.Exists("/proc/meminfo"))
        {
            return 0;
        }

        try
        {
            var memTotalLine = File.ReadLines("/proc/meminfo")
                .FirstOrDefault(line => line.StartsWith("MemTotal:", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(memTotalLine))
            {
                return 0;
            }

            var parts = memTotalLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 ||
                !double.TryParse(parts[1], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var totalKb))
            {
                return 0;
            }

            return Math.Round((totalKb * 1024) / (1024 * 1024 * 1024), 2);
        }
        catch
        {
            return 0;
        }
    }

    private static List<DiskInfo> GetDiskInfo()
    {
        var disks = new List<DiskInfo>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && (drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Ram || drive.DriveType == DriveType.Unknown))
                {
                    disks.Add(new DiskInfo
                    {
                        DriveLetter = drive.Name,
                        SizeInGB = Math.Round((double)drive.TotalSize / (1024 * 1024 * 1024), 2),
                        FreeSpaceInGB = Math.Round((double)drive.AvailableFreeSpace / (1024 * 1024 * 1024), 2),
                        FileSystem = drive.DriveFormat
                    });
                }
            }
        }
        catch (Exception ex)
        {
            disks.Add(new DiskInfo
            {
                DriveLetter = "Error",
                SizeInGB = 0,
                FreeSpaceInGB = 0,
                FileSystem = ex.Message
            });
        }

        return disks;
    }

    private (PowerShellInfo PowerShell, PowerShellInfo PowerShellCore) GetPowerShellCapabilities()
    {
        if (OperatingSystem.IsWindows())
        {
            var windowsPowerShell = GetPowerShellVersion("powershell");
            var powerShell = GetPowerShellVersion("pwsh");
            return (windowsPowerShell, powerShell);
        }

        var powerShellCore = GetLinuxPowerShellCoreVersion();
        return (CreateUnavailablePowerShellInfo(), powerShellCore);
    }

    private PowerShellInfo GetLinuxPowerShellCoreVersion()
    {
        var pwsh = GetPowerShellVersion("pwsh");
        if (pwsh.Installed)
        {
            return pwsh;
        }

        var powershellAlias = GetPowerShellVersion("powershell");
        if (powershellAlias.Installed)
        {
            _logger.LogInformation("Detected PowerShell Core through 'powershell' alias on Linux.");
            return powershellAlias;
        }

        return CreateUnavailablePowerShellInfo();
    }

    private static PowerShellInfo CreateUnavailablePowerShellInfo()
    {
        return new PowerShellInfo
        {
            Installed = false,
            Version = new Version(0, 0)
        };
    }

    private PowerShellInfo GetPowerShellVersion(string executable)
    {
        var powerShellInfo = CreateUnavailablePowerShellInfo();

        try
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = "-Command \"$PSVersionTable.PSVersion.ToString()\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = processStartInfo };
            process.Start();
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();

            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
            {
                return powerShellInfo;
            }

            var versionString = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
            if (!string.IsNullOrWhiteSpace(versionString) && Version.TryParse(versionString, out var version))
            {
                powerShellInfo.Installed = true;
                powerShellInfo.Version = version;
            }
            else
            {
                _logger.LogWarning("Failed to parse PowerShell version from executable {Executable}. Output: {Output}", executable, output);
            }
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 2)
        {
            _logger.LogDebug("{Executable} is not installed on this system.", executable);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking {Executable} version.", executable);
        }

        return powerShellInfo;
    }
}
