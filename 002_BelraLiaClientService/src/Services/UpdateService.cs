using System.Diagnostics;
using System.Text.RegularExpressions;
using BelraLia.Client.Service.Contracts;
using BelraLia.Client.Service.Helpers;

namespace BelraLia.Client.Service.Services;

/// <summary>
/// Installs the published agent package when the version in its file name is newer than the
/// running one: msiexec on Windows, dpkg on Linux.
/// </summary>
public class UpdateService : IUpdateService
{
    private static readonly Regex VersionPattern = new(@"\d+\.\d+\.\d+(?:\.\d+)?", RegexOptions.Compiled);

    private readonly ILogger<UpdateService> _logger;
    private readonly IApiRepo _apiRepo;
    private readonly IHttpClientFactory _httpClientFactory;

    public UpdateService(ILogger<UpdateService> logger, IApiRepo apiRepo, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _apiRepo = apiRepo;
        _httpClientFactory = httpClientFactory;
    }

    public async Task UpdateSoftware(CancellationToken ct = default)
    {
        var platform = OperatingSystem.IsWindows() ? "windows" : "linux";
        var url = await _apiRepo.GetLatestVersion(platform, ct);
        if (string.IsNullOrWhiteSpace(url))
        {
            _logger.LogInformation("No update package is published for {Platform}.", platform);
            return;
        }

        var fileName = Path.GetFileName(new Uri(url).LocalPath);
        var currentVersion = StaticHelpers.GetCurrentInstalledVersion();
        var latest = VersionPattern.Match(fileName);
        if (!latest.Success || ToComparable(latest.Value) <= ToComparable(currentVersion))
        {
            _logger.LogInformation("The agent is up to date: version {CurrentVersion}, published package {FileName}.", currentVersion, fileName);
            return;
        }

        var packagePath = Path.Combine(Directory.CreateTempSubdirectory("belralia-update-").FullName, fileName);
        using (var client = _httpClientFactory.CreateClient())
        using (var response = await client.GetAsync(url, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(packagePath);
            await response.Content.CopyToAsync(file, ct);
        }
        _logger.LogInformation("Downloaded version {LatestVersion} (installed {CurrentVersion}) to {PackagePath}.", latest.Value, currentVersion, packagePath);

        var installer = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("msiexec") { ArgumentList = { "/i", packagePath, "/qn" } }
            : new ProcessStartInfo("dpkg") { ArgumentList = { "-i", packagePath } };
        using var process = Process.Start(installer)!;
        await process.WaitForExitAsync(ct);
        _logger.LogInformation("{Installer} exited with code {ExitCode}.", installer.FileName, process.ExitCode);

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"Installing {fileName} failed with exit code {process.ExitCode}.");
        }
    }

    /// <summary>
    /// Missing parts count as 0, so 1.2.0 and 1.2.0.0 are the same version.
    /// </summary>
    private static Version ToComparable(string version)
    {
        var parsed = Version.Parse(version);
        return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
    }
}
