// Stand-in for the BelraLia backend API and for the Arc managed-identity endpoint, for local runs of
// the client service only; it is not the real backend. It listens on 127.0.0.1:5080 (API) and
// 127.0.0.1:40342 (identity and instance metadata), keeps the data file named by --data in memory,
// serves --downloads/<file> for updates, and prints every request it takes.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelraLia.Shared.DTO.AutomationTasks;
using BelraLia.Shared.DTO.AZAgentTasks;
using BelraLia.Shared.DTO.Cert;
using BelraLia.Shared.Enums.Scripts;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:5080", "http://127.0.0.1:40342");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();

var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
var dataFile = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "sample-data.json");
var data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(dataFile), jsonOptions)!;
var downloads = builder.Configuration["downloads"];

// The identity endpoint's challenge: the caller must read this file, in the Arc agent's tokens
// folder as the client requires, and send its content back.
var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
var secretFile = Path.Combine(Directory.CreateDirectory("/var/opt/azcmagent/tokens").FullName, $"belralia-stub-{Guid.NewGuid():N}.key");
File.WriteAllText(secretFile, secret);
var issuedTokens = new ConcurrentDictionary<string, bool>();
var stepResults = new ConcurrentDictionary<int, StepExecutionResultDTO>();
var gate = new object();

app.Use(async (context, next) =>
{
    context.Request.EnableBuffering();
    var body = await new StreamReader(context.Request.Body, leaveOpen: true).ReadToEndAsync();
    context.Request.Body.Position = 0;
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode} {body}");
});

app.MapGet("/metadata/identity/oauth2/token", (HttpContext context) =>
{
    if (context.Request.Headers.Authorization != $"Basic {secret}")
    {
        context.Response.Headers.WWWAuthenticate = $"Basic realm={secretFile}";
        return Results.Unauthorized();
    }

    var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
    var header = JsonSerializer.SerializeToUtf8Bytes(new { alg = "none", typ = "JWT" });
    var payload = JsonSerializer.SerializeToUtf8Bytes(new { tid = data.TenantId, exp = expires, aud = context.Request.Query["resource"].ToString() });
    var token = $"{Base64Url.EncodeToString(header)}.{Base64Url.EncodeToString(payload)}.{Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32))}";
    issuedTokens[token] = true;
    Console.WriteLine($"Identity: secret-file challenge answered, token issued for tenant {data.TenantId}.");
    return Results.Json(new { access_token = token, expires_on = expires.ToString(), token_type = "Bearer" });
});

app.MapGet("/metadata/instance", () => Results.Json(data.Metadata));

app.MapGet("/downloads/{file}", (string file) =>
{
    var path = downloads == null ? null : Path.GetFullPath(Path.Combine(downloads, Path.GetFileName(file)));
    return path != null && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

var api = app.MapGroup("/api/v1/Clients").AddEndpointFilter(async (context, next) =>
{
    var authorization = context.HttpContext.Request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ") && issuedTokens.ContainsKey(authorization["Bearer ".Length..])
        ? await next(context)
        : Results.Unauthorized();
});

api.MapPost("/Ping", () => Results.Ok());
api.MapPut("/UpdateSystemInfo", () => Results.Ok());
api.MapGet("/LatestVersion", (string platform) =>
    Results.Json(new { latestVersionUrl = data.LatestVersionUrls.GetValueOrDefault(platform) }));

api.MapGet("/GetTasks", (string? state, string? resourceId) =>
{
    lock (gate)
    {
        return data.Tasks.GetValueOrDefault(resourceId ?? string.Empty, [])
            .Where(t => !Enum.TryParse<JobState>(state, out var asked) || (t.History?.State ?? JobState.Pending) == asked)
            .ToList();
    }
});

api.MapPut("/UpdateTask", (AZAgentTaskDTO task) =>
{
    lock (gate)
    {
        foreach (var tasks in data.Tasks.Values)
        {
            var index = tasks.FindIndex(t => t.Id == task.Id);
            if (index >= 0)
            {
                tasks[index] = task;
                return Results.Ok();
            }
        }
    }
    return Results.NotFound();
});

api.MapGet("/AutomationSteps/ClientAgentReadySteps", (string? resourceId) =>
    data.Steps.GetValueOrDefault(resourceId ?? string.Empty, [])
        .Where(s => !stepResults.ContainsKey(s.StepRunId))
        .ToList());

api.MapGet("/AutomationSteps/TaskRunVariables", (int taskRunId) =>
    data.TaskRunVariables.GetValueOrDefault(taskRunId, []));

api.MapPut("/AutomationSteps/UpdateStepResult", (StepExecutionResultDTO result) =>
{
    stepResults[result.StepRunId] = result;
    return Results.Ok();
});

api.MapGet("/AutomationSteps/LatestFinalizedOrder/{templateId:guid}", (Guid templateId) =>
    data.Orders.TryGetValue(templateId, out var order) ? Results.Json(order) : Results.Content("null", "application/json"));

app.Run();

/// <summary>
/// The data file: tasks and step runs are keyed by resource id, variables by task run id and
/// finalized orders by certificate template id.
/// </summary>
record StubData(
    string TenantId,
    JsonElement Metadata,
    Dictionary<string, string> LatestVersionUrls,
    Dictionary<string, List<AZAgentTaskDTO>> Tasks,
    Dictionary<string, List<AutomationTaskStepRunDTO>> Steps,
    Dictionary<int, List<AutomationTaskRunVariableDTO>> TaskRunVariables,
    Dictionary<Guid, AcmeOrderDto> Orders);
