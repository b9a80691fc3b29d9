/*
 * Declares a cancellable asynchronous collector that gathers system information and returns it as
 * a model.
 */
using BelraLia.Client.Service.Models;
using System.Threading;
using System.Threading.Tasks;

namespace BelraLia.Client.Service.Contracts;

public interface IScannerService
{
    Task<SystemInfoModel> CollectSystemInfoAsync(CancellationToken ct = default);
}
