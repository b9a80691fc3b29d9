/*
 * Declares the authentication calls the client uses: getting a token, reading a tenant id from a
 * token string, and fetching instance metadata.
 */
using BelraLia.Client.Service.Models;
using System.Threading;
using System.Threading.Tasks;

namespace BelraLia.Client.Service.Contracts;

public interface IApiAuthService
{
    public Task<string> GetArcToken(CancellationToken ct = default);
    public string GetTenantIdFromToken(string token);
    public Task<AzureInstanceMetadata> GetAzureInstanceMetadata(CancellationToken ct = default);
}
