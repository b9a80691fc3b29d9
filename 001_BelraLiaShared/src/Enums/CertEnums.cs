namespace BelraLia.Shared.Enums.Cert;

public enum AcmeEntityStatus
{
	Unknown,
	Pending,
	Processing,
	Valid,
	Invalid,
	Ready,
	Deactivated,
	Expired,
	Revoked
}

public static class CertEnums
{
	public enum CertPemBlockType
	{
		Certificate,
		PrivateKey,
		CertificateRequest
	}

	public enum CsrKeyType
	{
		Rsa2048,
		Rsa3072,
		Rsa4096,
		EcdsaP256,
		EcdsaP384,
		EcdsaP521
	}
}
