/*
 * Tests for KsefLinkForQrSigner: each test makes a key and a self-signed certificate, writes them
 * as PEM or DER files into a temporary directory, and calls GenerateKsefUrl through Sign. Sign
 * checks that the link starts with the expected host, context, seller and serial path, then
 * returns the Base64URL signature that follows it. The EC and RSA tests check that signature
 * against the certificate's public key over the same text, and the last test passes the
 * certificate as the key and expects a refusal.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

public class KsefLinkForQrSignerTests : IDisposable
{
    private const string Text = "ksef-test.mf.gov.pl/certificate/Nip/1111111111/2222222222/0000000000001A2B/hash";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, and Dispose
    /// removes it with all its files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() { Directory.Delete(_dir, true); }

    private string Write(string name, string pem)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, pem);
        return path;
    }

    private static X509Certificate2 Certificate(CertificateRequest request, X509SignatureGenerator generator)
    {
        // The serial bytes 0x1A, 0x2B appear in Text as 0000000000001A2B, so changing them means
        // changing Text too.
        return request.Create(request.SubjectName, generator, DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1), new byte[] { 0x1A, 0x2B });
    }

    // Checks the link up to the signature and returns the signature decoded from Base64URL.
    private byte[] Sign(string certPath, string keyPem, string password)
    {
        string link = new KsefLinkForQrSigner().GenerateKsefUrl("ksef-test.mf.gov.pl", "Nip", "1111111111", "2222222222", "hash",
            certPath, Write("key.pem", keyPem), password);
        Assert.StartsWith("https://" + Text + "/", link);
        // Everything after the prefix must be the signature alone, or Base64URL decoding fails.
        return Base64Url.DecodeFromChars(link.Substring(("https://" + Text + "/").Length));
    }

    [Fact]
    public void EcKeyGivesRawSignatureOverLink()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = Certificate(new CertificateRequest("CN=Test", key, HashAlgorithmName.SHA256), X509SignatureGenerator.CreateForECDsa(key));

        byte[] signature = Sign(Write("cert.pem", cert.ExportCertificatePem()), key.ExportECPrivateKeyPem(), null);

        // 64 bytes is 32-byte r plus 32-byte s for P-256 in raw form, which is also the format
        // VerifyData expects by default.
        Assert.Equal(64, signature.Length);
        Assert.True(cert.GetECDsaPublicKey().VerifyData(Encoding.UTF8.GetBytes(Text), signature, HashAlgorithmName.SHA256));
    }

    [Fact]
    public void EncryptedRsaKeyWithDerCertificateGivesPssSignature()
    {
        using var key = RSA.Create(2048);
        using var cert = Certificate(new CertificateRequest("CN=Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
            X509SignatureGenerator.CreateForRSA(key, RSASignaturePadding.Pkcs1));
        string certPath = Path.Combine(_dir, "cert.der");
        File.WriteAllBytes(certPath, cert.RawData);
        string keyPem = key.ExportEncryptedPkcs8PrivateKeyPem("haslo", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000));

        byte[] signature = Sign(certPath, keyPem, "haslo");

        // The certificate was signed with PKCS#1, but the link signature is checked as PSS.
        Assert.True(cert.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(Text), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    [Fact]
    public void CertificateGivenAsKeyIsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string certPem = Certificate(new CertificateRequest("CN=Test", key, HashAlgorithmName.SHA256), X509SignatureGenerator.CreateForECDsa(key)).ExportCertificatePem();

        // Assert.Throws matches only the exact type Exception, not a subclass.
        var error = Assert.Throws<Exception>(() => Sign(Write("cert.pem", certPem), certPem, null));
        Assert.Contains(".key", error.Message);
    }
}
