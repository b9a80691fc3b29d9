/*
 * Declares one cancellable asynchronous operation that updates the installed software.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BelraLia.Client.Service.Contracts;

public interface IUpdateService
{
    public Task UpdateSoftware(CancellationToken ct = default);
}
