/*
 * Signs an NFC-e XML sent in a POST body and appends its QR-code block. The flow is: load the XML,
 * find the infNFe element and its Id, then get an RSA key from the user's certificate store (type
 * 2) or from a file with a password. Next it computes an enveloped XML-DSig signature over infNFe
 * and builds the QR-code query string with a SHA-1 hash of the access key, environment, token and
 * CSC. Finally it appends infNFeSupl and the Signature to infNFe's parent, optionally writes the
 * result to disk, and returns it as JSON. CustomSignedXml resolves the signature reference to the
 * infNFe element, and XmlRequest carries all inputs.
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
    /// <summary>
    /// The route resolves to api/Assinatura, so the action below is reached with POST
    /// api/Assinatura/assinar.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class AssinaturaController : ControllerBase
    {
        /// <summary>
        /// Runs once, before the first use of the controller type, and maps the rsa-sha256 URI to
        /// RSAPKCS1SHA256SignatureDescription so that SignedXml can resolve that URI process-wide.
        /// </summary>
        static AssinaturaController()
        {
            CryptoConfig.AddAlgorithm(
                typeof(RSAPKCS1SHA256SignatureDescription),
                "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"
            );
        }

        /// <summary>
        /// Every failure, including exceptions thrown inside, comes back as 400 with Success false
        /// and a message, and success comes back as 200 with the signed XML and QR data.
        /// </summary>
        [HttpPost("assinar")]
        public IActionResult AssinarXml([FromBody] XmlRequest request)
        {
            // Declared outside the try so the finally block can dispose it whichever path is
            // taken.
            X509Certificate2? cert = null;

            try
            {
                // A null body or empty XML is rejected before any parsing or certificate access.
                if (request == null || string.IsNullOrEmpty(request.XmlOriginal))
                    return BadRequest(new { Success = false, Error = "Requisição inválida." });

                // Garante que o encoding 'IBM437' e 'windows-1252' (usados em XMLs fiscais antigos) sejam encontrados
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                string ns = "http://www.portalfiscal.inf.br/nfe";

                // =====================================================================================
                // 1. CARREGAR XML E RESOLVER DADOS
                // =====================================================================================
                XmlDocument xmlDoc = new XmlDocument
                {
                    PreserveWhitespace = true
                };
                
                // PreserveWhitespace keeps the text exactly as sent, which matters because the
                // digest is computed over infNFe's content. Malformed XML throws here and ends up
                // as a 400.
                xmlDoc.LoadXml(request.XmlOriginal);

                // XPath needs an explicit prefix to match elements in a default namespace, so the
                // queries below use nfe: for NF-e elements.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                nsmgr.AddNamespace("nfe", ns);
                nsmgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

                // Matches by tag name in any namespace and takes the first match. If there is
                // none, the node is null and GetAttribute throws, which the catch turns into a
                // 400.
                XmlElement infNFeNode = (XmlElement)xmlDoc.GetElementsByTagName("infNFe")[0]!;
                string infNFeId = infNFeNode.GetAttribute("Id");
                // Replace removes every "NFe" substring, not only the prefix; for example, Id
                // "NFe123" gives "123".
                string cNF_chave_base = infNFeId.Replace("NFe", ""); // Chave sem o prefixo para o QR Code

                // =====================================================================================
                // 2. ASSINATURA DIGITAL XMLDSIG
                // =====================================================================================
                SignedXml signedXml;

                // Only the value 2 selects the certificate store, and any other value falls
                // through to the file-based branch.
                if (request.certificadoTipo == 2) // A3
                {
                    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    // Tenta buscar por SerialNumber ou pelo Nome do Certificado
                    var certs = store.Certificates.Find(X509FindType.FindBySerialNumber, request.certificadoA3ID, false);
                    // The serial-number lookup is tried first. When it finds nothing, the fallback
                    // keeps only currently valid certificates and then matches the same text
                    // against subject names, and the first match is used.
                    if (certs.Count == 0)
                    {
                        var certsPorNome = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false)
                            .Find(X509FindType.FindBySubjectName, request.certificadoA3ID, false);
                        if (certsPorNome.Count > 0) {
                            certs = certsPorNome;
                        }
                        else {
                            return BadRequest(new { Success = false, Error = $"Certificado A3 '{request.certificadoA3ID}' não localizado por Serial ou Nome." });
                        }
                    }
                    cert = certs[0];
                }
                else // A1
                {
                    // An empty path also fails this check, so the A1 branch never reaches the
                    // constructor without an existing file.
                    if (!System.IO.File.Exists(request.CaminhoCertificado))
                        return BadRequest(new { Success = false, Error = "Arquivo do certificado A1 não encontrado." });
                        
                    // MachineKeySet puts the imported private key in the machine key store instead
                    // of the user profile, and a wrong password throws here.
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
                    // A throwaway SHA-1 signature forces the token or card to respond now, for
                    // example with a PIN prompt, so that an access problem surfaces with a clear
                    // message before signing.
                    try {
                        RSA rsaTest = cert.GetRSAPrivateKey() ?? throw new Exception("Token A3 não respondeu (chave privada nula).");
                        byte[] dtest = System.Text.Encoding.UTF8.GetBytes("teste");
                        rsaTest.SignData(dtest, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                        Console.WriteLine("[DEBUG] Token A3 OK (acordado)");
                    } catch (Exception exTest) {
                        throw new Exception("Falha ao acessar o certificado A3 (token/cartão). Detalhe: " + exTest.Message);
                    }
                }

                // CustomSignedXml is used so that the "#Id" reference resolves straight to
                // infNFeNode.
                signedXml = new CustomSignedXml(xmlDoc, infNFeNode)
                {
                    SigningKey = cert.GetRSAPrivateKey() ?? throw new Exception("Não foi possível acessar a chave privada do certificado (O Token A3 pode estar desconectado).")
                };
                
                // Override para forçar SHA1 e RSA-SHA1 em TODOS os certificados (A1 e A3).
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                // The reference points at infNFe by its Id. The enveloped transform excludes the
                // Signature element from its own digest, and C14N without comments canonicalizes
                // the content before hashing.
                var reference = new Reference { Uri = "#" + infNFeId };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform(false));
                
                // The SHA-1 digest matches the RSA-SHA1 signature method set just above.
                reference.DigestMethod = SignedXml.XmlDsigSHA1Url;

                signedXml.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                // Embedding the certificate lets a verifier take the public key from the Signature
                // itself.
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                signedXml.KeyInfo = keyInfo;

                // Calcula a assinatura
                signedXml.ComputeSignature();

                // Captura o Node da Signature gerada
                XmlElement signatureNode = signedXml.GetXml();
                
                // =====================================================================================
                // 3. GERAÇÃO DO QR CODE (v2.00 - Antes de anexar ao XML)
                // =====================================================================================
                
                string cscOriginal = request.csc.Trim();

                // A missing token becomes "000001". Padding and then parsing strip leading zeros,
                // so "12" becomes "000012" and then "12", and non-numeric text throws a
                // FormatException that ends up as a 400.
                string cscIdToken = string.IsNullOrWhiteSpace(request.idToken) ? "000001" : request.idToken.Trim();
                cscIdToken = cscIdToken.PadLeft(6, '0'); 
                string idToken = int.Parse(cscIdToken).ToString();
                
                string tpVer = "2"; // NT 2014.001 v2.00
                
                // Only "1" or "2" are accepted. The choice sets both the hashed tpAmb field and
                // the consultation URL used in urlFinalDebug.
                string tpAmbStr = request.Ambiente.Trim();
                string urlFinalQRCode = "";
                
                if (tpAmbStr == "1") {
                    urlFinalQRCode = "https://www.nfce.fazenda.sp.gov.br/NFCeConsultaPublica/Paginas/ConsultaQRCode.aspx";
                } else if (tpAmbStr == "2") {
                    urlFinalQRCode = "https://www.homologacao.nfce.fazenda.sp.gov.br/NFCeConsultaPublica/Paginas/ConsultaQRCode.aspx";
                } else {
                    throw new Exception("Ambiente inválido. Deve ser 1 (Produção) ou 2 (Homologação).");
                }
                
                // Extrai dados para montagem da query ou para consulta manual (Querystring):
                string cpfCnpjDest = xmlDoc.SelectSingleNode("//nfe:dest/nfe:CPF", nsmgr)?.InnerText.Trim() 
                                  ?? xmlDoc.SelectSingleNode("//nfe:dest/nfe:CNPJ", nsmgr)?.InnerText.Trim() ?? "";
                
                // When the value has a hyphen and is longer than 6 characters, its last 6
                // characters are dropped, so "…T10:00:00-03:00" becomes "…T10:00:00".
                string dhEmiStr = xmlDoc.SelectSingleNode("//nfe:ide/nfe:dhEmi", nsmgr)?.InnerText.Trim() ?? "";
                // Remove o fuso horário da data de emissão
                if (dhEmiStr.Contains("-") && dhEmiStr.Length > 6) {
                    dhEmiStr = dhEmiStr.Substring(0, dhEmiStr.Length - 6);
                }
                
                // Falls back to "0.00" when the total is absent.
                string vNF = xmlDoc.SelectSingleNode("//nfe:ICMSTot/nfe:vNF", nsmgr)?.InnerText.Trim() ?? "0.00";

                // Concatena tudo SEM o cHashQRCode
                string qrCodeBaseStr = $"{cNF_chave_base}|{tpVer}|{tpAmbStr}|{idToken}{cscOriginal}";
                
                // REMOVE TODOS OS ESPAÇOS (incluindo o do final) e TAMBÉM QUEBRAS DE LINHA
                qrCodeBaseStr = System.Text.RegularExpressions.Regex.Replace(qrCodeBaseStr, @"\s+", "");
                // The hashed string joins key, version and environment with pipes, then puts the
                // token and CSC side by side with no separator. With key "K", token "1" and CSC
                // "ABC" it is "K|2|1|1ABC", and spaces inside the CSC are removed as well.
                qrCodeBaseStr = qrCodeBaseStr.Trim();
                
                // Calcula o SHA1 da string montada
                string cHashQRCode;
                
                // Both branches produce the same 40-character uppercase hex SHA-1.
                if (request.certificadoTipo == 2) {
                    cHashQRCode = GerarHashSHA1(qrCodeBaseStr);
                } else {
                    cHashQRCode = GerarHashSHA1(qrCodeBaseStr);
                }
                
                // The published string carries the token and hash but never the CSC. Its base
                // comes from the caller's UrlBaseQRCode, while the debug URL uses the fixed
                // environment address.
                string qrCodeFinalStr = $"{request.UrlBaseQRCode}?p={cNF_chave_base}|{tpVer}|{tpAmbStr}|{idToken}|{cHashQRCode}";
                string urlFinalDebug = $"{urlFinalQRCode}?p={cNF_chave_base}|{tpVer}|{tpAmbStr}|{idToken}|{cHashQRCode}";
                
                // These values go only to the console.
                Console.WriteLine("[DEBUG] Versao         : " + tpVer);
                Console.WriteLine("[DEBUG] Ambiente       : " + tpAmbStr);
                Console.WriteLine("[DEBUG] CPF            : " + cpfCnpjDest);
                Console.WriteLine("[DEBUG] dhEmi          : " + dhEmiStr);
                Console.WriteLine("[DEBUG] vNF            : " + vNF);
                Console.WriteLine("[DEBUG] URL QR-Code    : " + urlFinalDebug);

                // =====================================================================================
                // 5. ESCREVER AS TAGS NO FIM DO XML FINAL
                // =====================================================================================
                
                XmlElement nodeNfeSupl = xmlDoc.CreateElement("infNFeSupl", ns);
                
                // Both child elements are created in the NF-e namespace so they serialize without
                // a separate xmlns.
                XmlElement nodeQrCode = xmlDoc.CreateElement("qrCode", ns);
                nodeQrCode.InnerText = qrCodeFinalStr;
                
                XmlElement nodeUrlChave = xmlDoc.CreateElement("urlChave", ns);
                nodeUrlChave.InnerText = request.UrlConsulta;
                
                // qrCode must precede urlChave inside infNFeSupl.
                nodeNfeSupl.AppendChild(nodeQrCode);
                nodeNfeSupl.AppendChild(nodeUrlChave);
                
                // infNFeSupl deve ser inserido IMEDIATAMENTE DEPOIS fechar o </infNFe>
                // Portanto, o appendChild será no <NFe> (infNFeNode.ParentNode)
                infNFeNode.ParentNode!.AppendChild(nodeNfeSupl);

                // Anexa ao doc XML em vez de Insert em posição 0 (Insert(0) joga pro topo do NFe, e NF-e deve ter a assinatura logo após )
                infNFeNode.ParentNode!.AppendChild(xmlDoc.ImportNode(signatureNode, true));

                // The appends leave infNFe's parent ordered as infNFe, infNFeSupl, Signature.
                // Adding siblings after signing does not change the digest, because the reference
                // covers only the infNFe subtree.
                string finalXmlStr = xmlDoc.OuterXml;

                // A file is written only when a path is supplied. The path goes through
                // PastaXml.Resolver, and the resolved value is what gets written and returned.
                if (!string.IsNullOrEmpty(request.CaminhoArquivoXml))
                {
                    request.CaminhoArquivoXml = PastaXml.Resolver(request.CaminhoArquivoXml);
                    // UTF8Encoding(false) writes no byte-order mark.
                    System.IO.File.WriteAllText(request.CaminhoArquivoXml, finalXmlStr, new UTF8Encoding(false));
                    Console.WriteLine("[DEBUG] NFC-e gravada com sucesso em: " + request.CaminhoArquivoXml);
                }

                // XmlAssinado has the same content as finalXmlStr.
                return Ok(new
                {
                    Success = true,
                    XmlAssinado = xmlDoc.OuterXml,
                    QrCode = qrCodeFinalStr,
                    cscId = cscOriginal,
                    idToken = idToken,
                    cHashQRCode = cHashQRCode,
                    UrlConsulta = urlFinalDebug, 
                    CaminhoArquivoXml = request.CaminhoArquivoXml
                });
            }
            catch (Exception ex)
            {
                // Exception messages, including certificate and token errors, are returned to the
                // caller as they are.
                return BadRequest(new { Success = false, Error = ex.Message });
            }
            finally
            {
                // Only certificates loaded from a file are disposed here, and store certificates
                // (type 2) are left alone.
                if (request.certificadoTipo != 2) cert?.Dispose();
            }
        }

        /// <summary>
        /// Trims the input, encodes it as UTF-8 without a BOM, hashes it with SHA-1 and returns 40
        /// uppercase hex characters, two per byte.
        /// </summary>
        private string GerarHashSHA1(string input)
        {
            string cleanInput = input.Trim();
            byte[] bytes = new UTF8Encoding(false).GetBytes(cleanInput);
            using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(bytes);
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                foreach (byte b in hash) builder.Append(b.ToString("X2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Same steps as GerarHashSHA1 but with SHA-256, which gives 64 uppercase hex characters.
        /// </summary>
        private string GerarHashSHA256(string input)
        {
            string cleanInput = input.Trim();
            byte[] bytes = new UTF8Encoding(false).GetBytes(cleanInput);
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(bytes);
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                foreach (byte b in hash) builder.Append(b.ToString("X2"));
                return builder.ToString();
            }
        }
    }
    
    /// <summary>
    /// The base lookup searches the document for an element whose Id matches. This override checks
    /// the stored element first, so the reference resolves to infNFe whenever its Id matches.
    /// </summary>
    public class CustomSignedXml : SignedXml
    {
        /// <summary>
        /// The element passed in at construction, compared against every id the signer asks for.
        /// </summary>
        private readonly XmlElement _element;
        public CustomSignedXml(XmlDocument doc, XmlElement element) : base(doc)
        {
            _element = element;
        }

        public override XmlElement GetIdElement(XmlDocument doc, string id)
        {
            if (_element.GetAttribute("Id") == id) return _element;
            return base.GetIdElement(doc, id);
        }
    }

    public class XmlRequest
    {
        /// <summary>
        /// Selects the certificate source: 2 means the certificate store, and any other value means
        /// a file.
        /// </summary>
        public int certificadoTipo { get; set; } // 1 = A1; 2 = A3
        public string XmlOriginal { get; set; } = string.Empty;
        
        // A3
        public string certificadoA3ID { get; set; } = string.Empty;
        
        // A1
        public string CaminhoCertificado { get; set; } = string.Empty;
        public string SenhaCertificado { get; set; } = string.Empty;
        
        // CSC
        public string csc { get; set; } = string.Empty;
        /// <summary>
        /// The numeric CSC identifier; if empty, it defaults to "000001".
        /// </summary>
        public string idToken { get; set; } = string.Empty;
        
        /// <summary>
        /// Must be "1" or "2" once trimmed, or the request fails.
        /// </summary>
        public string Ambiente { get; set; } = string.Empty;
        /// <summary>
        /// Base URL placed before "?p=" in the qrCode element and the returned QrCode.
        /// </summary>
        public string UrlBaseQRCode { get; set; } = string.Empty;
        /// <summary>
        /// Copied as the text of urlChave.
        /// </summary>
        public string UrlConsulta { get; set; } = string.Empty;
        
        /// <summary>
        /// Optional output path; when empty, nothing is written.
        /// </summary>
        public string CaminhoArquivoXml { get; set; } = string.Empty;
    }
}
