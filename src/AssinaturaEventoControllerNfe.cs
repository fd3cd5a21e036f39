/*
 * Signs the infEvento element of an NF-e event XML with an enveloped XML-DSig RSA-SHA1 signature
 * and returns the signed XML as JSON. The request body carries the XML plus either a PFX path and
 * password or an identifier for a certificate in the current user's personal store. The
 * certificate is loaded, its RSA private key signs a reference to the infEvento Id, and the
 * Signature element is appended next to infEvento. Any failure is returned as a 400 response with
 * sucesso false.
 */
using Microsoft.AspNetCore.Mvc;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace AssinadorNFCeApi.Controllers
{
    [ApiController]
    [Route("api/AssinaturaEventoNfe")]
    public class AssinaturaEventoControllerNfe : ControllerBase
    {
        [HttpPost("assinarEventoNFe")]
        public IActionResult AssinarEventoXml([FromBody] XmlRequestEventoNfe request)
        {
            // Declared outside the try block so that the finally block can dispose it.
            X509Certificate2? certificado = null;

            try
            {
                if (string.IsNullOrEmpty(request.XmlOriginal))
                {
                    return BadRequest(new
                    {
                        sucesso = false,
                        mensagem = "XML original não fornecido."
                    });
                }

                var doc = new XmlDocument();
                // Whitespace must be kept as received, because the digest covers the exact text of
                // the signed element.
                doc.PreserveWhitespace = true;
                doc.LoadXml(request.XmlOriginal);

                var infEventoNode = doc.GetElementsByTagName("infEvento");
                if (infEventoNode.Count == 0)
                    return BadRequest(new
                    {
                        sucesso = false,
                        mensagem = "Tag <infEvento> não encontrada no XML."
                    });

                // Only the first infEvento is signed, and any later ones are ignored.
                var eventoElement = (XmlElement)infEventoNode[0]!;
                string? id = eventoElement.GetAttribute("Id");

                if (string.IsNullOrEmpty(id))
                    return BadRequest(new
                    {
                        sucesso = false,
                        mensagem = "Atributo 'Id' da tag <infEvento> está vazio."
                    });

                // A value of 2 selects the store lookup, and any other value, including the
                // default 0, loads a PFX file.
                if (request.certificadoTipo == 2)
                {
                    certificado = CarregarCertificadoA3(request.certificadoA3ID);
                }
                else
                {
                    certificado = CarregarCertificadoA1(request.CaminhoCertificado, request.SenhaCertificado);
                }

                var signedXml = new SignedXml(doc);
                signedXml.SigningKey = certificado.GetRSAPrivateKey();

                var reference = new Reference();
                // The reference points at the element by its Id, so an Id of "ABC" gives "#ABC".
                reference.Uri = "#" + id;
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                // The signed content is canonicalized with inclusive C14N, without comments.
                reference.AddTransform(new XmlDsigC14NTransform(false));

                // RSA-SHA1 and a SHA-1 digest are set explicitly rather than left to the library
                // defaults.
                signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
                reference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";

                signedXml.AddReference(reference);

                var keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                signedXml.KeyInfo = keyInfo;

                signedXml.ComputeSignature();
                // ImportNode is required because GetXml returns an element owned by another
                // document, and the signature becomes the last child of infEvento's parent.
                eventoElement.ParentNode!.AppendChild(doc.ImportNode(signedXml.GetXml(), true));

                return Ok(new
                {
                    sucesso = true,
                    XmlAssinado = doc.OuterXml
                });
            }
            catch (Exception ex)
            {
                // Errors such as bad XML, a missing file, a wrong password or no matching
                // certificate all end up here.
                return BadRequest(new
                {
                    sucesso = false,
                    mensagem = "Erro na assinatura: " + ex.Message
                });
            }
            finally
            {
                // Only certificates loaded from a PFX file are disposed, and a certificate taken
                // from the store is left as is.
                if (request.certificadoTipo != 2)
                    certificado?.Dispose();
            }
        }

        private X509Certificate2 CarregarCertificadoA1(string path, string senha)
        {
            if (!System.IO.File.Exists(path))
                throw new Exception("Arquivo PFX não encontrado.");

            // MachineKeySet places the imported private key in the machine key store rather than
            // the user profile.
            return new X509Certificate2(
                path,
                senha,
                X509KeyStorageFlags.MachineKeySet
            );
        }

        private X509Certificate2 CarregarCertificadoA3(string subjectOrSerial)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            var certs = store.Certificates
                .Find(X509FindType.FindBySerialNumber, subjectOrSerial, false);

            // Se não achou pelo serial, tenta pelo subject
            if (certs.Count == 0)
                certs = store.Certificates.Find(X509FindType.FindBySubjectName, subjectOrSerial, false);

            if (certs.Count == 0)
                throw new Exception("Certificado A3 não localizado no repositório pessoal.");

            // When several certificates match, the first one is used.
            return certs[0];
        }    

    }

    public class XmlRequestEventoNfe
    {
        public string XmlOriginal { get; set; } = string.Empty;
        public int certificadoTipo { get; set; }
        public string CaminhoCertificado { get; set; } = string.Empty;
        public string SenhaCertificado { get; set; } = string.Empty;
        public string certificadoA3ID { get; set; } = string.Empty;

    }
}
