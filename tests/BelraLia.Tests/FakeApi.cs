using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BelraLia.Client.Service.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelraLia.Tests;

/// <summary>
/// Answers the client's HTTP in-process: the identity endpoint with its secret-file challenge, the
/// instance metadata, and the API routes that a test adds, each behind a bearer token it issued.
/// </summary>
public sealed class FakeApi : HttpMessageHandler, IHttpClientFactory
{
    public const string ResourceId = "/subscriptions/s1/resourceGroups/rg/providers/Microsoft.HybridCompute/machines/test-host";
    public const string TenantId = "5b2d7c4e-1f3a-4b6d-8e9f-0a1b2c3d4e5f";
    private const string Secret = "test-secret";
    private static readonly string SecretFile = Path.Combine(Directory.CreateDirectory("/var/opt/azcmagent/tokens").FullName, $"belralia-test-{Guid.NewGuid():N}.key");
    // The client caches tokens in a static field, so a token from any fake is honoured.
    private static readonly ConcurrentDictionary<string, bool> IssuedTokens = new();

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    static FakeApi() => File.WriteAllText(SecretFile, Secret);

    /// <summary>Four minutes: inside the client's refresh margin, so such a token is not cached.</summary>
    public TimeSpan TokenLifetime { get; init; } = TimeSpan.FromMinutes(4);
    public string ChallengeFile { get; init; } = SecretFile;
    public Dictionary<string, Func<string?, HttpResponseMessage>> Routes { get; } = new();
    public ConcurrentQueue<(string Method, string PathAndQuery, string? Body, string? Authorization)> Requests { get; } = new();

    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    public (ApiAuthService Auth, ApiRepo Repo) CreateClientParts()
    {
        var auth = new ApiAuthService(this, NullLogger<ApiAuthService>.Instance);
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ApiUrl"] = "http://127.0.0.1:5080/" })
            .Build();
        return (auth, new ApiRepo(this, NullLogger<ApiRepo>.Instance, configuration, auth));
    }

    public static HttpResponseMessage JsonResponse(object? value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value, Json), Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content == null ? null : await request.Content.ReadAsStringAsync(ct);
        var authorization = request.Headers.Authorization?.ToString();
        var path = request.RequestUri!.AbsolutePath;
        Requests.Enqueue((request.Method.Method, request.RequestUri.PathAndQuery, body, authorization));

        if (path == "/metadata/identity/oauth2/token")
        {
            if (authorization != $"Basic {Secret}")
            {
                var challenge = new HttpResponseMessage(HttpStatusCode.Unauthorized);
                challenge.Headers.TryAddWithoutValidation("WWW-Authenticate", $"Basic realm={ChallengeFile}");
                return challenge;
            }
            return JsonResponse(new { access_token = IssueToken() });
        }

        if (path == "/metadata/instance")
            return JsonResponse(new { compute = new { name = "test-host", resourceId = ResourceId } });

        var isDownload = path.StartsWith("/downloads/");
        if (!isDownload && (authorization == null || !authorization.StartsWith("Bearer ") || !IssuedTokens.ContainsKey(authorization[7..])))
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);

        return Routes.TryGetValue($"{request.Method} {path}", out var route)
            ? route(body)
            : new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    private string IssueToken()
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { tid = TenantId, exp = DateTimeOffset.UtcNow.Add(TokenLifetime).ToUnixTimeSeconds() });
        var token = $"eyJhbGciOiJub25lIn0.{Convert.ToBase64String(payload).TrimEnd('=').Replace('+', '-').Replace('/', '_')}.{Guid.NewGuid():N}";
        IssuedTokens[token] = true;
        return token;
    }

    /// <summary>A self-signed RSA certificate and its key, both PEM.</summary>
    public static (string CertificatePem, string KeyPem, X509Certificate2 Certificate) CreateCertificate(string dnsName)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN={dnsName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(dnsName);
        request.CertificateExtensions.Add(san.Build());
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return (certificate.ExportCertificatePem(), rsa.ExportPkcs8PrivateKeyPem(), certificate);
    }

    public static void RemoveFromStore(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        foreach (var certificate in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false))
            store.Remove(certificate);
    }

    public static bool IsInStore(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count == 1;
    }
}
