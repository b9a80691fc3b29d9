/*
 * Declares a single cancellable asynchronous ping operation with no return value.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BelraLia.Client.Service.Contracts;

public interface IPingService
{
    public Task Ping(CancellationToken ct = default);
}
