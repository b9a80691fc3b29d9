using System.Net;
using System.Text.Json;
using BelraLia.Client.Service.Models;
using BelraLia.Client.Service.Services;
using BelraLia.Shared.DTO.AgentScriptExecution;
using BelraLia.Shared.DTO.AutomationTasks;
using BelraLia.Shared.DTO.AZAgentTasks;
using BelraLia.Shared.DTO.Cert;
using BelraLia.Shared.DTO.StoredScripts;
using BelraLia.Shared.Enums.AutomationTasks;
using BelraLia.Shared.Enums.Scripts;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelraLia.Tests;

public class ClientServiceTests
{
    [Fact]
    public async Task ApiAuthService_AnswersTheSecretFileChallengeAndCachesTheToken()
    {
        // A challenge naming a file outside the Arc tokens folder is not answered with its content.
        var outside = Path.Combine(Path.GetTempPath(), $"belralia-test-{Guid.NewGuid():N}.key");
        File.WriteAllText(outside, "test-secret");
        var refused = new FakeApi { ChallengeFile = outside, TokenLifetime = TimeSpan.FromHours(1) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => refused.CreateClientParts().Auth.GetArcToken());
        Assert.DoesNotContain(refused.Requests, r => r.Authorization != null);

        var api = new FakeApi { TokenLifetime = TimeSpan.FromHours(1) };
        var (auth, _) = api.CreateClientParts();

        var token = await auth.GetArcToken();
        var tokenRequests = api.Requests.Where(r => r.PathAndQuery.StartsWith("/metadata/identity/oauth2/token")).ToList();
        Assert.Equal(2, tokenRequests.Count);
        Assert.Null(tokenRequests[0].Authorization);
        Assert.Equal("Basic test-secret", tokenRequests[1].Authorization);

        Assert.Equal(token, await auth.GetArcToken());
        Assert.Equal(2, api.Requests.Count);
        Assert.Equal(FakeApi.TenantId, auth.GetTenantIdFromToken(token));
        Assert.Null(auth.GetTenantIdFromToken("not-a-token"));
        Assert.Equal(FakeApi.ResourceId, (await auth.GetAzureInstanceMetadata())?.Compute.ResourceId);
    }

    [Fact]
    public async Task PingService_PostsPingWithTheResourceIdAndABearerToken()
    {
        var api = new FakeApi();
        api.Routes["POST /api/v1/Clients/Ping"] = _ => new HttpResponseMessage(HttpStatusCode.OK);
        var (auth, repo) = api.CreateClientParts();

        await new PingService(NullLogger<PingService>.Instance, repo, auth).Ping();

        var ping = Assert.Single(api.Requests, r => r.PathAndQuery.StartsWith("/api/v1/Clients/Ping"));
        Assert.Equal("POST", ping.Method);
        Assert.Equal($"/api/v1/Clients/Ping?ResourceId={FakeApi.ResourceId}", ping.PathAndQuery);
        Assert.StartsWith("Bearer ", ping.Authorization);
    }

    [Fact]
    public async Task ScannerService_ReportsTheSystemInformation()
    {
        var api = new FakeApi();
        string? reported = null;
        api.Routes["PUT /api/v1/Clients/UpdateSystemInfo"] = body => { reported = body; return new HttpResponseMessage(HttpStatusCode.OK); };
        var (_, repo) = api.CreateClientParts();

        await new ScannerService(NullLogger<ScannerService>.Instance, repo).CollectSystemInfoAsync();

        var info = JsonSerializer.Deserialize<SystemInfoModel>(reported!)!;
        Assert.Equal(Environment.MachineName, info.Hostname);
        Assert.False(string.IsNullOrWhiteSpace(info.OSVersion));
        Assert.Equal(Environment.ProcessorCount, info.CPU.LogicalProcessorCount);
        Assert.True(info.RAM > 0);
        Assert.Contains(info.Disks, d => d.SizeInGB > 0);
        Assert.Matches(@"^\d+\.\d+\.\d+", info.AZAgentVersion);
        Assert.Equal(FakeApi.ResourceId, info.ResourceId);
        Assert.True(info.PowerShellCore.Installed, "pwsh must be on PATH");
    }

    [Fact]
    public async Task RunCommandService_RunsEachPendingTaskAndReportsItsOutcome()
    {
        var api = new FakeApi();
        var tasks = new[]
        {
            Task(1, StoredScriptType.Basher, PowershellVersionType.PowerShellCore, "echo \"$1|$2\"",
                Parameter("First", "a b", "string"), Parameter("Second", "c", "string")),
            Task(2, StoredScriptType.PowerShell, PowershellVersionType.PowerShellCore,
                "param([string]$Name, [int]$Count, [bool]$Loud, [string[]]$Tags)\n\"$Name|$($Count + 1)|$Loud|$($Tags -join '+')\"",
                Parameter("Name", "O'Brien \"Jr\"", "string"), Parameter("Count", "41", "int"),
                Parameter("Loud", "true", "bool"), new ScriptExecutionParameterDTO { Name = "Tags", Value = "x,y", IsArray = true }),
            Task(3, StoredScriptType.PowerShell, PowershellVersionType.PowerShellCore,
                "param([Parameter(Mandatory)][string]$Server)\nNew-Item -Path /tmp/belralia-must-not-run", Parameter("server", "", "string")),
            Task(4, StoredScriptType.PowerShell, PowershellVersionType.WindowsPowerShell, "Get-Date"),
            Task(5, StoredScriptType.Basher, PowershellVersionType.PowerShellCore, "echo failing >&2; exit 3")
        };
        var updates = new List<AZAgentTaskDTO>();
        api.Routes["GET /api/v1/Clients/GetTasks"] = _ => FakeApi.JsonResponse(tasks);
        api.Routes["PUT /api/v1/Clients/UpdateTask"] = body =>
        {
            updates.Add(JsonSerializer.Deserialize<AZAgentTaskDTO>(body!, FakeApi.Json)!);
            return new HttpResponseMessage(HttpStatusCode.OK);
        };
        var (auth, repo) = api.CreateClientParts();
        var service = new RunCommandService(api, NullLogger<RunCommandService>.Instance, repo, new ScriptExecutor(NullLogger<ScriptExecutor>.Instance), auth);

        await service.CheckAndExecuteRunCommands();

        Assert.Contains(api.Requests, r => r.PathAndQuery == $"/api/v1/Clients/GetTasks?state=Pending&ResourceId={FakeApi.ResourceId}");
        Assert.Equal([JobState.Executing, JobState.Completed], States(updates, 1));
        Assert.Equal("a b|c", Final(updates, 1).Output!.Trim());
        Assert.Equal([JobState.Executing, JobState.Completed], States(updates, 2));
        Assert.Equal("O'Brien \"Jr\"|42|True|x+y", Final(updates, 2).Output!.Trim());
        Assert.Equal([JobState.Faulted], States(updates, 3));
        Assert.Equal("Missing mandatory parameters: Server", Final(updates, 3).ErrorDetails);
        Assert.False(File.Exists("/tmp/belralia-must-not-run"));
        Assert.Equal([JobState.Executing, JobState.Faulted], States(updates, 4));
        Assert.StartsWith("Windows PowerShell is only supported on Windows agents.", Final(updates, 4).ErrorDetails);
        Assert.Equal([JobState.Executing, JobState.Faulted], States(updates, 5));
        Assert.Equal("failing", Final(updates, 5).ErrorDetails!.Trim());
    }

    [Fact]
    public async Task AutomationStepService_ExecutesEachReadyStepAndReportsItsResult()
    {
        var api = new FakeApi();
        var (certPem, keyPem, cert) = FakeApi.CreateCertificate("steps.test");
        var withOrder = Guid.NewGuid();
        var steps = new[]
        {
            Step(1, new AutomationTaskStepDTO { StepType = AutomationStepType.CertificateInstall, CertificateInstall = Install(withOrder, null) }),
            Step(2, new AutomationTaskStepDTO { StepType = AutomationStepType.WinServiceAction, ServiceAction = new ServiceActionDTO { ServiceName = "{{Svc}}" } }),
            Step(3, new AutomationTaskStepDTO { StepType = AutomationStepType.CertificateInstall, CertificateInstall = Install(Guid.Empty, null) }),
            Step(4, new AutomationTaskStepDTO { StepType = AutomationStepType.CertificateInstall, CertificateInstall = Install(withOrder, "Default Web Site") })
        };
        var results = new List<StepExecutionResultDTO>();
        api.Routes["GET /api/v1/Clients/AutomationSteps/ClientAgentReadySteps"] = _ => FakeApi.JsonResponse(steps);
        api.Routes["GET /api/v1/Clients/AutomationSteps/TaskRunVariables"] = _ => FakeApi.JsonResponse(new[] { new AutomationTaskRunVariableDTO { Name = "Svc", Value = "W3SVC" } });
        api.Routes[$"GET /api/v1/Clients/AutomationSteps/LatestFinalizedOrder/{withOrder}"] = _ =>
            FakeApi.JsonResponse(new AcmeOrderDto { CertificatePem = certPem, PrivateKeyPem = keyPem });
        api.Routes[$"GET /api/v1/Clients/AutomationSteps/LatestFinalizedOrder/{Guid.Empty}"] = _ => FakeApi.JsonResponse(null);
        api.Routes["PUT /api/v1/Clients/AutomationSteps/UpdateStepResult"] = body =>
        {
            results.Add(JsonSerializer.Deserialize<StepExecutionResultDTO>(body!, FakeApi.Json)!);
            return new HttpResponseMessage(HttpStatusCode.OK);
        };
        var (auth, repo) = api.CreateClientParts();
        var service = new AutomationStepService(NullLogger<AutomationStepService>.Instance, repo, auth,
            new UnsupportedPlatformServiceController(), new CertificateInstaller(NullLogger<CertificateInstaller>.Instance, repo));

        try
        {
            await service.CheckAndExecuteAutomationSteps();

            Assert.Equal([1, 2, 3, 4], results.Select(r => r.StepRunId));
            Assert.Equal(JobState.Succeeded, results[0].Status);
            Assert.Contains(cert.Thumbprint, results[0].Output);
            Assert.True(FakeApi.IsInStore(cert.Thumbprint));
            Assert.Equal(JobState.Failed, results[1].Status);
            Assert.StartsWith("WinServiceAction is only supported on Windows.", results[1].Error);
            Assert.Equal(JobState.Failed, results[2].Status);
            Assert.StartsWith($"No finalized certificate order for template {Guid.Empty}.", results[2].Error);
            Assert.Equal(AutomationStepType.CertificateInstall, results[2].StepType);
            Assert.Equal(JobState.Failed, results[3].Status);
            Assert.Contains("Skipping IIS binding update", results[3].Output);
        }
        finally
        {
            FakeApi.RemoveFromStore(cert.Thumbprint);
        }
    }

    [Fact]
    public async Task UpdateService_DownloadsAndInstallsOnlyANewerPackage()
    {
        var api = new FakeApi();
        var latest = "http://127.0.0.1:5080/downloads/belralia-client_0.0.1_all.deb";
        api.Routes["GET /api/v1/Clients/LatestVersion"] = _ => FakeApi.JsonResponse(new { latestVersionUrl = latest });
        api.Routes["GET /downloads/belralia-client_999.0.0_all.deb"] = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("not a package") };
        var (_, repo) = api.CreateClientParts();
        var service = new UpdateService(NullLogger<UpdateService>.Instance, repo, api);

        await service.UpdateSoftware();
        latest = "http://127.0.0.1:5080/downloads/belralia-client_latest.deb";
        await service.UpdateSoftware();
        Assert.DoesNotContain(api.Requests, r => r.PathAndQuery.StartsWith("/downloads/"));
        Assert.Contains(api.Requests, r => r.PathAndQuery == "/api/v1/Clients/LatestVersion?platform=linux");

        latest = "http://127.0.0.1:5080/downloads/belralia-client_999.0.0_all.deb";
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => service.UpdateSoftware());
        Assert.Contains("belralia-client_999.0.0_all.deb", failure.Message);
        Assert.Single(api.Requests, r => r.PathAndQuery == "/downloads/belralia-client_999.0.0_all.deb");
    }

    private static AZAgentTaskDTO Task(int id, StoredScriptType type, PowershellVersionType version, string script, params ScriptExecutionParameterDTO[] parameters) => new()
    {
        Id = id,
        StoredScript = new StoredScriptDTO { ScriptType = type, PowershellVersion = version, ScriptData = script },
        Parameters = parameters.ToList()
    };

    private static ScriptExecutionParameterDTO Parameter(string name, string value, string type) => new() { Name = name, Value = value, ParameterType = type };

    private static JobState[] States(List<AZAgentTaskDTO> updates, int id) => updates.Where(u => u.Id == id).Select(u => u.History!.State).ToArray();

    private static AZAgentTaskHistoryDTO Final(List<AZAgentTaskDTO> updates, int id) => updates.Last(u => u.Id == id).History!;

    private static AutomationTaskStepRunDTO Step(int stepRunId, AutomationTaskStepDTO step) =>
        new() { StepRunId = stepRunId, StepId = 10 + stepRunId, TaskRunId = 7, AutomationTaskStep = step };

    private static CertificateInstallDTO Install(Guid templateId, string? siteName) =>
        new() { TemplateId = templateId, StorePath = @"CurrentUser\My", Overwrite = true, Exportable = true, SiteName = siteName, Port = 443 };
}
