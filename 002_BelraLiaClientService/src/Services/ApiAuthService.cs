/*
 * Gets OAuth access tokens and instance metadata from the local managed-identity endpoints of an
 * Azure Arc machine or an Azure VM. GetArcToken returns a cached token shared by the whole process
 * while it is still valid. Otherwise it takes a static lock and walks an ordered list of endpoint
 * candidates, caching the first token that comes back. Candidates that support a challenge may
 * answer the first request with a path to a secret file; that file is checked, read and sent back
 * as a Basic credential on a second request. Token payloads are Base64url-decoded to read the
 * expiry for the cache and the tenant id.
 */
using BelraLia.Client.Service.Contracts;
using BelraLia.Client.Service.Models;
using System.Text;
using System.Text.Json;

namespace BelraLia.Client.Service.Services
{
    /// <summary>
    /// Holds no token state of its own: the cache and its lock are static, so every instance shares
    /// one token and one refresh at a time.
    /// </summary>
    public class ApiAuthService : IApiAuthService
    {
        /// <summary>
        /// Endpoint is the full URL including query string. SupportsChallengeSecret allows the
        /// secret-file retry. Source is a prefix plus API version, and
        /// IsArcCandidate/IsImdsCandidate classify candidates by that prefix.
        /// </summary>
        private readonly record struct TokenEndpointCandidate(
            string Endpoint,
            bool SupportsChallengeSecret,
            string Source);

        /// <summary>
        /// EndpointResponded is true whenever the attempt got past sending without an exception,
        /// even if the status was an error; it is false on timeout or any thrown error.
        /// </summary>
        private readonly record struct TokenAttemptResult(
            string? Token,
            bool EndpointResponded);

        private const string ResourceUri = "https://belralia.example";
        /// <summary>
        /// One budget per candidate, covering both the first request and the challenge retry,
        /// because both use the same linked token source.
        /// </summary>
        private static readonly TimeSpan EndpointAttemptTimeout = TimeSpan.FromSeconds(8);
        private static readonly string[] ArcTokenApiVersions = ["2019-11-01", "2020-06-01"];
        private static readonly string[] VmTokenApiVersions = ["2018-02-01", "2020-06-01"];
        private static readonly string[] MetadataApiVersions = ["2020-06-01"];
        /// <summary>
        /// Subtracted from the token's exp claim so the cache stops serving a token five minutes
        /// before it actually expires.
        /// </summary>
        private static readonly TimeSpan TokenRefreshSkew = TimeSpan.FromMinutes(5);
        // The Arc agent writes its challenge secrets as .key files of at most 4 KiB into this folder.
        private static readonly string SecretFileFolder = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AzureConnectedMachineAgent", "Tokens")
            : "/var/opt/azcmagent/tokens";
        private const long MaxSecretFileBytes = 4096;
        /// <summary>
        /// Admits one refresh at a time, so concurrent callers with an empty cache wait and then
        /// reuse the token the first caller stored.
        /// </summary>
        private static readonly SemaphoreSlim TokenRefreshLock = new(1, 1);
        private static string? CachedToken;
        /// <summary>
        /// MinValue makes the cache read as expired until CacheToken runs.
        /// </summary>
        private static DateTimeOffset CachedTokenExpiresAtUtc = DateTimeOffset.MinValue;
        private readonly IHttpClientFactory _http;
        private readonly ILogger<ApiAuthService> _logger;

        public ApiAuthService(IHttpClientFactory http, ILogger<ApiAuthService> logger)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<string> GetArcToken(CancellationToken ct = default)
        {
            // This fast path reads the static fields without the lock; the check is repeated under
            // the lock so waiters see a token stored while they waited.
            if (TryGetCachedToken(out string? cachedToken))
            {
                return cachedToken!;
            }

            await TokenRefreshLock.WaitAsync(ct);
            try
            {
                if (TryGetCachedToken(out cachedToken))
                {
                    return cachedToken!;
                }

                // One client is reused for every candidate in this refresh and disposed when the
                // refresh ends.
                using var client = _http.CreateClient();
                bool arcEndpointResponded = false;

                foreach (var candidate in BuildTokenEndpointCandidates())
                {
                    // Once an Arc candidate has answered with any HTTP response, the host is taken
                    // to be an Arc machine and the VM metadata candidates are not tried.
                    if (arcEndpointResponded && IsImdsCandidate(candidate))
                    {
                        _logger.LogDebug(
                            "Skipping IMDS token endpoint because Arc identity endpoint has already responded on this host.");
                        continue;
                    }

                    var attemptResult = await TryGetTokenFromEndpoint(candidate, client, ct);
                    if (attemptResult.EndpointResponded && IsArcCandidate(candidate))
                    {
                        arcEndpointResponded = true;
                    }

                    // The first candidate returning a non-blank token wins; the remaining
                    // candidates are never contacted.
                    if (!string.IsNullOrWhiteSpace(attemptResult.Token))
                    {
                        CacheToken(attemptResult.Token);
                        return attemptResult.Token;
                    }
                }

                if (TryGetCachedToken(out cachedToken))
                {
                    _logger.LogWarning(
                        "Failed to refresh Arc token from metadata endpoints. Falling back to cached token valid until {ExpiryUtc}.",
                        CachedTokenExpiresAtUtc);
                    return cachedToken!;
                }

                // Reached when every candidate failed or was skipped and no unexpired token is
                // cached.
                throw new InvalidOperationException("Failed to retrieve a valid Azure Arc or VM token.");
            }
            finally
            {
                TokenRefreshLock.Release();
            }
        }

        /// <summary>
        /// Reads the tid claim from the token payload without checking the signature. Any failure,
        /// including a null token, a bad Base64 segment, non-JSON or a missing or non-string claim,
        /// is logged and yields null.
        /// </summary>
        public string? GetTenantIdFromToken(string token)
        {
            try
            {
                string[] parts = token.Split('.');
                if (parts.Length < 2)
                    throw new InvalidOperationException("Invalid token format.");

                // JWT segments use Base64url, so '-' and '_' are mapped back to '+' and '/' before
                // standard decoding.
                string encoded = parts[1].Replace('-', '+').Replace('_', '/');
                // Pads to a multiple of four: a length of 10 gives (4 - 2) % 4 = 2 '=' characters,
                // while a length of 12 gives (4 - 0) % 4 = 0.
                byte[] bytes = Convert.FromBase64String(encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '='));
                var root = JsonDocument.Parse(bytes).RootElement;
                return root.GetProperty("tid").GetString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving tenant ID.");
                return null;
            }
        }

        /// <summary>
        /// Returns the first non-null result; each endpoint's failures are logged inside
        /// FetchInstanceMetadata, so only the overall failure is logged here.
        /// </summary>
        public async Task<AzureInstanceMetadata?> GetAzureInstanceMetadata(CancellationToken ct = default)
        {
            using HttpClient client = _http.CreateClient();

            foreach (string endpoint in BuildInstanceMetadataCandidates())
            {
                AzureInstanceMetadata? metadata = await FetchInstanceMetadata(endpoint, client, ct);
                if (metadata != null)
                {
                    return metadata;
                }
            }

            _logger.LogWarning("Unable to retrieve instance metadata from Arc or VM metadata endpoints.");
            return null;
        }

        /// <summary>
        /// Yields lazily in priority order: the environment-supplied identity endpoint (when set),
        /// then the local Arc endpoint, then the VM metadata endpoint, each once per API version.
        /// The first two allow the secret challenge; the VM one does not.
        /// </summary>
        private IEnumerable<TokenEndpointCandidate> BuildTokenEndpointCandidates()
        {
            string? identityEndpoint = GetIdentityTokenEndpointFromEnvironment();
            if (!string.IsNullOrWhiteSpace(identityEndpoint))
            {
                foreach (string version in ArcTokenApiVersions)
                {
                    yield return new TokenEndpointCandidate(
                        BuildTokenEndpoint(identityEndpoint, version),
                        true,
                        $"identity-env/{version}");
                }
            }

            foreach (string version in ArcTokenApiVersions)
            {
                yield return new TokenEndpointCandidate(
                    BuildTokenEndpoint("http://localhost:40342/metadata/identity/oauth2/token", version),
                    true,
                    $"arc-local/{version}");
            }

            foreach (string version in VmTokenApiVersions)
            {
                yield return new TokenEndpointCandidate(
                    BuildTokenEndpoint("http://169.254.169.254/metadata/identity/oauth2/token", version),
                    false,
                    $"azure-imds/{version}");
            }
        }

        /// <summary>
        /// Local Arc metadata is tried before the VM link-local address for every version.
        /// </summary>
        private IEnumerable<string> BuildInstanceMetadataCandidates()
        {
            foreach (string version in MetadataApiVersions)
            {
                yield return $"http://localhost:40342/metadata/instance?api-version={version}";
            }

            foreach (string version in MetadataApiVersions)
            {
                yield return $"http://169.254.169.254/metadata/instance?api-version={version}";
            }
        }

        /// <summary>
        /// Sends an unauthenticated request first. If no token comes back and the candidate allows
        /// it, reads the secret-file path from the challenge, checks and reads the file, and
        /// retries once with the secret.
        /// </summary>
        private async Task<TokenAttemptResult> TryGetTokenFromEndpoint(
            TokenEndpointCandidate candidate,
            HttpClient client,
            CancellationToken ct)
        {
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(EndpointAttemptTimeout);
                // Read on every attempt, so a changed environment variable takes effect on the
                // next refresh.
                string? identityHeader = GetIdentityHeaderFromEnvironment();

                using var initialRequest = BuildRequest(candidate.Endpoint, includeMetadataHeader: true, identityHeader: identityHeader);
                using var initialResponse = await client.SendAsync(initialRequest, timeoutCts.Token);

                // A success response whose body is not JSON throws here and is handled by the
                // general catch, which reports the endpoint as not responded.
                string? accessToken = await TryReadAccessToken(initialResponse, timeoutCts.Token);
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    return new TokenAttemptResult(accessToken, true);
                }

                // VM metadata candidates end here: an error status is logged and counts as a
                // response.
                if (!candidate.SupportsChallengeSecret)
                {
                    LogTokenFailure(candidate, initialResponse);
                    return new TokenAttemptResult(null, true);
                }

                if (!TryExtractSecretFilePath(initialResponse, out string? secretFilePath) ||
                    string.IsNullOrWhiteSpace(secretFilePath))
                {
                    LogTokenFailure(candidate, initialResponse);
                    return new TokenAttemptResult(null, true);
                }

                // Resolving the full path folds any '..' segments, so the directory comparison
                // below sees where the file really lies.
                secretFilePath = Path.GetFullPath(secretFilePath);
                // The file must sit directly in SecretFileFolder (case-insensitive on Windows) and
                // end in .key; a file in a subfolder fails the check because its directory name
                // differs.
                if (!string.Equals(Path.GetDirectoryName(secretFilePath), SecretFileFolder,
                        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                    || !secretFilePath.EndsWith(".key", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning(
                        "Token endpoint {Endpoint} requested secret file {SecretFilePath}, which is not a .key file in {SecretFileFolder}.",
                        candidate.Endpoint,
                        secretFilePath,
                        SecretFileFolder);
                    return new TokenAttemptResult(null, true);
                }

                if (!File.Exists(secretFilePath))
                {
                    _logger.LogWarning(
                        "Token endpoint {Endpoint} requested secret file {SecretFilePath}, but the file does not exist.",
                        candidate.Endpoint,
                        secretFilePath);
                    return new TokenAttemptResult(null, true);
                }

                // Checked before reading so an oversized file is never loaded; 4096 bytes is
                // accepted, 4097 is not.
                if (new FileInfo(secretFilePath).Length > MaxSecretFileBytes)
                {
                    _logger.LogWarning(
                        "Token endpoint {Endpoint} requested secret file {SecretFilePath}, which is larger than {MaxBytes} bytes.",
                        candidate.Endpoint,
                        secretFilePath,
                        MaxSecretFileBytes);
                    return new TokenAttemptResult(null, true);
                }

                // Surrounding whitespace and line breaks are removed before the secret is placed
                // in the header.
                string secret = (await File.ReadAllTextAsync(secretFilePath, timeoutCts.Token)).Trim();
                if (string.IsNullOrWhiteSpace(secret))
                {
                    _logger.LogWarning(
                        "Token endpoint {Endpoint} requested secret file {SecretFilePath}, but it was empty.",
                        candidate.Endpoint,
                        secretFilePath);
                    return new TokenAttemptResult(null, true);
                }

                // The identity header is sent again along with the Basic credential.
                using var retryRequest = BuildRequest(candidate.Endpoint, includeMetadataHeader: true, basicSecret: secret, identityHeader: identityHeader);
                using var retryResponse = await client.SendAsync(retryRequest, timeoutCts.Token);
                accessToken = await TryReadAccessToken(retryResponse, timeoutCts.Token);
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    LogTokenFailure(candidate, retryResponse);
                }

                // A failed retry still counts as a response, so IMDS candidates will be skipped
                // after an Arc candidate gets this far.
                return new TokenAttemptResult(accessToken, true);
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex,
                    "Token request to {Endpoint} timed out after {TimeoutSeconds}s.",
                    candidate.Endpoint,
                    EndpointAttemptTimeout.TotalSeconds);
                return new TokenAttemptResult(null, false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error while attempting to retrieve token from: {Endpoint}",
                    candidate.Endpoint);
                return new TokenAttemptResult(null, false);
            }
        }

        /// <summary>
        /// Classification depends on the Source prefixes set in BuildTokenEndpointCandidates;
        /// renaming one there changes the IMDS-skip behaviour.
        /// </summary>
        private static bool IsArcCandidate(TokenEndpointCandidate candidate)
            => candidate.Source.StartsWith("identity-env/", StringComparison.OrdinalIgnoreCase)
               || candidate.Source.StartsWith("arc-local/", StringComparison.OrdinalIgnoreCase);

        private static bool IsImdsCandidate(TokenEndpointCandidate candidate)
            => candidate.Source.StartsWith("azure-imds/", StringComparison.OrdinalIgnoreCase);

        private void LogTokenFailure(TokenEndpointCandidate candidate, HttpResponseMessage response)
        {
            _logger.LogWarning(
                "Token endpoint {Endpoint} ({Source}) returned HTTP {StatusCode}.",
                candidate.Endpoint,
                candidate.Source,
                (int)response.StatusCode);
        }

        /// <summary>
        /// Uses the same eight-second linked timeout as token attempts, and turns every failure
        /// into null so the caller moves to the next endpoint.
        /// </summary>
        private async Task<AzureInstanceMetadata?> FetchInstanceMetadata(
            string endpoint,
            HttpClient client,
            CancellationToken ct = default)
        {
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(EndpointAttemptTimeout);

                using var request = BuildRequest(endpoint, includeMetadataHeader: true);
                using var response = await client.SendAsync(request, timeoutCts.Token);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogDebug(
                        "Instance metadata endpoint {Endpoint} returned HTTP {StatusCode}.",
                        endpoint,
                        (int)response.StatusCode);
                    return null;
                }

                string json = await response.Content.ReadAsStringAsync(timeoutCts.Token);
                // A body holding the JSON literal null also yields null, which the caller treats
                // as a failure.
                return JsonSerializer.Deserialize<AzureInstanceMetadata>(json);
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex,
                    "Instance metadata request to {Endpoint} timed out after {TimeoutSeconds}s.",
                    endpoint,
                    EndpointAttemptTimeout.TotalSeconds);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch metadata from {Endpoint}.", endpoint);
                return null;
            }
        }

        /// <summary>
        /// A blank token or one at or past its adjusted expiry counts as missing.
        /// </summary>
        private static bool TryGetCachedToken(out string? token)
        {
            if (!string.IsNullOrWhiteSpace(CachedToken) && DateTimeOffset.UtcNow < CachedTokenExpiresAtUtc)
            {
                token = CachedToken;
                return true;
            }

            token = null;
            return false;
        }

        /// <summary>
        /// Expiry is exp minus five minutes, e.g. exp 10:30 UTC is cached until 10:25. A token
        /// without a readable exp is cached for five minutes from now. A token already within five
        /// minutes of expiry is returned to the caller, but the next call refreshes it.
        /// </summary>
        private static void CacheToken(string token)
        {
            CachedToken = token;
            CachedTokenExpiresAtUtc = TryGetTokenExpiryUtc(token)?.Subtract(TokenRefreshSkew)
                                     ?? DateTimeOffset.UtcNow.AddMinutes(5);
        }

        /// <summary>
        /// Accepts exp as a JSON integer or as a string of digits. Anything else, or any decoding
        /// error, yields null, including an out-of-range value rejected by FromUnixTimeSeconds.
        /// </summary>
        private static DateTimeOffset? TryGetTokenExpiryUtc(string token)
        {
            try
            {
                var parts = token.Split('.');
                if (parts.Length < 2)
                {
                    return null;
                }

                string payloadBase64 = parts[1].Replace('-', '+').Replace('_', '/');
                byte[] payloadBytes = Convert.FromBase64String(payloadBase64.PadRight(payloadBase64.Length + (4 - payloadBase64.Length % 4) % 4, '='));
                using var payload = JsonDocument.Parse(payloadBytes);

                if (!payload.RootElement.TryGetProperty("exp", out var expElement))
                {
                    return null;
                }

                long expSeconds;
                if (expElement.ValueKind == JsonValueKind.Number && expElement.TryGetInt64(out long numericExp))
                {
                    expSeconds = numericExp;
                }
                else if (expElement.ValueKind == JsonValueKind.String &&
                         long.TryParse(expElement.GetString(), out long parsedExp))
                {
                    expSeconds = parsedExp;
                }
                else
                {
                    return null;
                }

                return DateTimeOffset.FromUnixTimeSeconds(expSeconds);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Headers are added without validation. The secret goes in as the Basic parameter exactly
        /// as read from the file, with no further encoding.
        /// </summary>
        private static HttpRequestMessage BuildRequest(
            string endpoint,
            bool includeMetadataHeader,
            string? basicSecret = null,
            string? identityHeader = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, endpoint);

            if (includeMetadataHeader)
            {
                request.Headers.TryAddWithoutValidation("Metadata", "true");
            }

            if (!string.IsNullOrWhiteSpace(identityHeader))
            {
                request.Headers.TryAddWithoutValidation("X-IDENTITY-HEADER", identityHeader);
            }

            if (!string.IsNullOrWhiteSpace(basicSecret))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basicSecret);
            }

            return request;
        }

        /// <summary>
        /// Any non-success status yields null without reading the body; a success body without
        /// access_token also yields null.
        /// </summary>
        private static async Task<string?> TryReadAccessToken(
            HttpResponseMessage response,
            CancellationToken ct)
        {
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            string json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("access_token", out var tokenElem) ? tokenElem.GetString() : null;
        }

        /// <summary>
        /// Uses only the first WWW-Authenticate value and takes everything after "Basic realm=",
        /// e.g. Basic realm="/var/opt/azcmagent/tokens/abc.key" gives
        /// /var/opt/azcmagent/tokens/abc.key once whitespace and quotes are trimmed.
        /// </summary>
        private static bool TryExtractSecretFilePath(HttpResponseMessage response, out string? secretFilePath)
        {
            secretFilePath = null;
            if (!response.Headers.TryGetValues("WWW-Authenticate", out var authHeaders))
            {
                return false;
            }

            string? authHeader = authHeaders.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(authHeader))
            {
                return false;
            }

            int realmIndex = authHeader.IndexOf("Basic realm=", StringComparison.OrdinalIgnoreCase);
            if (realmIndex < 0)
            {
                return false;
            }

            secretFilePath = authHeader[(realmIndex + "Basic realm=".Length)..].Trim().Trim('"');
            return !string.IsNullOrWhiteSpace(secretFilePath);
        }

        private static string? GetIdentityHeaderFromEnvironment()
        {
            // A blank value means no X-IDENTITY-HEADER is sent.
            string? identityHeader = Environment.GetEnvironmentVariable("IDENTITY_HEADER");
            return string.IsNullOrWhiteSpace(identityHeader) ? null : identityHeader.Trim();
        }

        private static string BuildTokenEndpoint(string baseEndpoint, string apiVersion)
        {
            // Appends with '&' when the base already has a query, e.g. a base without '?' becomes
            // base?resource=...&api-version=2019-11-01, with the resource URI's colons and slashes
            // percent-encoded.
            string separator = baseEndpoint.Contains('?', StringComparison.Ordinal) ? "&" : "?";
            return $"{baseEndpoint}{separator}resource={Uri.EscapeDataString(ResourceUri)}&api-version={Uri.EscapeDataString(apiVersion)}";
        }

        private static string? GetIdentityTokenEndpointFromEnvironment()
        {
            // IMDS_ENDPOINT is consulted only when IDENTITY_ENDPOINT is entirely unset; a
            // whitespace IDENTITY_ENDPOINT returns null below without trying it.
            string? identityEndpoint = Environment.GetEnvironmentVariable("IDENTITY_ENDPOINT")
                ?? Environment.GetEnvironmentVariable("IMDS_ENDPOINT");
            if (string.IsNullOrWhiteSpace(identityEndpoint))
            {
                return null;
            }

            identityEndpoint = identityEndpoint.Trim();
            // Values that are not http or https URLs are ignored, so only the built-in candidates
            // are tried.
            if (!identityEndpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !identityEndpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (identityEndpoint.Contains("/metadata/identity/oauth2/token", StringComparison.OrdinalIgnoreCase))
            {
                return identityEndpoint;
            }

            return identityEndpoint.TrimEnd('/') + "/metadata/identity/oauth2/token";
        }
    }
}
