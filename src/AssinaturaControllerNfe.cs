/*
 * Signs an NF-e XML document with an XML digital signature and returns the signed XML. The POST
 * action parses the posted XML and finds the NFe and infNFe elements. It loads either an A3
 * certificate from the current user's personal store or an A1 certificate from a PFX file, then
 * builds a CustomSignedXmlNfe so that the "#Id" reference resolves to infNFe. The signature is
 * computed with RSA-SHA1 and SHA1 and appended to NFe. The document is then serialized as UTF-8
 * without a BOM and can also be written to a file.
 */
using System;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using AssinadorNFCeApi.Services;

namespace AssinadorNFCeApi.Controllers
{
    [ApiController]
    [Route("api/AssinaturaNfe")]
    public class AssinaturaControllerNfe : ControllerBase
    {
        /// <summary>
        /// Runs once per process, before the first use of the controller, so the algorithm
        /// registration happens only once.
        /// </summary>
        static AssinaturaControllerNfe()
        {
            // Maps the rsa-sha256 signature URI to the type RSAPKCS1SHA256SignatureDescription in
            // CryptoConfig, which lets SignedXml resolve that URI.
            CryptoConfig.AddAlgorithm(
                typeof(RSAPKCS1SHA256SignatureDescription),
                "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"
            );
        }

        [HttpPost("assinar")]
        public IActionResult AssinarXml([FromBody] XmlRequestNfe request)
        {
            // Declared outside the try so the finally block can dispose it.
            X509Certificate2? cert = null;

            try
            {
                if (request == null || string.IsNullOrEmpty(request.XmlOriginal))
                    return BadRequest(new { Success = false, Error = "Requisição inválida." });

                // Makes code-page encodings available to the Encoding APIs for the rest of the
                // process. This call runs on every request.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                string ns = "http://www.portalfiscal.inf.br/nfe";

                XmlDocument xmlDoc = new XmlDocument
                {
                    PreserveWhitespace = true
                };
                // PreserveWhitespace keeps the text nodes exactly as posted, because the digest is
                // computed over them.
                xmlDoc.LoadXml(request.XmlOriginal);

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                nsmgr.AddNamespace("nfe", ns);

                // GetElementsByTagName matches by qualified name and uses only the first match. If
                // either element is missing, the indexer yields null, and the first member access
                // throws an exception that the catch turns into a 400 response.
                XmlElement nfeNode = (XmlElement)xmlDoc.GetElementsByTagName("NFe")[0]!;
                XmlElement infNFeNode = (XmlElement)xmlDoc.GetElementsByTagName("infNFe")[0]!;

                // Adds a default namespace declaration only when NFe has none, so an existing
                // declaration is left as it is.
                if (!nfeNode.HasAttribute("xmlns"))
                    nfeNode.SetAttribute("xmlns", ns);

                string infNFeId = infNFeNode.GetAttribute("Id");

                // =====================================================================================
                // ASSINATURA DIGITAL XMLDSIG
                // =====================================================================================
                CustomSignedXmlNfe signedXml;

                // A certificadoTipo of 2 selects the A3 path. Every other value, including 0 from
                // an omitted field, takes the A1 file path.
                if (request.certificadoTipo == 2) // A3
                {
                    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    // Matches certificadoA3ID first as a serial number, with validOnly false, so
                    // expired certificates can also match.
                    var certs = store.Certificates.Find(X509FindType.FindBySerialNumber, request.certificadoA3ID, false);
                    if (certs.Count == 0)
                    {
                        // The fallback keeps only certificates valid at the current local time and
                        // then matches certificadoA3ID as a subject-name substring, so a short ID
                        // can match several certificates.
                        var certsPorNome = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false)
                            .Find(X509FindType.FindBySubjectName, request.certificadoA3ID, false);
                        if (certsPorNome.Count > 0) {
                            certs = certsPorNome;
                        }
                        else {
                            return BadRequest(new { Success = false, Error = $"Certificado A3 '{request.certificadoA3ID}' não encontrado." });
                        }
                    }
                    // When several certificates match, the first one in the store's order is used.
                    cert = certs[0];
                }
                else // A1
                {
                    if (!System.IO.File.Exists(request.CaminhoCertificado))
                        return BadRequest(new { Success = false, Error = "Arquivo do certificado A1 não encontrado." });
                        
                    // MachineKeySet places the imported private key in the machine key store
                    // instead of the user profile.
                    cert = new X509Certificate2(
                        request.CaminhoCertificado,
                        request.SenhaCertificado,
                        X509KeyStorageFlags.MachineKeySet
                    );
                }

                if (cert == null)
                    throw new Exception("Certificado não carregado.");

                // Como vamos usar SHA1 e RSA-SHA1, precisamos garantir que o A3 responda.
                if (request.certificadoTipo == 2)
                {
                    // Makes a throwaway SHA1 signature so an unreachable token or card fails here
                    // with a clear message, before the real signing starts.
                    try {
                        RSA rsaTest = cert.GetRSAPrivateKey() ?? throw new Exception("Token A3 não respondeu (chave privada nula).");
                        byte[] dtest = System.Text.Encoding.UTF8.GetBytes("teste");
                        rsaTest.SignData(dtest, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                        Console.WriteLine("[DEBUG] Token A3 OK (acordado)");
                    } catch (Exception exTest) {
                        throw new Exception("Falha ao acessar o certificado A3 (token/cartão). Detalhe: " + exTest.Message);
                    }
                }

                // Passing infNFeNode lets the override of GetIdElement return it for the reference
                // URI. The key falls back from GetRSAPrivateKey to the legacy PrivateKey property
                // and throws if neither gives an RSA key.
                signedXml = new CustomSignedXmlNfe(xmlDoc, infNFeNode)
                {
                    // ESSENCIAL: SEFAZ rejeita ds:KeyInfo serializado por XmlDSigExcC14NTransform
                    // com "Value of 'NFe' is invalid". C14NTransform produz KeyInfo correto.
                    SignedInfo = { CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl },
                    SigningKey = cert.GetRSAPrivateKey()
                        ?? cert.PrivateKey as RSACryptoServiceProvider
                        ?? throw new Exception("Não foi possível acessar a chave privada do certificado (O Token A3 pode estar desconectado).")
                };
                
                // Override para forçar SHA1 e RSA-SHA1 em TODOS os certificados (A1 e A3).
                if (request.certificadoTipo == 2) {
                    signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                } else {
                    signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                }

                // The reference points at "#" plus the infNFe Id. For example, Id "NFe3519..."
                // gives the URI "#NFe3519...".
                var reference = new Reference();
                reference.Uri = "#" + infNFeId;
                // SHA1 em todos
                if (request.certificadoTipo == 2) {
                    reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
                } else {
                    reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
                }

                // Transforms run in the order they are added: the enveloped-signature transform,
                // then inclusive C14N without comments.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform(false));

                signedXml.AddReference(reference);

                // Embeds the certificate in the signature's KeyInfo.
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                signedXml.KeyInfo = keyInfo;

                // Must run after the reference and KeyInfo are set, and before GetXml. The
                // signature is over the document as it stands at this point.
                signedXml.ComputeSignature();


                // Log status para debug
                string dbgVNF = xmlDoc.SelectSingleNode("//nfe:ICMSTot/nfe:vNF", nsmgr)?.InnerText.Trim() ?? "0.00";
                // Logs "0.00" when the XPath finds no vNF under an ICMSTot in the NFe namespace.
                Console.WriteLine("[DEBUG] Assinando NFe ID: " + infNFeId);
                Console.WriteLine("[DEBUG] Ambiente: " + request.Ambiente);
                Console.WriteLine("[DEBUG] Valor Total: " + dbgVNF);

                // Appends the Signature as the last child of NFe, after infNFe. It is imported
                // because GetXml returns an element owned by a different document.
                nfeNode.AppendChild(xmlDoc.ImportNode(signedXml.GetXml(), true));

                // CRITICO: Grava bytes DIRETAMENTE no XmlWriter (sem passar por string ou print options).
                // Isso evita qualquer normalizacao de \r\n, espacos ou charset substituto que o print
                // do framework .NET Core pode aplicar — que invalidaria a assinatura.
                var writerSettings = new System.Xml.XmlWriterSettings
                {
                    OmitXmlDeclaration = false,
                    Encoding = new UTF8Encoding(false), // Sem BOM
                    Indent = false,
                    NewLineHandling = System.Xml.NewLineHandling.None // NAO converter \n para \r\n
                };

                using (var ms = new System.IO.MemoryStream())
                {
                    // Disposing the writer flushes it into the stream. It must be closed before
                    // ms.ToArray, or the bytes may be incomplete.
                    using (var xw = System.Xml.XmlWriter.Create(ms, writerSettings))
                    {
                        xmlDoc.Save(xw);
                    }
                    // No BOM was written, so the string starts directly with the XML declaration.
                    string finalXmlStr = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                    
                    if (!string.IsNullOrEmpty(request.CaminhoArquivoXml))
                    {
                        // The resolved path replaces the request value, so the response reports
                        // the path that was actually written.
                        request.CaminhoArquivoXml = PastaXml.Resolver(request.CaminhoArquivoXml);
                        // Overwrites any existing file, in UTF-8 without a BOM.
                        System.IO.File.WriteAllText(request.CaminhoArquivoXml, finalXmlStr, new UTF8Encoding(false));
                        Console.WriteLine("[DEBUG] Arquivo atualizado em: " + request.CaminhoArquivoXml);
                    }

                    return Ok(new
                    {
                        Success = true,
                        XmlAssinado = finalXmlStr,
                        CaminhoArquivoXml = request.CaminhoArquivoXml
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure, including parse, certificate, token or signing errors, ends as a
                // 400 response carrying only the exception message.
                Console.WriteLine("[ERRO] " + ex.Message);
                return BadRequest(new { Success = false, Error = ex.Message });
            }
            finally
            {
                // Only certificates built from a PFX file are disposed. A certificate taken from
                // the store for type 2 is not disposed here.
                if (request.certificadoTipo != 2) cert?.Dispose();
            }
        }
    }
    
    /// <summary>
    /// SignedXml subclass that resolves a reference Id to a given element: GetIdElement returns the
    /// stored element when its Id attribute equals the requested id, and otherwise uses the default
    /// lookup.
    /// </summary>
    public class CustomSignedXmlNfe : SignedXml
    {
        private readonly XmlElement _element;
        public CustomSignedXmlNfe(XmlDocument doc, XmlElement element) : base(doc)
        {
            _element = element;
        }

        public override XmlElement GetIdElement(XmlDocument doc, string id)
        {
            if (_element.GetAttribute("Id") == id) return _element;
            return base.GetIdElement(doc, id);
        }
    }

    /// <summary>
    /// JSON request body of the NF-e signing action. certificadoTipo 2 uses certificadoA3ID, other
    /// values use CaminhoCertificado and SenhaCertificado, and a non-empty CaminhoArquivoXml causes
    /// the signed XML to be written to disk.
    /// </summary>
    public class XmlRequestNfe
    {
        public int certificadoTipo { get; set; }
        public string XmlOriginal { get; set; } = string.Empty;
        
        // A3
        public string certificadoA3ID { get; set; } = string.Empty;
        
        // A1
        public string CaminhoCertificado { get; set; } = string.Empty;
        public string SenhaCertificado { get; set; } = string.Empty;
        
        // CSC
        public string csc { get; set; } = string.Empty;
        public string idToken { get; set; } = string.Empty;
        
        public string Ambiente { get; set; } = string.Empty;
        public string UrlBaseQRCode { get; set; } = string.Empty;
        public string UrlConsulta { get; set; } = string.Empty;
        
        public string CaminhoArquivoXml { get; set; } = string.Empty;
    }
}
