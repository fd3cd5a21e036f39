/*
 * Takes a signed NF-e XML and copies its NFe element into an enviNFe batch that asks for a
 * synchronous reply. It removes line breaks and whitespace between tags, wraps the batch in a SOAP
 * 1.2 envelope and posts it over TLS 1.2, presenting a client certificate. That certificate comes
 * either from the current user's store (type 2) or from a password-protected file.
 * SefazReceiverServiceNfe.Interpretar parses the reply, and only its first result is used; on
 * status 100 or 104, MontarXmlAutorizado joins the original signed document with that result and
 * the output is written to CaminhoXml. The sent envelope and the raw reply are logged in a per-day
 * folder next to the executable.
 */
using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AssinadorNFCeApi.Services;
using System.Text.RegularExpressions;

namespace AssinadorNFCeApi.Controllers
{
    [ApiController]
    [Route("api/TransmissaoNfe")]
    public class TransmissaoControllerNfe : ControllerBase
    {
        [HttpPost("enviarNFe")]
        public async Task<IActionResult> EnviarAsync([FromBody] EnviarRequestNfe req)
        {
            // Configura o caminho do LOG
            string pastaRaiz = AppContext.BaseDirectory;
            // The yyyy-MM-dd name gives each day its own log subfolder, so the log file names
            // below only need the time of day.
            string dataHoje = DateTime.Now.ToString("yyyy-MM-dd");
            string logFolder = Path.Combine(pastaRaiz, "Logs_Sefaz", dataHoje);

            if (!Directory.Exists(logFolder)) Directory.CreateDirectory(logFolder);

            var finalResponse = new EnviarResponseNfe();
            // Passing false to UTF8Encoding writes no byte order mark, and every file this method
            // writes uses this encoding.
            var utf8SemBOM = new UTF8Encoding(false);
            // Declared outside the try so the finally block can dispose a certificate loaded from
            // a file.
            X509Certificate2 cert = null;

            try
            {
                // The path is resolved once here, so the raw signed write and the later authorized
                // write both target the same file.
                req.CaminhoXml = PastaXml.Resolver(req.CaminhoXml);
                // 1. Preparar o XML (Embrulhar no Lote e Limpar)
                var docAssinado = new System.Xml.XmlDocument { PreserveWhitespace = true };
                // PreserveWhitespace keeps the whitespace inside the signed content unchanged
                // while the node is parsed and copied into the batch.
                docAssinado.LoadXml(req.XmlAssinado);

                // The XmlNodeList indexer returns null when no element matches, which is what the
                // null check below catches.
                var nodeNFe = docAssinado.GetElementsByTagName("NFe")[0];

                if (nodeNFe == null)
                    throw new Exception("Tag NFe não encontrada.");

                // 1. Encontra o infNFe dentro do pacote que chega
                System.Xml.XmlNode infNFeNode = docAssinado.GetElementsByTagName("infNFe")[0];
                string chaveAcesso = (infNFeNode as System.Xml.XmlElement)?.GetAttribute("Id") ?? "NFe_SemChave";

                // 2. Cria o Lote
                var docLote = new System.Xml.XmlDocument();
                // Each element is created in the NF-e namespace, because an element created
                // without one under this root would be written with an empty xmlns.
                var root = docLote.CreateElement("enviNFe", "http://www.portalfiscal.inf.br/nfe");
                root.SetAttribute("versao", "4.00");
                docLote.AppendChild(root);

                var idLote = docLote.CreateElement("idLote", "http://www.portalfiscal.inf.br/nfe");
                // A 14-digit number taken from the local clock, so it changes only once per
                // second.
                idLote.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
                root.AppendChild(idLote);

                // --- CORREÇÃO FUNDAMENTAL: INDSINC ---
                // Sem isso, a SEFAZ trata como assíncrono e não retorna protocolo na hora
                var indSinc = docLote.CreateElement("indSinc", "http://www.portalfiscal.inf.br/nfe");
                indSinc.InnerText = "1";
                root.AppendChild(indSinc);
                // -------------------------------------

                // Copia o nó NFe assinado
                System.Xml.XmlNode nodeImportado = docLote.ImportNode(nodeNFe, true);
                // A node cannot be appended to a different XmlDocument directly, so ImportNode
                // makes a deep copy owned by docLote first.
                root.AppendChild(nodeImportado);

                // 3. Higiene: Remove quebras de linha para não estourar cStat 242
                var settingsClean = new System.Xml.XmlWriterSettings
                {
                    Indent = false,
                    OmitXmlDeclaration = true,
                    NewLineHandling = System.Xml.NewLineHandling.None
                };

                // The batch is written without indentation or an XML declaration so it can be
                // placed directly inside the SOAP body.
                string xmlLoteLimpo;
                using (var sw = new System.IO.StringWriter())
                {
                    using (var xw = System.Xml.XmlWriter.Create(sw, settingsClean))
                    {
                        // The inner using closes and flushes the XmlWriter before sw.ToString()
                        // reads the buffer, so the text is complete.
                        docLote.WriteTo(xw);
                    }
                    xmlLoteLimpo = sw.ToString();
                }

                // Salva XML assinado puro
                if (!string.IsNullOrEmpty(req.CaminhoXml))
                {
                    // The unaltered signed input is stored first; if the request is authorized,
                    // this same path is overwritten with the authorized XML.
                    if (System.IO.File.Exists(req.CaminhoXml)) System.IO.File.Delete(req.CaminhoXml);
                    await System.IO.File.WriteAllTextAsync(req.CaminhoXml, req.XmlAssinado, utf8SemBOM);
                    finalResponse.CaminhoGravado = req.CaminhoXml;
                }

                // 4. Montar SOAP FINAL
                // ATENÇÃO: O namespace de ENVIO é diferente do namespace de CANCELAMENTO!
                // Envio = NFeAutorizacao4
                // Cancelamento = NFeRecepcaoEvento4
                string soapEnvelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
                    // Namespace correto para Envio:
                    "<soap12:Body><nfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4\">" +
                    xmlLoteLimpo +
                    "</nfeDadosMsg></soap12:Body></soap12:Envelope>";

                // Higiene Final
                soapEnvelope = soapEnvelope.Replace("\r", "").Replace("\n", "").Replace("\t", "");
                // After CR, LF and tab are stripped, this also collapses any remaining spaces
                // between tags, including those inside the embedded signed NFe.
                soapEnvelope = Regex.Replace(soapEnvelope, @">\s+<", "><").Trim();

                // Salva debug do SOAP
                string timeStamp = DateTime.Now.ToString("HHmmss");
                // The file name carries only hours, minutes and seconds, so a second send in the
                // same second and day writes to the same file.
                await System.IO.File.WriteAllTextAsync(Path.Combine(logFolder, $"Envio_{timeStamp}.xml"), soapEnvelope, utf8SemBOM);

                // 5. Carregar Certificado
                if (req.certificadoTipo == 2)
                {
                    using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadOnly);
                        // The search looks for the serial number first, and passing false includes
                        // certificates outside their validity period.
                        var certs = store.Certificates.Find(X509FindType.FindBySerialNumber, req.certificadoA3ID, false);
                        if (certs.Count == 0)
                        {
                            // The fallback matches certificateA3ID as part of the subject name,
                            // but only among certificates valid at this moment.
                            certs = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false)
                                                      .Find(X509FindType.FindBySubjectName, req.certificadoA3ID, false);
                        }
                        if (certs.Count == 0) throw new Exception($"Certificado A3 '{req.certificadoA3ID}' não encontrado.");
                        // When several certificates match, the first one in the collection is
                        // used.
                        cert = certs[0];
                    }
                }
                else
                {
                    // This path returns 400 instead of throwing; the finally block still runs and
                    // finds cert null.
                    if (!System.IO.File.Exists(req.CertificadoPath))
                        return BadRequest(new { sucesso = false, detalhe = "Arquivo do certificado A1 não encontrado." });

                    // MachineKeySet keeps the imported private key in the machine key store rather
                    // than in a user profile.
                    cert = new X509Certificate2(req.CertificadoPath, req.Senha, X509KeyStorageFlags.MachineKeySet);
                }

                if (cert == null) throw new Exception("Certificado não carregado.");

                // --- TESTE DE ACESSO AO TOKEN ---
                // Isso força o Windows a pedir o PIN antes de bater na SEFAZ.
                // Se falhar aqui, o problema é no Driver do Token/Acesso ao Windows.
                if (req.certificadoTipo == 2)
                {
                    try
                    {
                        // GetRSAPrivateKey returns null when the certificate has no usable RSA
                        // private key, and that case is turned into an error below.
                        using (var rsa = cert.GetRSAPrivateKey())
                        {
                            if (rsa == null) throw new Exception("Token A3 não respondeu (chave privada nula).");
                            // Tenta assinar algo pequeno só para testar a conexão com o chip
                            var dummyData = Encoding.UTF8.GetBytes("teste");
                            // The signature is discarded; only the fact that the call succeeds
                            // matters, because it forces the token to be opened before any network
                            // traffic.
                            rsa.SignData(dummyData, System.Security.Cryptography.HashAlgorithmName.SHA1, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                        }
                    }
                    catch (Exception ex)
                    {
                        // This wrapped exception reaches the outer catch and becomes a 500
                        // response with status 999.
                        throw new Exception($"Falha ao acessar o certificado A3 (token/cartão). Detalhe: {ex.Message}");
                    }
                }
                // -------------------------------


                // 6. ENVIO (HTTPS)
                using (var handler = new HttpClientHandler())
                {
                    // Because ClientCertificateOptions is Manual, the handler offers only the
                    // certificates in this collection during the TLS handshake.
                    handler.ClientCertificates.Add(cert);
                    // Only TLS 1.2 is negotiated.
                    handler.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                    handler.CheckCertificateRevocationList = false;

                    handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                    handler.ServerCertificateCustomValidationCallback = (message, srvCert, chain, errors) => { return true; };
                    // In homologation (TpAmb 2) any server certificate is accepted; otherwise the
                    // handshake succeeds only when there are no SslPolicyErrors.
                    if (req.TpAmb == 2) // Só desliga validação se for homologação
                    {
                        handler.ServerCertificateCustomValidationCallback = (message, srvCert, chain, errors) => { return true; };
                    }
                    else
                    {
                        handler.ServerCertificateCustomValidationCallback = (message, srvCert, chain, errors) => { return errors == System.Net.Security.SslPolicyErrors.None; };
                    }

                    // Endpoint de AUTORIZAÇÃO (Envio)
                    // Prod: https://nfe.fazenda.sp.gov.br/ws/nfeautorizacao4.asmx
                    // Homolog: https://homologacao.nfe.fazenda.sp.gov.br/ws/nfeautorizacao4.asmx
                    string endpoint = req.TpAmb == 1
                        ? "https://nfe.fazenda.sp.gov.br/ws/nfeautorizacao4.asmx"
                        : "https://homologacao.nfe.fazenda.sp.gov.br/ws/nfeautorizacao4.asmx";
                    // When the SEFAZ_URL environment variable is set, it replaces the endpoint
                    // chosen by TpAmb.
                    endpoint = Environment.GetEnvironmentVariable("SEFAZ_URL") ?? endpoint;

                    using (var client = new HttpClient(handler))
                    {
                        // If the timeout expires, PostAsync throws and the outer catch returns
                        // 500.
                        client.Timeout = TimeSpan.FromSeconds(60);
                        var content = new StringContent(soapEnvelope, Encoding.UTF8);
                        // SOAP 1.2 carries the operation as an action parameter of the
                        // Content-Type header rather than in a separate SOAPAction header.
                        content.Headers.ContentType = MediaTypeHeaderValue.Parse($"application/soap+xml; charset=utf-8; action=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4/nfeAutorizacaoLote\"");

                        // PostAsync does not throw on an HTTP error status, so the body is still
                        // read, logged and parsed.
                        var response = await client.PostAsync(endpoint, content);
                        string soapResult = await response.Content.ReadAsStringAsync();
                        System.Console.WriteLine("Transmitindo XML NFe para SEFAZ/SP");
                        // Salva Retorno
                        await System.IO.File.WriteAllTextAsync(Path.Combine(logFolder, $"Resposta_{DateTime.Now:HHmmss}.xml"), soapResult, utf8SemBOM);

                        // Only the first parsed result is used; if nothing is parsed, the response
                        // keeps the defaults of EnviarResponseNfe.
                        var retornos = SefazReceiverServiceNfe.Interpretar(soapResult);
                        var ret = retornos.FirstOrDefault();

                        if (ret != null)
                        {
                            finalResponse.Status = ret.Status;
                            finalResponse.Motivo = ret.Motivo;
                            // Atenção à captura do VerAplic e DigVal
                            finalResponse.VerAplic = ret.VerAplic ?? "";
                            finalResponse.DigVal = ret.DigVal ?? "";
                            finalResponse.ChaveNFe = ret.ChaveNFe;
                            finalResponse.Protocolo = ret.Protocolo;
                            finalResponse.DataRecebimento = ret.DataRecebimento;
                            // The real HTTP status code is copied into the response.
                            finalResponse.HttpStatus = (int)response.StatusCode;
                            finalResponse.SoapResponse = soapResult;
                            finalResponse.Endpoint = endpoint;
                            finalResponse.cscUtilizado = req.csc;
                            // Non-digit characters are stripped before parsing; for example
                            // "ID0002" becomes "0002" and then "2", and null or no digits gives
                            // "1". A run of digits too large for int makes int.Parse throw, which
                            // results in a 500.
                            string idNumerico = System.Text.RegularExpressions.Regex.Replace(req.idToken ?? "1", @"\D", "");
                            if (string.IsNullOrEmpty(idNumerico)) idNumerico = "1";
                            finalResponse.idTokenUtilizado = int.Parse(idNumerico).ToString();

                            // --- MENSAGEM DE DEBUG ---
                            finalResponse.debugHash = $"CHAVE:{ret.ChaveNFe} | AMB:{req.TpAmb} | CSC:{req.csc}";
                        
                            if (ret.Status == "100" || ret.Status == "104")
                            {
                                // 1. Gera o XML completo (NFe + Protocolo)
                                string xmlAutorizado = SefazReceiverServiceNfe.MontarXmlAutorizado(docAssinado, ret);

                                // 2. Envia na resposta
                                finalResponse.XmlAutorizado = xmlAutorizado;

                                // 3. Tenta salvar no caminho original (Opcional, pode dar erros de permissão de pasta raiz)
                                // Se o sistema pedir para gravar, ele grava. Mas o retorno já vai preenchido.
                                if (!string.IsNullOrEmpty(req.CaminhoXml))
                                {
                                    // If this write fails, the outer catch returns 500 even though
                                    // the authorization data has already been received.
                                    await System.IO.File.WriteAllTextAsync(req.CaminhoXml, xmlAutorizado, utf8SemBOM);
                                }
                            }
                        }

                        // A 200 needs both an HTTP success status and status 100 or 104; a parsed
                        // rejection is returned as 400 with every filled field.
                        if (!response.IsSuccessStatusCode || (finalResponse.Status != "100" && finalResponse.Status != "104"))
                            return BadRequest(finalResponse);

                        return Ok(finalResponse);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether in parsing, certificate loading, the network or file
                // writing, ends here; the raw idToken is echoed back without the digit clean-up.
                return StatusCode(500, new EnviarResponseNfe
                {
                    Status = "999",
                    Motivo = $"Erro: {ex.Message}",
                    cscUtilizado = req.csc,
                    idTokenUtilizado = req.idToken
                });
            }
            finally
            {
                // Only a certificate loaded from a file is disposed; a certificate taken from the
                // store (type 2) is left as it is.
                if (req.certificadoTipo != 2 && cert != null) cert.Dispose();
            }
        }
    }
}
