using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelraLia.Shared.Utils.Cert;

public static class RsaKeyHelper
{
	public static RSA GenerateRsaKey(int keySize = 2048)
	{
		var rsa = RSA.Create();
		rsa.KeySize = keySize;
		return rsa;
	}

	public static string ComputeThumbprint(string jwkJson)
	{
		// Extract `e`, `kty`, `n` from the JWK JSON and hash
		using var doc = JsonDocument.Parse(jwkJson);
		var root = doc.RootElement;
		var thumbprintInput = $"{{\"e\":\"{root.GetProperty("e").GetString()}\",\"kty\":\"{root.GetProperty("kty").GetString()}\",\"n\":\"{root.GetProperty("n").GetString()}\"}}";
		var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(thumbprintInput));
		return Base64Url(hash);
	}

	public static string ExportPrivateKeyJson(RSA rsa)
	{
		var p = rsa.ExportParameters(true);
		return JsonSerializer.Serialize(new
		{
			kty = "RSA",
			n = Base64Url(p.Modulus!),
			e = Base64Url(p.Exponent!),
			d = Base64Url(p.D!),
			p = Base64Url(p.P!),
			q = Base64Url(p.Q!),
			dp = Base64Url(p.DP!),
			dq = Base64Url(p.DQ!),
			qi = Base64Url(p.InverseQ!)
		});
	}

	public static RSA ImportFromJwk(string jwkJson)
	{
		var doc = JsonDocument.Parse(jwkJson);
		var root = doc.RootElement;

		var parameters = new RSAParameters
		{
			Modulus = FromBase64Url(root.GetProperty("n").GetString()!),
			Exponent = FromBase64Url(root.GetProperty("e").GetString()!),
			D = FromBase64Url(root.GetProperty("d").GetString()!),
			P = FromBase64Url(root.GetProperty("p").GetString()!),
			Q = FromBase64Url(root.GetProperty("q").GetString()!),
			DP = FromBase64Url(root.GetProperty("dp").GetString()!),
			DQ = FromBase64Url(root.GetProperty("dq").GetString()!),
			InverseQ = FromBase64Url(root.GetProperty("qi").GetString()!)
		};

		var rsa = RSA.Create();
		rsa.ImportParameters(parameters);
		return rsa;
	}

	public static RSA ImportPrivateKeyFromJson(string jwkJson)
	{
		return ImportFromJwk(jwkJson);
	}

	private static string Base64Url(byte[] input)
	{
		return Convert.ToBase64String(input)
			.TrimEnd('=')
			.Replace('+', '-')
			.Replace('/', '_');
	}

	private static byte[] FromBase64Url(string input)
	{
		input = input.Replace('-', '+').Replace('_', '/');
		switch (input.Length % 4)
		{
			case 2: input += "=="; break;
			case 3: input += "="; break;
		}
		return Convert.FromBase64String(input);
	}
}
