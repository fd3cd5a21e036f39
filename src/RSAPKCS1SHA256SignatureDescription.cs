/*
 * Supplies what SignedXml needs for an RSA-SHA256 signature method: a SHA-256 digest plus PKCS#1
 * v1.5 formatter and deformatter over the given key.
 */
using System.Security.Cryptography;

namespace AssinadorNFCeApi.Controllers
{
    // Descrição do algoritmo http://www.w3.org/2001/04/xmldsig-more#rsa-sha256 (chave RSA, digest SHA256, PKCS#1)
    public class RSAPKCS1SHA256SignatureDescription : SignatureDescription
    {
        public RSAPKCS1SHA256SignatureDescription()
        {
            KeyAlgorithm = typeof(RSA).FullName;
            DigestAlgorithm = "SHA256";
        }

        public override HashAlgorithm CreateDigest() => SHA256.Create();

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            var formatter = new RSAPKCS1SignatureFormatter(key);
            // The name "SHA256" set in the constructor must agree with CreateDigest, because the
            // formatter signs a hash that digest has already computed.
            formatter.SetHashAlgorithm(DigestAlgorithm!);
            return formatter;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            var deformatter = new RSAPKCS1SignatureDeformatter(key);
            // Verification uses the same hash name, so a signature made by the formatter above
            // checks out only against that same digest.
            deformatter.SetHashAlgorithm(DigestAlgorithm!);
            return deformatter;
        }
    }
}
