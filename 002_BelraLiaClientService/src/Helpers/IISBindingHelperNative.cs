/*
 * Creates or updates an HTTPS binding on an IIS site through the Microsoft.Web.Administration API
 * rather than an external script. After the platform and certificate checks, the work runs on a
 * thread-pool task. It finds the site by name and looks for an HTTPS binding on all addresses with
 * the given port and hostname. Depending on the overwrite flag, it then refuses, rewrites or adds
 * that binding. One CommitChanges call writes the edits, and failures are logged, sent to the
 * callback and returned as false.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Microsoft.Web.Administration;

namespace BelraLia.Client.Service.Helpers
{
    public static class IISBindingHelperNative
    {
        /// <summary>
        /// The certificate check logs the problem and then throws ArgumentException to the caller.
        /// The cancellation token only goes to Task.Run, so it can stop the work from starting but
        /// is not checked once the work runs.
        /// </summary>
        public static async Task<bool> UpdateBindingAsync(
            string siteName,
            int port,
            string hostname,
            X509Certificate2 cert,
            bool overwrite,
            bool sniEnabled,
            ILogger logger,
            Action<string>? logCallback = null,
            CancellationToken ct = default)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                logger.LogWarning("Skipping IIS binding update: not running on Windows.");
                logCallback?.Invoke("Skipping IIS binding update: not running on Windows.");
                return false;
            }

            if (cert == null || string.IsNullOrWhiteSpace(cert.Thumbprint))
            {
                logger.LogError("Certificate or thumbprint was null or empty.");
                logCallback?.Invoke("Certificate or thumbprint was null or empty.");
                throw new ArgumentException("Certificate or thumbprint was null or empty.", nameof(cert));
            }

            return await Task.Run(() =>
            {
                try
                {
                    // ServerManager edits stay in memory until CommitChanges, so any return or
                    // exception before that call leaves the IIS configuration as it was.
                    using var serverManager = new ServerManager();
                    // Site names match case-insensitively, and the first match is used.
                    var site = serverManager.Sites.FirstOrDefault(s => s.Name.Equals(siteName, StringComparison.OrdinalIgnoreCase));
                    if (site == null)
                    {
                        var error = $"IIS site '{siteName}' not found.";
                        logger.LogError(error);
                        logCallback?.Invoke(error);
                        return false;
                    }

                    logCallback?.Invoke($"Found IIS site: {siteName}");

                    var bindingInfo = $"*:{port}:{hostname ?? string.Empty}";
                    logCallback?.Invoke($"Checking for existing HTTPS binding '{bindingInfo}'...");

                    var existingBinding = site.Bindings.FirstOrDefault(b =>
                        b.Protocol.Equals("https", StringComparison.OrdinalIgnoreCase) &&
                        b.BindingInformation.Equals(bindingInfo, StringComparison.OrdinalIgnoreCase));

                    if (existingBinding != null)
                    {
                        if (!overwrite)
                        {
                            var msg = $"Binding '{bindingInfo}' already exists and overwrite is disabled.";
                            logger.LogWarning(msg);
                            logCallback?.Invoke(msg);
                            return false;
                        }

                        logCallback?.Invoke("Binding already exists. Updating certificate and SNI...");
                        // The certificate is referenced by its hash in the store named My.
                        // SslFlags are replaced outright: enabling SNI sets the flags to Sni
                        // alone, and disabling it clears them to None.
                        existingBinding.CertificateHash = cert.GetCertHash();
                        existingBinding.CertificateStoreName = "My";

                        if (sniEnabled)
                        {
                            existingBinding.SslFlags = SslFlags.Sni;
                            logCallback?.Invoke("SNI enabled for binding.");
                        }
                        else
                        {
                            existingBinding.SslFlags = SslFlags.None;
                            logCallback?.Invoke("SNI disabled for binding.");
                        }

                        logCallback?.Invoke("Updated existing binding with certificate thumbprint: " + cert.Thumbprint);
                    }
                    else
                    {
                        logCallback?.Invoke("No existing binding found. Creating new HTTPS binding...");

                        // This Add overload takes the certificate hash and store name; the
                        // protocol is then set to https explicitly.
                        var newBinding = site.Bindings.Add(bindingInfo, cert.GetCertHash(), "My");
                        newBinding.Protocol = "https";

                        if (sniEnabled)
                        {
                            newBinding.SslFlags = SslFlags.Sni;
                            logCallback?.Invoke("SNI enabled for new binding.");
                        }
                        else
                        {
                            newBinding.SslFlags = SslFlags.None;
                            logCallback?.Invoke("SNI disabled for new binding.");
                        }

                        logCallback?.Invoke("Created new binding with certificate thumbprint: " + cert.Thumbprint);
                    }

                    logCallback?.Invoke("Committing IIS configuration changes...");
                    serverManager.CommitChanges();

                    var success = $"IIS binding updated successfully for '{bindingInfo}' (Thumbprint: {cert.Thumbprint}, SNI: {sniEnabled})";
                    logger.LogInformation(success);
                    logCallback?.Invoke(success);

                    return true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    var msg = "Access denied updating IIS binding. Ensure the service account has IIS administration rights: " + ex.Message;
                    logger.LogError(ex, msg);
                    logCallback?.Invoke(msg);
                    return false;
                }
                catch (COMException ex)
                {
                    var msg = $"IIS COM error: {ex.Message} (HRESULT: 0x{ex.HResult:X8})";
                    logger.LogError(ex, msg);
                    logCallback?.Invoke(msg);
                    return false;
                }
                catch (Exception ex)
                {
                    var msg = "Error updating IIS binding: " + ex.Message;
                    logger.LogError(ex, msg);
                    logCallback?.Invoke(msg);
                    return false;
                }
            }, ct);
        }
    }
}
