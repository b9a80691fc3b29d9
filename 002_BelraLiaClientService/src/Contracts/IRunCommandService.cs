/*
 * Declares one cancellable asynchronous operation that checks for and executes run commands.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BelraLia.Client.Service.Contracts;

public interface IRunCommandService
{
    Task CheckAndExecuteRunCommands(CancellationToken ct = default);
}
