/*
 * Builds a signed verification URL for an invoice. It reads the certificate's serial number and
 * joins the host, context, seller NIP, serial and invoice hash into a path. It signs that path
 * with a private key from a PEM file and appends the Base64URL signature after it.
 */
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

public class KsefLinkForQrSigner
{
    /// <summary>
    /// Gives PemReader the key password, which it asks for only when the PEM key is encrypted.
    /// </summary>
    private class PasswordFinder : IPasswordFinder
    {
        private readonly string _password;
        public PasswordFinder(string password) { _password = password; }
        public char[] GetPassword() { return _password.ToCharArray(); }
    }

    public string GenerateKsefUrl(string host, string contextType, string contextValue, string sellerNip, string invoiceHash, string certPath, string keyPath, string keyPassword)
    {
        string serial = GetSerialNumberFromCert(certPath);

        string urlPath = host + "/certificate/" + contextType + "/" + contextValue + "/" + sellerNip + "/" + serial + "/" + invoiceHash;

        string signature = SignData(urlPath, keyPath, keyPassword);

        return "https://" + urlPath + "/" + signature;
    }

    private string GetSerialNumberFromCert(string path)
    {
        byte[] certBytes = File.ReadAllBytes(path);
        var parser = new X509CertificateParser();
        X509Certificate cert = parser.ReadCertificate(certBytes);
        // The serial is written as uppercase hex and left-padded to at least 16 characters, so
        // serial 255 becomes "00000000000000FF". Longer serials are kept whole.
        return cert.SerialNumber.ToString(16).ToUpper().PadLeft(16, '0');
    }

    private string SignData(string data, string keyPath, string password)
    {
        using (var keyFileReader = File.OpenText(keyPath))
        {
            var passwordFinder = new PasswordFinder(password);
            var pemReader = new PemReader(keyFileReader, passwordFinder);

            object pemObject = pemReader.ReadObject();
            AsymmetricKeyParameter privateKey;

            // A PEM file can decode to a full key pair or to a lone private key, and both forms
            // are accepted.
            if (pemObject is AsymmetricCipherKeyPair keyPair)
            {
                privateKey = keyPair.Private;
            }
            else if (pemObject is AsymmetricKeyParameter paramKey)
            {
                privateKey = paramKey;
            }
            else
            {
                throw new Exception("Nie rozpoznano formatu klucza prywatnego w pliku .key");
            }

            ISigner signer;
            if (privateKey is ECPrivateKeyParameters)
            {
                // PLAIN-ECDSA gives the raw r‖s bytes instead of a DER sequence.
                signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            }
            else
            {
                // Any key that is not EC takes this RSA-PSS branch with SHA-256 and MGF1.
                signer = SignerUtilities.GetSigner("SHA256withRSAandMGF1");
            }

            signer.Init(true, privateKey);

            var dataBytes = Encoding.UTF8.GetBytes(data);
            signer.BlockUpdate(dataBytes, 0, dataBytes.Length);
            var signatureBytes = signer.GenerateSignature();

            // Zwracamy enkodowane Base64URL podpisanie URL
            return Base64UrlEncode(signatureBytes);
        }
    }

    private string Base64UrlEncode(byte[] input)
    {
        var output = Convert.ToBase64String(input);
        // This makes the Base64 URL-safe, so "ab+/==" becomes "ab-_".
        output = output.Replace("+", "-").Replace("/", "_").TrimEnd('=');
        return output;
    }
}
