using BelraLia.Client.Service.Contracts;

namespace BelraLia.Client.Service.Services;

public class PingService : IPingService
{
    private readonly ILogger<PingService> _logger;
    private readonly IApiRepo _apiRepo;
    private readonly IApiAuthService _apiAuthService;

    public PingService(ILogger<PingService> logger, IApiRepo apiRepo, IApiAuthService apiAuthService)
    {
        _logger = logger;
        _apiRepo = apiRepo;
        _apiAuthService = apiAuthService;
    }

    public async Task Ping(CancellationToken ct = default)
    {
        var metadata = await _apiAuthService.GetAzureInstanceMetadata(ct);
        var resourceId = metadata?.Compute?.ResourceId;

        var success = await _apiRepo.Ping(resourceId, ct);
        _logger.LogInformation("Ping for resource {ResourceId} {Outcome}.", resourceId, success ? "succeeded" : "failed");
    }
}
