using BelraLia.Shared.Enums.Cert;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace BelraLia.Shared.Utils.Cert;

public static class JwsHelper
{
	public static string CreateJws(RSA privateKey, string url, object payload, string nonce, string kid = null, JsonElement? jwk = null)
	{
		var header = new Dictionary<string, object>
		{
			["alg"] = "RS256",
			["nonce"] = nonce,
			["url"] = url
		};

		if (!string.IsNullOrEmpty(kid))
		{
			header["kid"] = kid;
		}
		else if (jwk.HasValue)
		{
			header["jwk"] = jwk.Value;
		}

		var protectedHeader = JsonSerializer.Serialize(header, new JsonSerializerOptions
		{
			PropertyNamingPolicy = null,
			WriteIndented = false
		});

		string payloadJson = JsonSerializer.Serialize(payload, new JsonSerializerOptions
		{
			PropertyNamingPolicy = null,
			WriteIndented = false
		});

		string headerEncoded = Base64Url(System.Text.Encoding.UTF8.GetBytes(protectedHeader));
		string payloadEncoded = Base64Url(System.Text.Encoding.UTF8.GetBytes(payloadJson));

		string signingInput = $"{headerEncoded}.{payloadEncoded}";
		string signature = Base64Url(Sign(privateKey, System.Text.Encoding.UTF8.GetBytes(signingInput)));

		return JsonSerializer.Serialize(new
		{
			payload = payloadEncoded,
			@protected = headerEncoded,
			signature
		}, new JsonSerializerOptions
		{
			PropertyNamingPolicy = null,
			WriteIndented = false
		});
	}

	private static byte[] Sign(RSA key, byte[] data)
	{
		return key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
	}

	private static string Base64Url(byte[] input)
	{
		return Convert.ToBase64String(input)
			.TrimEnd('=')
			.Replace('+', '-')
			.Replace('/', '_');
	}
	public static JsonElement ExportPublicJwk(RSA rsa)
	{
		var parameters = rsa.ExportParameters(false); // public key only

		var jwkJson = JsonSerializer.Serialize(new Dictionary<string, string>
		{
			["kty"] = "RSA",
			["n"] = Base64Url(parameters.Modulus),
			["e"] = Base64Url(parameters.Exponent)
		});

		using var doc = JsonDocument.Parse(jwkJson);
		return doc.RootElement.Clone(); // must detach from doc before it's disposed
	}
}
