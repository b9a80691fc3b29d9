using BelraLia.Client.Service.Contracts;
using BelraLia.Client.Service.Helpers;
using BelraLia.Shared.DTO.AutomationTasks;
using BelraLia.Shared.Enums.AutomationTasks;
using BelraLia.Shared.Enums.Scripts;
using BelraLia.Shared.Utils.Cert;

namespace BelraLia.Client.Service.Services;

/// <summary>
/// Installs the latest finalized certificate of a step's template into a certificate store and,
/// when the step names an IIS site, binds it there.
/// </summary>
public class CertificateInstaller : ICertificateInstaller
{
    private readonly ILogger<CertificateInstaller> _logger;
    private readonly IApiRepo _apiRepo;

    public CertificateInstaller(ILogger<CertificateInstaller> logger, IApiRepo apiRepo)
    {
        _logger = logger;
        _apiRepo = apiRepo;
    }

    public async Task<StepExecutionResultDTO> Install(AutomationTaskStepRunDTO step, CancellationToken ct = default)
    {
        var executionOrder = step.AutomationTaskStep?.ExecutionOrder ?? 0;
        var install = step.AutomationTaskStep?.CertificateInstall;
        if (install == null)
        {
            return StepExecutionResultDTO.Failure(step.StepRunId, step.StepId, step.TaskRunId, executionOrder, "Missing certificate install data.");
        }

        try
        {
            var order = await _apiRepo.GetLatestFinalizedOrder(install.TemplateId, ct);
            if (order == null)
            {
                return StepExecutionResultDTO.Failure(step.StepRunId, step.StepId, step.TaskRunId, executionOrder,
                    $"No finalized certificate order for template {install.TemplateId}.");
            }

            var result = new StepExecutionResultDTO(step.StepRunId, step.StepId, step.TaskRunId, executionOrder, JobState.Running)
            {
                StepType = AutomationStepType.CertificateInstall
            };

            var (pfxBytes, pfxPassword) = CertificateHelper.GeneratePfxBytes(
                order.CertificatePem,
                order.PrivateKeyPem,
                CertificateHelper.GetSubjectName(order.CertificatePem));
            // .NET can set a friendly name only on Windows, so the BelraLia suffix is applied there
            // alone.
            CertificateHelper.InstallToStore(
                pfxBytes,
                pfxPassword,
                install.StorePath,
                install.Overwrite,
                install.Exportable,
                applyBelraLiaSuffix: OperatingSystem.IsWindows(),
                cleanupOldCertificates: install.CleanupOldCertificates);

            using var cert = CertificateHelper.LoadCertificateFromPem(order.CertificatePem, order.PrivateKeyPem);
            result.AddOutput($"Certificate {cert.Thumbprint} installed into {install.StorePath}.");

            if (!string.IsNullOrWhiteSpace(install.SiteName)
                && !await IISBindingHelperNative.UpdateBindingAsync(
                    install.SiteName,
                    install.Port,
                    install.Hostname,
                    cert,
                    install.Overwrite,
                    install.SniEnabled,
                    _logger,
                    result.AddOutput,
                    ct))
            {
                result.Status = JobState.Failed;
                result.AddError($"The IIS binding of site '{install.SiteName}' was not updated.");
                return result;
            }

            result.Status = JobState.Succeeded;
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Certificate install for template {TemplateId} failed.", install.TemplateId);
            return StepExecutionResultDTO.Failure(step.StepRunId, step.StepId, step.TaskRunId, executionOrder,
                $"Certificate install for template {install.TemplateId} failed: {ex.Message}");
        }
    }
}
