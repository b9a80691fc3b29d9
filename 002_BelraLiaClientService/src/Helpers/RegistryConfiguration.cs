/*
 * Reads the service's settings from the Software\BelraLia key under HKEY_LOCAL_MACHINE into a
 * case-insensitive string dictionary. Each of eleven known names falls back to a built-in default
 * when the key or the value is absent. Non-Windows hosts get an empty dictionary, not the
 * defaults.
 */
using Microsoft.Win32;

namespace BelraLia.Client.Service.Helpers
{
    public static class RegistryConfiguration
    {
        const string RegistryPath = @"Software\BelraLia";

        public static IDictionary<string, string> GetRegistrySettings()
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'OpenBaseKey(RegistryHive, RegistryView)' is unsupported on: 'ios', 'maccatalyst', 'tvos'

            if (!OperatingSystem.IsWindows())
            {
                return settings;
            }

            // The view is chosen from the operating system rather than the process, so a 32-bit
            // process on 64-bit Windows reads the 64-bit hive instead of the redirected
            // WOW6432Node copy.
            var registryView = Environment.Is64BitOperatingSystem
                                ? RegistryView.Registry64
                                : RegistryView.Registry32;

            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            using var subKey = hklm.OpenSubKey(RegistryPath);

            // A missing key is only reported on the console; the null subKey then makes every
            // lookup below fall back to its default.
            if (subKey == null)
            {
                Console.WriteLine("Registry path not found. Using default values.");
            }
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'OpenBaseKey(RegistryHive, RegistryView)' is unsupported on: 'ios', 'maccatalyst', 'tvos'

            // Extract values with fallback defaults
            settings["ApiUrl"] = subKey?.GetValue("ApiUrl")?.ToString() ?? "https://api.automation-agent.example/";
            // Values of any registry type come back as text; for example, a DWORD of 5 becomes
            // "5". Callers must parse the numbers and the AutoUpdate flag themselves.
            settings["PingIntervalMinutes"] = subKey?.GetValue("PingIntervalMinutes")?.ToString() ?? "1";
            settings["RunCommandIntervalMinutes"] = subKey?.GetValue("RunCommandIntervalMinutes")?.ToString() ?? "1";
            settings["RunCommandIntervalSeconds"] = subKey?.GetValue("RunCommandIntervalSeconds")?.ToString() ?? "60";
            settings["ScannerIntervalMinutes"] = subKey?.GetValue("ScannerIntervalMinutes")?.ToString() ?? "60";
            settings["UpdateIntervalMinutes"] = subKey?.GetValue("UpdateIntervalMinutes")?.ToString() ?? "180";
            settings["AutomationStepIntervalSeconds"] = subKey?.GetValue("AutomationStepIntervalSeconds")?.ToString() ?? "60";
            settings["ServiceDescription"] = subKey?.GetValue("ServiceDescription")?.ToString() ?? "A background service executer for automation-agent.example";
            settings["ServiceName"] = subKey?.GetValue("ServiceName")?.ToString() ?? "BelraLia Background Service";
            settings["Version"] = subKey?.GetValue("Version")?.ToString() ?? "1.0.0.0";
            settings["AutoUpdate"] = subKey?.GetValue("AutoUpdate")?.ToString() ?? "1";

            return settings;
        }
    }
}
