/*
 * Wraps the client's calls to a configured HTTP API: each public method builds a relative endpoint
 * and passes it to SendRequestAsync. SendRequestAsync joins the endpoint to the "ApiUrl" setting,
 * adds a fresh bearer token and a JSON body, sends the request and throws on any non-success
 * status. The public methods differ mainly in how they treat failures. Some return null, false or
 * an empty list, while others let the exception reach the caller. Response bodies are deserialized
 * with case-insensitive property names, and most calls also read enums as strings.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BelraLia.Client.Service.Contracts;
using BelraLia.Client.Service.Models;
using BelraLia.Shared.DTO.AutomationTasks;
using BelraLia.Shared.DTO.AZAgentTasks;
using BelraLia.Shared.DTO.Cert;
using BelraLia.Shared.Enums.Scripts;

namespace BelraLia.Client.Service.Services
{
    /// <summary>
    /// Repository class for making API calls.
    /// </summary>
    public class ApiRepo : IApiRepo
    {
        /// <summary>
        /// Only the client factory, logger and configuration are null-checked in the constructor,
        /// and the token and instance metadata both come from the auth service.
        /// </summary>
        private readonly IHttpClientFactory http;
        private readonly ILogger<ApiRepo> logger;
        private readonly IApiAuthService authService;
        private readonly IConfiguration configuration;

        /// <summary>
        /// Reads the base address on every call, so a changed configuration value is picked up per
        /// request; a missing or empty "ApiUrl" key is logged and turned into
        /// InvalidOperationException.
        /// </summary>
        private string ReturnAPIUrl()
        {
            var apiUrl = configuration["ApiUrl"];
            if (string.IsNullOrEmpty(apiUrl))
            {
                logger.LogError("API URL not found in configuration.");
                throw new InvalidOperationException(
                    "API URL is required but not found in the configuration."
                );
            }

            return apiUrl;
        }

        public ApiRepo(
            IHttpClientFactory http,
            ILogger<ApiRepo> logger,
            IConfiguration configuration,
            IApiAuthService authService
        )
        {
            // Missing dependencies fail fast here rather than on the first request.
            this.http = http ?? throw new ArgumentNullException(nameof(http));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.configuration =
                configuration ?? throw new ArgumentNullException(nameof(configuration));
            this.authService = authService;
        }

        private string BuildEndpointUrl(string endpoint)
        {
            if (string.IsNullOrEmpty(endpoint))
            {
                logger.LogError("Endpoint cannot be null or empty.");
                throw new ArgumentNullException(nameof(endpoint));
            }
            string apiUrl = ReturnAPIUrl();
            if (string.IsNullOrEmpty(apiUrl))
            {
                logger.LogError("API URL is not configured properly.");
                throw new InvalidOperationException("API URL is not set in the configuration.");
            }
            return apiUrl.TrimEnd('/') + "/" + endpoint.TrimStart('/');
        }

        private async Task<HttpResponseMessage> SendRequestAsync(
            HttpMethod method,
            string endpoint,
            object content = null,
            CancellationToken ct = default
        )
        {
            // A client is taken from the factory per request and disposed when the method returns,
            // so headers set below never leak between calls.
            using var client = http.CreateClient();

            // Add the Bearer token to the Authorization header
            var token = await authService.GetArcToken(ct);
            // Headers are cleared before the Authorization and Accept headers are set.
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                token
            );
            client.DefaultRequestHeaders.Add("Accept", "application/json");

            // The URL is built after the token is fetched, so a missing endpoint or base address
            // throws only after the token request has run.
            var requestUri = BuildEndpointUrl(endpoint);

            var request = new HttpRequestMessage(method, requestUri);
            if (content != null)
            {
                // Enums in the body are written as their member names by the string enum
                // converter.
                var json = JsonSerializer.Serialize(
                    content,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        Converters = { new JsonStringEnumConverter() },
                    }
                ); // serialize to JSON

                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            try
            {
                var response = await client.SendAsync(request, ct);
                var responseBody = await response.Content.ReadAsStringAsync();
                // Any non-success status throws HttpRequestException here; it is logged with the
                // endpoint and rethrown, so callers only receive successful responses from this
                // method.
                response.EnsureSuccessStatusCode();
                return response;
            }
            catch (HttpRequestException ex)
            {
                logger.LogError($"Error calling API endpoint {endpoint}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns the bearer token from the auth service as-is; exceptions from the token request
        /// propagate to the caller.
        /// </summary>
        public async Task<string> GetRunCommands(CancellationToken ct = default)
        {
            try
            {
                var token = await authService.GetArcToken(ct);
                return token;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Because SendRequestAsync throws on a failed status, this either returns true or throws
        /// to the caller.
        /// </summary>
        public async Task<bool> Ping(string ResourceId, CancellationToken ct = default)
        {
            try
            {
                var response = await SendRequestAsync(
                    HttpMethod.Post,
                    $"api/v1/Clients/Ping?ResourceId={ResourceId}",
                    null,
                    ct
                );
                return response.IsSuccessStatusCode;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Fills the model's ResourceId from the instance metadata before sending, overwriting any
        /// value the caller set.
        /// </summary>
        public async Task ReportInformation(SystemInfoModel Model, CancellationToken ct = default)
        {
            try
            {
                var metadata = await authService.GetAzureInstanceMetadata(ct);
                // Null-conditional access leaves ResourceId null when the metadata or its Compute
                // section is missing, and the update is still sent.
                Model.ResourceId = metadata?.Compute?.ResourceId;

                var response = await SendRequestAsync(
                    HttpMethod.Put,
                    $"api/v1/Clients/UpdateSystemInfo",
                    Model,
                    ct
                );
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the latestVersionUrl string from the response, or null on any failure, since
        /// every exception is caught below.
        /// </summary>
        public async Task<string> GetLatestVersion(
            string platform,
            CancellationToken ct = default
        )
        {
            try
            {
                // Blank or null input defaults to "windows"; otherwise the value is trimmed and
                // lower-cased, e.g. " Linux " becomes "linux", then URL-escaped.
                var normalizedPlatform = string.IsNullOrWhiteSpace(platform)
                    ? "windows"
                    : platform.Trim().ToLowerInvariant();

                var response = await SendRequestAsync(
                    HttpMethod.Get,
                    $"api/v1/Clients/LatestVersion?platform={Uri.EscapeDataString(normalizedPlatform)}",
                    null,
                    ct
                );

                if (!response.IsSuccessStatusCode)
                {
                    logger.LogError(
                        $"Failed to retrieve the latest version from the API. Status Code: {response.StatusCode}"
                    );
                    return null;
                }
                var responseBody = await response.Content.ReadAsStringAsync(ct);
                var result = JsonSerializer.Deserialize<JsonElement>(
                    responseBody,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                );
                // The lookup on a JsonElement matches the exact name latestVersionUrl; a root that
                // is not a JSON object makes TryGetProperty throw, which the catch turns into
                // null.
                if (result.TryGetProperty("latestVersionUrl", out var latestVersionUrl))
                {
                    return latestVersionUrl.GetString();
                }
                return null;
            }
            catch (Exception ex)
            {
                logger.LogError("Error while fetching the latest version: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the request or deserialization fails, so callers must handle null as
        /// well as an empty sequence.
        /// </summary>
        public async Task<IEnumerable<AZAgentTaskDTO>> GetTasks(
            JobState? State,
            string ResourceId,
            CancellationToken ct = default
        )
        {
            try
            {
                // A JobState value is written by its enum member name; a null State leaves the
                // state parameter empty.
                var endpoint = $"api/v1/Clients/GetTasks?state={State}";

                // The ResourceId parameter is appended as given and only when it is not null.
                if (ResourceId != null)
                {
                    endpoint = endpoint + "&ResourceId=" + ResourceId;
                }
                var response = await SendRequestAsync(HttpMethod.Get, endpoint, null, ct);

                if (!response.IsSuccessStatusCode)
                {
                    logger.LogError(
                        $"Failed to retrieve Tasks from the API. Status Code: {response.StatusCode}"
                    );
                    return null;
                }

                var responseBody = await response.Content.ReadAsStringAsync(ct);
                // String enum conversion is needed here because task states arrive as names rather
                // than numbers.
                return JsonSerializer.Deserialize<IEnumerable<AZAgentTaskDTO>>(
                    responseBody,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        Converters = { new JsonStringEnumConverter() },
                    }
                );
            }
            catch (Exception ex)
            {
                logger.LogError("Error while fetching the latest version: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reports the task back with PUT; returns false for a null DTO, a failed status or any
        /// exception, and never throws.
        /// </summary>
        public async Task<bool> UpdateTask(AZAgentTaskDTO taskDto, CancellationToken ct = default)
        {
            try
            {
                if (taskDto == null)
                {
                    logger.LogError("Task DTO cannot be null");
                    return false;
                }

                var response = await SendRequestAsync(
                    HttpMethod.Put,
                    $"api/v1/Clients/UpdateTask",
                    taskDto,
                    ct
                );

                if (!response.IsSuccessStatusCode)
                {
                    logger.LogError(
                        $"Failed to update Task {taskDto.Id}. Status Code: {response.StatusCode}"
                    );
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.LogError($"Error while updating task {taskDto.Id}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A failed status reaches the catch as HttpRequestException and yields null; a JSON null
        /// body also yields null.
        /// </summary>
        public async Task<IEnumerable<AutomationTaskStepRunDTO>> GetReadySteps(
            string resourceId,
            CancellationToken ct = default
        )
        {
            try
            {
                var endpoint = $"api/v1/Clients/AutomationSteps/ClientAgentReadySteps?resourceId={resourceId}";
                var response = await SendRequestAsync(HttpMethod.Get, endpoint, null, ct);
                var responseBody = await response.Content.ReadAsStringAsync(ct);

                var result = JsonSerializer.Deserialize<IEnumerable<AutomationTaskStepRunDTO>>(
                    responseBody,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        Converters = { new JsonStringEnumConverter() },
                    }
                );
                return result;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch ready automation steps.");
                return null;
            }
        }

        /// <summary>
        /// Never returns null: a JSON null body or any exception both produce an empty list, so
        /// callers can iterate without checks.
        /// </summary>
        public async Task<List<AutomationTaskRunVariableDTO>> GetTaskRunVariables(
            int taskRunId,
            CancellationToken ct = default
        )
        {
            try
            {
                var endpoint =
                    $"api/v1/Clients/AutomationSteps/TaskRunVariables?taskRunId={taskRunId}";

                var response = await SendRequestAsync(HttpMethod.Get, endpoint, null, ct);
                var responseBody = await response.Content.ReadAsStringAsync(ct);

                // Unlike the other readers, these options have no string enum converter, so enum
                // fields in this DTO must arrive as numbers.
                var result =
                    JsonSerializer.Deserialize<List<AutomationTaskRunVariableDTO>>(
                        responseBody,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                    ) ?? new List<AutomationTaskRunVariableDTO>();

                return result;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch global variables.");
                return new List<AutomationTaskRunVariableDTO>();
            }
        }

        /// <summary>
        /// Sends the step outcome and reports success as a bool; any exception, including a failed
        /// status, is logged and becomes false.
        /// </summary>
        public async Task<bool> UpdateStepResult(
            StepExecutionResultDTO result,
            CancellationToken ct = default
        )
        {
            try
            {
                var response = await SendRequestAsync(
                    HttpMethod.Put,
                    $"api/v1/Clients/AutomationSteps/UpdateStepResult",
                    result,
                    ct
                );

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Failed to update step result.");
                return false;
            }
        }

        /// <summary>
        /// Has no try block, so token, URL, network and JSON errors all propagate to the caller; a
        /// failed status throws in SendRequestAsync before the check below is reached.
        /// </summary>
        public async Task<AcmeOrderDto> GetLatestFinalizedOrder(
            Guid templateId,
            CancellationToken ct = default
        )
        {
            // The template Guid is placed in the path using its default hyphenated format.
            var endpoint = $"api/v1/Clients/AutomationSteps/LatestFinalizedOrder/{templateId}";

            var response = await SendRequestAsync(HttpMethod.Get, endpoint, null, ct);

            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning(
                    "Failed to fetch finalized order for templateId={TemplateId}, status={StatusCode}",
                    templateId,
                    response.StatusCode
                );
                return null;
            }

            var responseBody = await response.Content.ReadAsStringAsync(ct);

            // A JSON null body deserializes to null, so a successful call can still return null.
            var result = JsonSerializer.Deserialize<AcmeOrderDto>(
                responseBody,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    Converters = { new JsonStringEnumConverter() },
                }
            );

            return result;
        }

        /// <summary>
        /// Posts the variables as a JSON array; as in GetLatestFinalizedOrder, exceptions are not
        /// caught, so a failed status reaches the caller as HttpRequestException.
        /// </summary>
        public async Task AppendGlobalVariables(IEnumerable<AutomationTaskRunVariableDTO> variables, CancellationToken ct = default)
        {
            var endpoint = $"api/v1/Clients/AutomationSteps/AppendTaskRunVariables";
            var response = await SendRequestAsync(HttpMethod.Post, endpoint, variables, ct);

            if (!response.IsSuccessStatusCode)
            {
                logger.LogError("Failed to append global variables");
            }
        }
    }
}
