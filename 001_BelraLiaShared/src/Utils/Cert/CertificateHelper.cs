using BelraLia.Shared.Enums.Cert;
using BelraLia.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
namespace BelraLia.Shared.Utils.Cert;

public static class CertificateHelper
{
	private static string BrandingTag = $"[{ProductInfo.ProductName}]";
	public static string Base64UrlEncode(byte[] data)
	{
		return Convert.ToBase64String(data)
			.TrimEnd('=')
			.Replace('+', '-')
			.Replace('/', '_');
	}

	public static byte[] ConvertPemToDer(string pem)
	{
		// Remove any PEM header/footer and line breaks
		var lines = pem.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
		var base64Data = string.Join("", lines.Where(line => !line.StartsWith("-----BEGIN") && !line.StartsWith("-----END")));
		return Convert.FromBase64String(base64Data);
	}

	public static byte[] ConvertPemBlockToDer(string pem, CertEnums.CertPemBlockType blockType)
	{
		string displayName = blockType switch
		{
			CertEnums.CertPemBlockType.Certificate => "CERTIFICATE",
			CertEnums.CertPemBlockType.PrivateKey => "PRIVATE KEY",
			CertEnums.CertPemBlockType.CertificateRequest => "CERTIFICATE REQUEST",
			_ => throw new NotSupportedException($"Unsupported PEM block type: {blockType}")
		};

		var header = $"-----BEGIN {displayName}-----";
        var footer = $"-----END {displayName}-----";

        var headerIndex = pem.IndexOf(header, StringComparison.Ordinal);
		var footerIndex = pem.IndexOf(footer, StringComparison.Ordinal);

		if (headerIndex == -1 || footerIndex == -1)
			throw new ArgumentException($"PEM block not found: {displayName}");

		var start = headerIndex + header.Length;
		var length = footerIndex - start;
		var base64 = pem.Substring(start, length)
						.Replace("\r", "")
						.Replace("\n", "")
						.Trim();

		return Convert.FromBase64String(base64);
	}

	/// <summary>
	/// Generates a CSR (PEM format) and outputs both the PEM string and the private key.
	/// Supports RSA and ECDSA key types with configurable key size/curve.
	/// </summary>
	public static string GenerateCsrPem(
		string commonName,
		IEnumerable<string> sanDomains,
		CertEnums.CsrKeyType keyType,
		out AsymmetricAlgorithm privateKey)
	{
		AsymmetricAlgorithm key = keyType switch
		{
			CertEnums.CsrKeyType.Rsa2048 => RSA.Create(2048),
			CertEnums.CsrKeyType.Rsa3072 => RSA.Create(3072),
			CertEnums.CsrKeyType.Rsa4096 => RSA.Create(4096),
			CertEnums.CsrKeyType.EcdsaP256 => ECDsa.Create(ECCurve.NamedCurves.nistP256),
			CertEnums.CsrKeyType.EcdsaP384 => ECDsa.Create(ECCurve.NamedCurves.nistP384),
			CertEnums.CsrKeyType.EcdsaP521 => ECDsa.Create(ECCurve.NamedCurves.nistP521),
			_ => throw new NotSupportedException($"Unsupported key type: {keyType}")
		};

		privateKey = key;

		var subjectName = new X500DistinguishedName($"CN={commonName}");

		CertificateRequest req;
		if (key is RSA rsa)
		{
			req = new CertificateRequest(subjectName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}
		else if (key is ECDsa ecdsa)
		{
			req = new CertificateRequest(subjectName, ecdsa, HashAlgorithmName.SHA256);
		}
		else
		{
			throw new InvalidOperationException("Unsupported key type for certificate request");
		}

		// Add SAN extension
		var sanBuilder = new SubjectAlternativeNameBuilder();
		sanBuilder.AddDnsName(commonName);
		foreach (var domain in sanDomains.Distinct().Where(d => d != commonName))
			sanBuilder.AddDnsName(domain);

		req.CertificateExtensions.Add(sanBuilder.Build());

		// Basic constraints and key usage
		req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
		req.CertificateExtensions.Add(new X509KeyUsageExtension(
			X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
		req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
			new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)); // serverAuth

		// DER -> PEM
		var derBytes = req.CreateSigningRequest();
		var csrPem = PemEncoding.Write("CERTIFICATE REQUEST", derBytes);
		return new string(csrPem);
	}

	/// <summary>
	/// Loads a certificate from certificate and private key PEM files.
	/// </summary>
	/// <param name="certPem">The certificate PEM content.</param>
	/// <param name="keyPem">The private key PEM content.</param>
	/// <param name="pfxPassword">The password for the PFX (optional).</param>
	/// <returns>An X509Certificate2 instance with the private key.</returns>
	public static X509Certificate2 LoadCertificateFromPem(string certPem, string keyPem, string pfxPassword = null)
	{
		if (string.IsNullOrWhiteSpace(certPem))
			throw new ArgumentException("Certificate PEM is required.", nameof(certPem));
		if (string.IsNullOrWhiteSpace(keyPem))
			throw new ArgumentException("Private key PEM is required.", nameof(keyPem));

		// Load certificate from PEM
		var cert = new X509Certificate2(ConvertPemBlockToDer(certPem, CertEnums.CertPemBlockType.Certificate));

		// Load private key from PEM
		using var key = RSA.Create();
		key.ImportFromPem(keyPem.ToCharArray());

		// Attach private key to cert
		return cert.CopyWithPrivateKey(key);
	}

	public static (byte[] PfxBytes, string Password) GeneratePfxBytes(string pemCert, string pemKey, string subjectName, string pfxPassword = null)
	{
		// Load cert from PEM bytes (after removing header/footer)
		var cert = new X509Certificate2(ConvertPemBlockToDer(pemCert, CertEnums.CertPemBlockType.Certificate));


		using var rsa = RSA.Create();
		rsa.ImportFromPem(pemKey.ToCharArray());

		var certWithKey = cert.CopyWithPrivateKey(rsa);
		return (certWithKey.Export(X509ContentType.Pfx, pfxPassword), pfxPassword);
	}

	/// <summary>
	/// Gets the thumbprint of a certificate from a PEM string.
	/// </summary>
	/// <param name="pem">The PEM-encoded certificate.</param>
	/// <returns>The thumbprint of the certificate or "N/A" if the PEM is invalid or null/whitespace.</returns>
	public static string GetThumbprint(string pem)
	{
		if (string.IsNullOrWhiteSpace(pem))
			return "N/A";

		var cert = new X509Certificate2(Encoding.UTF8.GetBytes(pem));
		return cert.Thumbprint;
	}

	/// <summary>
	/// Extracts the subject name (CN) from a PEM-encoded certificate.
	/// </summary>
	/// <param name="pem">The PEM-encoded certificate.</param>
	/// <returns>The subject name (CN) or null if invalid.</returns>
	public static string GetSubjectName(string pem)
	{
		if (string.IsNullOrWhiteSpace(pem))
			return null;

		try
		{
			var cert = new X509Certificate2(Encoding.UTF8.GetBytes(pem));
			return cert.Subject;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Gets just the Common Name (CN) from a PEM-encoded certificate.
	/// </summary>
	/// <param name="pem">The PEM-encoded certificate.</param>
	/// <returns>The Common Name (CN) from the certificate subject or null if invalid.</returns>
	public static string GetCommonName(string pem)
	{
		if (string.IsNullOrWhiteSpace(pem))
			return null;

		try
		{
			var cert = new X509Certificate2(Encoding.UTF8.GetBytes(pem));
			
			// Extract CN from subject
			var cnPart = cert.Subject.Split(',')
				.FirstOrDefault(part => part.Trim().StartsWith("CN=", StringComparison.OrdinalIgnoreCase));
			
			return cnPart?.Substring(3).Trim(); // Remove "CN=" prefix and trim whitespace
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Gets the expiration date of a PEM-encoded certificate.
	/// </summary>
	/// <param name="pem">The PEM-encoded certificate.</param>
	/// <returns>The expiration DateTime or null if invalid or empty.</returns>
	public static DateTime? GetExpiration(string pem)
	{
		if (string.IsNullOrWhiteSpace(pem))
			return null;

		var cert = new X509Certificate2(Encoding.UTF8.GetBytes(pem));
		return cert.NotAfter;
	}
	public static void InstallToStore(
	byte[] pfxBytes,
	string pfxPassword,
	string storePath,
	bool overwrite,
	bool exportable,
	string friendlyName = null,
	bool applyBelraLiaSuffix = true,
	bool cleanupOldCertificates = false)
	{
		X509KeyStorageFlags flags = X509KeyStorageFlags.PersistKeySet |
									 (exportable ? X509KeyStorageFlags.Exportable : X509KeyStorageFlags.DefaultKeySet);

		var cert = new X509Certificate2(pfxBytes, pfxPassword, flags);

		if (applyBelraLiaSuffix)
		{
			string baseName = GetFriendlyName(cert, friendlyName);
			string expiration = cert.NotAfter.ToString("yyyy-MM-dd");
			cert.FriendlyName = $"{baseName} | {expiration}";
		}
		else if (!string.IsNullOrWhiteSpace(friendlyName))
		{
			cert.FriendlyName = friendlyName;
		}

		StoreName storeName = StoreName.My;
		StoreLocation location = StoreLocation.LocalMachine;

		if (!string.IsNullOrWhiteSpace(storePath))
		{
			var parts = storePath.Split("\\", StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 2 &&
				Enum.TryParse(parts[0], true, out StoreLocation parsedLocation) &&
				Enum.TryParse(parts[1], true, out StoreName parsedStoreName))
			{
				location = parsedLocation;
				storeName = parsedStoreName;
			}
		}

		using (var store = new X509Store(storeName, location))
		{
			store.Open(OpenFlags.ReadWrite);

			// Remove any existing certs with the same thumbprint
			if (overwrite)
			{
				foreach (X509Certificate2 existing in store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false))
				{
					store.Remove(existing);
				}
			}

			if (cleanupOldCertificates)
			{
				// List all managed certs other than the one being installed
				var managedCandidates = store.Certificates
					.OfType<X509Certificate2>()
					.Where(c => !string.Equals(c.Thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase))
					.Where(c => CertificateHelper.IsBelraLiaManaged(c))
					.ToList();

				foreach (var old in managedCandidates)
				{
					try
					{
						store.Remove(old);
					}
					catch (Exception ex)
					{
						Console.WriteLine($"Failed to remove stale certificate {old.Thumbprint}: {ex.Message}");
					}
				}
			}

			store.Add(cert);
		}
	}

	/// <summary>
	/// Gets the friendly name of a certificate.
	/// </summary>
	/// <param name="cert">The certificate to get the friendly name from.</param>
	/// <param name="overrideFriendlyName">Optional override for the friendly name.</param>
	/// <returns>The friendly name of the certificate.</returns>
	public static string GetFriendlyName(X509Certificate2 cert, string overrideFriendlyName = null)
	{
		if (!string.IsNullOrWhiteSpace(overrideFriendlyName))
			return overrideFriendlyName;

		return cert.GetNameInfo(X509NameType.DnsName, false) + " " + BrandingTag;
	}

	/// <summary>
	/// Gets the primary domain (first DNS Name) from the certificate's Subject Alternative Names (SAN).
	/// </summary>
	/// <param name="pem">The PEM-encoded certificate.</param>
	/// <returns>The first DNS SAN found, or null if not found.</returns>
	public static string GetPrimaryDomain(string pem)
	{
		if (string.IsNullOrWhiteSpace(pem))
			return null;

		try
		{
			var cert = new X509Certificate2(Encoding.UTF8.GetBytes(pem));

			// OID for Subject Alternative Name is 2.5.29.17
			const string SanOid = "2.5.29.17";

			foreach (var extension in cert.Extensions)
			{
				if (extension?.Oid?.Value == SanOid)
				{
					var sanData = extension.RawData;
					var asnEncoded = new AsnEncodedData(extension.Oid, sanData);
					var sanText = asnEncoded.Format(true);

					// Parse for DNS Name= entries
					var dnsNameLine = sanText
						.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
						.FirstOrDefault(line => line.Trim().StartsWith("DNS Name=", StringComparison.OrdinalIgnoreCase));

					if (!string.IsNullOrWhiteSpace(dnsNameLine))
					{
						const string prefix = "DNS Name=";
						return dnsNameLine.Substring(prefix.Length).Trim();
					}
				}
			}

			return GetCommonName(pem); // Fallback to CN subject
		}
		catch
		{
			return null;
		}
	}

	public static bool IsBelraLiaManaged(X509Certificate2 cert)
	{
		if (string.IsNullOrWhiteSpace(cert.FriendlyName)) return false;

		// Expected format: "MyCert [Product] | 2026-06-23" OR "MyCert [Product]"
		int separator = cert.FriendlyName.IndexOf('|');
		string namePart = separator > 0 ? cert.FriendlyName.Substring(0, separator).Trim() : cert.FriendlyName;

		return namePart.EndsWith(BrandingTag, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Detects the certificate type/source based on the certificate's issuer and other properties.
	/// </summary>
	/// <param name="pem">The PEM-encoded certificate.</param>
	/// <returns>A string indicating the certificate type (e.g., "Let's Encrypt", "Self-Signed", "ZeroSSL", etc.).</returns>
	public static string GetCertificateType(string pem)
	{
		if (string.IsNullOrWhiteSpace(pem))
			return null;

		try
		{
			var cert = new X509Certificate2(Encoding.UTF8.GetBytes(pem));
			
			// Check if self-signed first
			if (cert.Subject.Equals(cert.Issuer, StringComparison.OrdinalIgnoreCase))
				return "Self-Signed";

			var issuer = cert.Issuer.ToLowerInvariant();

			// Let's Encrypt detection
			if (issuer.Contains("let's encrypt") || issuer.Contains("r3") || issuer.Contains("e1") || issuer.Contains("isrg root"))
				return "Let's Encrypt";

			// ZeroSSL detection
			if (issuer.Contains("zerossl") || issuer.Contains("sectigo"))
				return "ZeroSSL";

			// Buypass detection
			if (issuer.Contains("buypass"))
				return "Buypass";

			// Google Trust Services
			if (issuer.Contains("google trust services") || issuer.Contains("gts ca"))
				return "Google Trust Services";

			// DigiCert detection
			if (issuer.Contains("digicert"))
				return "DigiCert";

			// Sectigo (formerly Comodo) detection
			if (issuer.Contains("comodo") || issuer.Contains("sectigo"))
				return "Sectigo";

			// GlobalSign detection
			if (issuer.Contains("globalsign"))
				return "GlobalSign";

			// Entrust detection
			if (issuer.Contains("entrust"))
				return "Entrust";

			// Microsoft CA detection
			if (issuer.Contains("microsoft"))
				return "Microsoft";

			// Internal CA detection (common patterns)
			if (issuer.Contains("ca") || issuer.Contains("certificate authority"))
				return "Enterprise CA";

			return "Unknown CA";
		}
		catch
		{
			return "Unknown";
		}
	}

	/// <summary>
	/// Gets the issuer name from a PEM-encoded certificate.
	/// </summary>
	/// <param name="pem">The PEM-encoded certificate.</param>
	/// <returns>The issuer name or null if invalid.</returns>
	public static string GetIssuerName(string pem)
	{
		if (string.IsNullOrWhiteSpace(pem))
			return null;

		try
		{
			var cert = new X509Certificate2(Encoding.UTF8.GetBytes(pem));
			return cert.Issuer;
		}
		catch
		{
			return null;
		}
	}
}
