/*
 * Declares one parameterless entry point that checks for and executes automation steps.
 */
using System.Threading.Tasks;

namespace BelraLia.Client.Service.Contracts;

public interface IAutomationStepService
{
    public Task CheckAndExecuteAutomationSteps();
}
