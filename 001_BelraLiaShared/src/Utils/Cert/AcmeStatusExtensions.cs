using BelraLia.Shared.Enums.Cert;

namespace BelraLia.Shared.Utils.Cert;

public static class AcmeStatusExtensions
{
	public static AcmeEntityStatus ToEnum(this string value) => value?.ToLowerInvariant() switch
	{
		"pending" => AcmeEntityStatus.Pending,
		"processing" => AcmeEntityStatus.Processing,
		"valid" => AcmeEntityStatus.Valid,
		"invalid" => AcmeEntityStatus.Invalid,
		"ready" => AcmeEntityStatus.Ready,
		"deactivated" => AcmeEntityStatus.Deactivated,
		"expired" => AcmeEntityStatus.Expired,
		"revoked" => AcmeEntityStatus.Revoked,
		_ => AcmeEntityStatus.Unknown
	};

	public static bool IsInProgress(this AcmeEntityStatus status) =>
		status == AcmeEntityStatus.Pending ||
		status == AcmeEntityStatus.Processing ||
		status == AcmeEntityStatus.Ready;
}
