/*
 * Signs an NFC-e event XML document with RSA-SHA1 and SHA1. The action finds the first infEvento
 * element and requires it to have an Id. It loads the certificate through one of two private
 * loaders, one for an A3 certificate in the store and one for an A1 PFX file, and references
 * "#Id". It appends the Signature after infEvento under the same parent and returns the whole
 * document as a string.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace AssinadorNFCeApi.Controllers
{
    [ApiController]
    [Route("api/AssinaturaEventoNfce")]
    public class AssinaturaEventoControllerNfce : ControllerBase
    {
        
        [HttpPost("assinarEventoNFce")]
        public IActionResult AssinarEventoXml([FromBody] XmlRequestEventoNfce request)
        {
            X509Certificate2? cert = null;

            try
            {
                // A missing XML returns a 400 before any certificate is loaded, so cert is still
                // null in the finally block.
                if (string.IsNullOrEmpty(request.XmlOriginal))
                    return BadRequest(new { Success = false, Error = "XML original não fornecido." });

                XmlDocument xmlDoc = new XmlDocument
                {
                    PreserveWhitespace = true
                };
                xmlDoc.LoadXml(request.XmlOriginal);

                // Only the first infEvento is signed, matched by qualified name.
                XmlNodeList eventNodes = xmlDoc.GetElementsByTagName("infEvento");
                if (eventNodes.Count == 0) return BadRequest(new { Success = false, Error = "Tag <infEvento> não encontrada no XML." });

                XmlElement eventNode = (XmlElement)eventNodes[0]!;
                string eventId = eventNode.GetAttribute("Id");
                if (string.IsNullOrEmpty(eventId))
                    return BadRequest(new { Success = false, Error = "Atributo 'Id' da tag <infEvento> está vazio." });

                // The loaders throw rather than return null, so a missing certificate is reported
                // through the catch block.
                cert = request.certificadoTipo == 2
                    ? CarregarCertificadoA3(request.certificadoA3ID)
                    : CarregarCertificadoA1(request.CaminhoCertificado, request.SenhaCertificado);

                // GetRSAPrivateKey returns null for a non-RSA key or an inaccessible key. In that
                // case ComputeSignature throws, and the catch returns a 400.
                SignedXml signedXml = new SignedXml(xmlDoc)
                {
                    SigningKey = cert.GetRSAPrivateKey()
                };

                // The plain SignedXml resolves "#Id" through its default Id-attribute lookup.
                var reference = new Reference { Uri = "#" + eventId };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform(false));

                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                reference.DigestMethod = SignedXml.XmlDsigSHA1Url;

                signedXml.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                signedXml.KeyInfo = keyInfo;

                signedXml.ComputeSignature();

                // Places the Signature as a sibling that follows infEvento, under its parent.
                eventNode.ParentNode!.AppendChild(xmlDoc.ImportNode(signedXml.GetXml(), true));

                // OuterXml serializes the DOM as a string with no explicit encoding settings.
                return Ok(new { Success = true, xmlAssinado = xmlDoc.OuterXml });
            }
            catch (Exception ex)
            {
                return BadRequest(new { Success = false, Error = $"Erro na assinatura: {ex.Message}" });
            }
            finally
            {
                // Disposes only certificates loaded from a PFX file.
                if (request.certificadoTipo != 2) cert?.Dispose();
            }
        }

        /// <summary>
        /// Builds the certificate from the PFX file and password, keeping the private key in the
        /// machine key store.
        /// </summary>
        private X509Certificate2 CarregarCertificadoA1(string path, string senha)
        {
            if (!System.IO.File.Exists(path))
                throw new Exception("Arquivo PFX não encontrado.");

            return new X509Certificate2(
                path,
                senha,
                X509KeyStorageFlags.MachineKeySet
            );
        }

        /// <summary>
        /// Tries a serial-number match first, then a subject-name substring match. Unlike the NF-e
        /// action, the fallback does not filter by validity period.
        /// </summary>
        private X509Certificate2 CarregarCertificadoA3(string subjectOrSerial)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var certs = store.Certificates.Find(X509FindType.FindBySerialNumber, subjectOrSerial, false);
            if (certs.Count == 0)
                certs = store.Certificates.Find(X509FindType.FindBySubjectName, subjectOrSerial, false);

            if (certs.Count == 0)
                throw new Exception("Certificado A3 não localizado no repositório pessoal.");

            return certs[0];
        }
    }
    
    public class XmlRequestEventoNfce
    {
        /// <summary>
        /// Any value other than 2 is handled as A1 by the action.
        /// </summary>
        public int certificadoTipo { get; set; } // 1 = A1; 2 = A3
        public string XmlOriginal { get; set; } = string.Empty;
        public string CaminhoCertificado { get; set; } = string.Empty;
        public string SenhaCertificado { get; set; } = string.Empty;   // Só Usado Quando A1
        public string certificadoA3ID { get; set; } = string.Empty;    // Só Usado Quando A3
    }
}
