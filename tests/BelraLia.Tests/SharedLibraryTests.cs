using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BelraLia.Shared;
using BelraLia.Shared.Enums.Cert;
using BelraLia.Shared.Utils;
using BelraLia.Shared.Utils.Cert;

namespace BelraLia.Tests;

public class CertificateHelperTests
{
    [Theory]
    [InlineData(CertEnums.CsrKeyType.Rsa2048, typeof(RSA))]
    [InlineData(CertEnums.CsrKeyType.EcdsaP384, typeof(ECDsa))]
    public void GenerateCsrPem_SignsARequestForTheNamesWithTheKeyType(CertEnums.CsrKeyType keyType, Type keyKind)
    {
        var pem = CertificateHelper.GenerateCsrPem("a.test", ["b.test", "a.test"], keyType, out var key);

        Assert.IsAssignableFrom(keyKind, key);
        var request = CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        Assert.Equal("CN=a.test", request.SubjectName.Name);
        var san = Assert.Single(request.CertificateExtensions, e => e.Oid?.Value == "2.5.29.17");
        Assert.Equal(["a.test", "b.test"], new X509SubjectAlternativeNameExtension(san.RawData).EnumerateDnsNames());
    }

    [Fact]
    public void PemHelpers_ReadTheCertificateAndPairItWithItsKey()
    {
        var (certPem, keyPem, cert) = FakeApi.CreateCertificate("shop.test");

        Assert.Equal(cert.RawData, CertificateHelper.ConvertPemToDer(certPem));
        Assert.Equal(cert.RawData, CertificateHelper.ConvertPemBlockToDer(keyPem + certPem, CertEnums.CertPemBlockType.Certificate));
        Assert.Throws<ArgumentException>(() => CertificateHelper.ConvertPemBlockToDer(certPem, CertEnums.CertPemBlockType.PrivateKey));

        var (pfx, password) = CertificateHelper.GeneratePfxBytes(certPem, keyPem, "CN=shop.test");
        using var fromPfx = X509CertificateLoader.LoadPkcs12(pfx, password);
        Assert.True(fromPfx.HasPrivateKey);
        using var withKey = CertificateHelper.LoadCertificateFromPem(certPem, keyPem);
        Assert.True(withKey.HasPrivateKey);
        Assert.Throws<ArgumentException>(() => CertificateHelper.LoadCertificateFromPem(certPem, " "));

        Assert.Equal(cert.Thumbprint, CertificateHelper.GetThumbprint(certPem));
        Assert.Equal("N/A", CertificateHelper.GetThumbprint(""));
        Assert.Equal("CN=shop.test", CertificateHelper.GetSubjectName(certPem));
        Assert.Equal("shop.test", CertificateHelper.GetCommonName(certPem));
        Assert.Equal("shop.test", CertificateHelper.GetPrimaryDomain(certPem));
        Assert.Equal(cert.NotAfter, CertificateHelper.GetExpiration(certPem));
        Assert.Equal("CN=shop.test", CertificateHelper.GetIssuerName(certPem));
        Assert.Equal("Self-Signed", CertificateHelper.GetCertificateType(certPem));
        Assert.Null(CertificateHelper.GetSubjectName("not a certificate"));
        Assert.Equal("Unknown", CertificateHelper.GetCertificateType("not a certificate"));
        Assert.Equal("shop.test [BelraLia]", CertificateHelper.GetFriendlyName(cert));
        Assert.False(CertificateHelper.IsBelraLiaManaged(cert));
    }

    [Fact]
    public void GetCertificateType_NamesTheIssuingAuthority()
    {
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=ZeroSSL RSA Domain Secure Site CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        using var leafKey = RSA.Create(2048);
        var leafRequest = new CertificateRequest("CN=leaf.test", leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var leaf = leafRequest.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10), [1, 2, 3]);

        Assert.Equal("ZeroSSL", CertificateHelper.GetCertificateType(leaf.ExportCertificatePem()));
        Assert.Equal("leaf.test", CertificateHelper.GetPrimaryDomain(leaf.ExportCertificatePem()));
    }

    [Fact]
    public void InstallToStore_AddsTheCertificateWithItsKeyToTheNamedStore()
    {
        var (certPem, keyPem, cert) = FakeApi.CreateCertificate("install.test");
        var (pfx, password) = CertificateHelper.GeneratePfxBytes(certPem, keyPem, "CN=install.test");
        try
        {
            CertificateHelper.InstallToStore(pfx, password, @"CurrentUser\My", overwrite: true, exportable: true, applyBelraLiaSuffix: false);
            CertificateHelper.InstallToStore(pfx, password, @"CurrentUser\My", overwrite: true, exportable: true, applyBelraLiaSuffix: false);

            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var installed = Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false));
            Assert.True(installed.HasPrivateKey);
        }
        finally
        {
            FakeApi.RemoveFromStore(cert.Thumbprint);
        }
    }
}

public class AcmeSigningTests
{
    [Fact]
    public void CreateJws_SignsHeaderAndPayloadVerifiablyWithTheExportedJwk()
    {
        using var key = RsaKeyHelper.GenerateRsaKey();
        var jwk = JwsHelper.ExportPublicJwk(key);

        var jws = JsonDocument.Parse(JwsHelper.CreateJws(key, "https://acme.test/new-order", new { identifiers = new[] { "a.test" } }, "nonce-1", jwk: jwk)).RootElement;

        var protectedPart = jws.GetProperty("protected").GetString()!;
        var payloadPart = jws.GetProperty("payload").GetString()!;
        var header = JsonDocument.Parse(FromBase64Url(protectedPart)).RootElement;
        Assert.Equal("RS256", header.GetProperty("alg").GetString());
        Assert.Equal("nonce-1", header.GetProperty("nonce").GetString());
        Assert.Equal("https://acme.test/new-order", header.GetProperty("url").GetString());
        Assert.False(header.TryGetProperty("kid", out _));
        Assert.Equal("{\"identifiers\":[\"a.test\"]}", Encoding.UTF8.GetString(FromBase64Url(payloadPart)));

        using var verifier = RSA.Create(new RSAParameters
        {
            Modulus = FromBase64Url(header.GetProperty("jwk").GetProperty("n").GetString()!),
            Exponent = FromBase64Url(header.GetProperty("jwk").GetProperty("e").GetString()!)
        });
        Assert.True(verifier.VerifyData(Encoding.ASCII.GetBytes($"{protectedPart}.{payloadPart}"),
            FromBase64Url(jws.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        var withKid = JsonDocument.Parse(JwsHelper.CreateJws(key, "u", new { }, "n", kid: "https://acme.test/acct/1", jwk: jwk)).RootElement;
        var kidHeader = JsonDocument.Parse(FromBase64Url(withKid.GetProperty("protected").GetString()!)).RootElement;
        Assert.Equal("https://acme.test/acct/1", kidHeader.GetProperty("kid").GetString());
        Assert.False(kidHeader.TryGetProperty("jwk", out _));
    }

    [Fact]
    public void RsaKeyHelper_RoundTripsThePrivateJwkAndComputesTheRfc7638Thumbprint()
    {
        using var key = RsaKeyHelper.GenerateRsaKey(3072);
        using var imported = RsaKeyHelper.ImportPrivateKeyFromJson(RsaKeyHelper.ExportPrivateKeyJson(key));
        Assert.Equal(3072, imported.KeySize);
        var data = Encoding.UTF8.GetBytes("order");
        Assert.True(key.VerifyData(data, imported.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        // The example key of RFC 7638, section 3.1, and its thumbprint.
        const string rfcJwk = "{\"kty\":\"RSA\",\"n\":\"0vx7agoebGcQSuuPiLJXZptN9nndrQmbXEps2aiAFbWhM78LhWx4cbbfAAtVT86zwu1RK7aPFFxuhDR1L6tSoc_BJECPebWKRXjBZCiFV4n3oknjhMstn64tZ_2W-5JsGY4Hc5n9yBXArwl93lqt7_RN5w6Cf0h4QyQ5v-65YGjQR0_FDW2QvzqY368QQMicAtaSqzs8KJZgnYb9c7d0zgdAZHzu6qMQvRL5hajrn1n91CbOpbISD08qNLyrdkt-bFTWhAI4vMQFh6WeZu0fM4lFd2NcRwr3XPksINHaQ-G_xBniIqbw0Ls1jF44-csFCur-kEgU8awapJzKnqDKgw\",\"e\":\"AQAB\",\"alg\":\"RS256\",\"kid\":\"2011-04-29\"}";
        Assert.Equal("NzbLsXh8uDCcd-6MNwXF4W_7noWXFZAfHkxZsRGC9Xs", RsaKeyHelper.ComputeThumbprint(rfcJwk));
    }

    [Fact]
    public void AcmeStatus_MapsServerStatusesIgnoringCaseAndTellsWhichAreInProgress()
    {
        Assert.Equal(AcmeEntityStatus.Valid, "VALID".ToEnum());
        Assert.Equal(AcmeEntityStatus.Deactivated, "deactivated".ToEnum());
        Assert.Equal(AcmeEntityStatus.Unknown, "gone".ToEnum());
        Assert.Equal(AcmeEntityStatus.Unknown, ((string)null!).ToEnum());
        Assert.True("ready".ToEnum().IsInProgress());
        Assert.True(AcmeEntityStatus.Processing.IsInProgress());
        Assert.False(AcmeEntityStatus.Valid.IsInProgress());
        Assert.False(AcmeEntityStatus.Invalid.IsInProgress());
    }

    private static byte[] FromBase64Url(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}

public class EncryptionAndScheduleTests
{
    [Fact]
    public void EncryptionHelper_DecryptsWhatItEncrypted()
    {
        const string secret = "Kennwort: Grüße, 密码 ✓";

        var cipher = EncryptionHelper.Encrypt(secret);

        Assert.NotEqual(secret, cipher);
        Assert.Equal(secret, EncryptionHelper.Decrypt(cipher));
        Assert.Equal(string.Empty, EncryptionHelper.Encrypt(""));
        Assert.Equal(string.Empty, EncryptionHelper.Decrypt(""));
    }

    [Fact]
    public void QuartzCron_PresetsAreSixFieldQuartzExpressions()
    {
        var presets = typeof(QuartzCron).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Select(p => (string)p.GetValue(null)!)
            .ToList();

        Assert.NotEmpty(presets);
        Assert.All(presets, preset =>
        {
            var fields = preset.Split(' ');
            Assert.Equal(6, fields.Length);
            // Quartz wants exactly one of day-of-month and day-of-week left open with '?'.
            Assert.True(fields[3] == "?" ^ fields[5] == "?");
        });
    }
}
