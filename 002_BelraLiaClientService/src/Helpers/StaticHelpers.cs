using System.Reflection;
using System.Diagnostics;

namespace BelraLia.Client.Service.Helpers;

public static class StaticHelpers
{
    public static string GetCurrentInstalledVersion()
    {
        foreach (var candidate in GetVersionCandidates())
        {
            var normalized = NormalizeVersion(candidate);
            if (!string.IsNullOrWhiteSpace(normalized))
                return normalized;
        }

        return "0.0.0.0";
    }

    public static string? GetCurrentInstalledFileVersion()
    {
        // Paths are tried in this order, and the first one that yields a nonblank file or product
        // version wins.
        var filePaths = new[]
        {
            Environment.ProcessPath,
            Assembly.GetEntryAssembly()?.Location,
            Assembly.GetExecutingAssembly().Location
        };

        foreach (var filePath in filePaths)
        {
            var fileVersion = TryGetFileVersion(filePath);
            if (!string.IsNullOrWhiteSpace(fileVersion))
                return fileVersion;
        }

        return null;
    }

    private static IEnumerable<string?> GetVersionCandidates()
    {
        // The null filter drops a missing entry assembly, and Distinct keeps the same assembly
        // from being read twice when entry and executing assembly are one.
        var assemblies = new[]
        {
            Assembly.GetEntryAssembly(),
            Assembly.GetExecutingAssembly()
        }.Where(a => a != null).Cast<Assembly>().Distinct();

        foreach (var assembly in assemblies)
        {
            yield return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        }

        yield return GetCurrentInstalledFileVersion();

        foreach (var assembly in assemblies)
        {
            yield return assembly.GetName().Version?.ToString();
        }
    }

    private static string? TryGetFileVersion(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            var info = FileVersionInfo.GetVersionInfo(path);
            // Falls back to ProductVersion when the file version resource is blank.
            return !string.IsNullOrWhiteSpace(info.FileVersion)
                ? info.FileVersion
                : info.ProductVersion;
        }
        catch
        {
            // Ignore and fall back to other sources.
            return null;
        }
    }

    private static string? NormalizeVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Only the matched part is kept, so "1.4.2-beta+abc" becomes "1.4.2", while "1.4" has too
        // few parts and gives null.
        var match = VersionRegex.Match(raw);
        return match.Success ? match.Value : null;
    }

    private static readonly System.Text.RegularExpressions.Regex VersionRegex
        = new(@"\d+\.\d+\.\d+(?:\.\d+)?", System.Text.RegularExpressions.RegexOptions.Compiled);
}
