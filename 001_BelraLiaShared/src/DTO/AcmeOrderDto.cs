namespace BelraLia.Shared.DTO.Cert;

public class AcmeOrderDto
{
	public string CertificatePem { get; set; } = string.Empty;
	public string PrivateKeyPem { get; set; } = string.Empty;
}
