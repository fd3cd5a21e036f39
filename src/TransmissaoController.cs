/*
 * Exposes one POST endpoint that sends a signed NFe for authorization. The XML is wrapped in an
 * enviNFe batch, saved when a path is given, put in a SOAP 1.2 envelope and logged. A client
 * certificate is then loaded and the envelope is posted over TLS 1.2. The reply is logged and
 * parsed by SefazReceiverService.Interpretar. For status 100 or 104, the authorized XML from
 * MontarXmlAutorizado replaces the saved file.
 */
using System.IO;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using AssinadorNFCeApi.Services;
using Microsoft.AspNetCore.Mvc;

namespace AssinadorNFCeApi.Controllers
{
    /// <summary>
    /// ApiController validates the body before the action runs, so a TpAmb outside 1 to 2 gets an
    /// automatic 400 and EnviarAsync is never entered.
    /// </summary>
    [ApiController]
    [Route("Transmissao")]
    public class TransmissaoController : ControllerBase
    {
        [HttpPost("enviar")]
        public async Task<IActionResult> EnviarAsync([FromBody] EnviarRequest req)
        {
            // One log subfolder per calendar day, named year-month-day under the application
            // directory and created on first use.
            var logFolder = Path.Combine(AppContext.BaseDirectory, "Logs_Sefaz", DateTime.Now.ToString("yyyy-MM-dd"));
            if (!Directory.Exists(logFolder)) Directory.CreateDirectory(logFolder);

            var finalResponse = new EnviarResponse();
            // UTF-8 without a byte-order mark, used for every file write and for the request body,
            // so none of them starts with BOM bytes.
            var utf8SemBOM = new UTF8Encoding(false);
            X509Certificate2? cert = null;

            try
            {
                req.CaminhoXml = PastaXml.Resolver(req.CaminhoXml);
                // 1. Encapsula o XML assinado num envelope de lote
                var docAssinado = new XmlDocument { PreserveWhitespace = true };
                // PreserveWhitespace keeps the signed NFe text as received, since reformatting
                // signed content can break its signature check.
                docAssinado.LoadXml(req.XmlAssinado);

                // Takes the first element named exactly NFe. When there is none, the list yields
                // null, the cast gives null, and the throw ends in a 500 with status 999.
                var nodoNfe = docAssinado.GetElementsByTagName("NFe")[0] as XmlElement;
                if (nodoNfe == null) throw new Exception("Tag NFe não encontrada.");

                var docSoap = new XmlDocument { PreserveWhitespace = true };
                var enviNFe = docSoap.CreateElement("enviNFe", "http://www.portalfiscal.inf.br/nfe");
                enviNFe.SetAttribute("versao", "4.00");

                var idLote = docSoap.CreateElement("idLote", "http://www.portalfiscal.inf.br/nfe");
                // The batch id is the local time to the second as 14 digits, so two sends within
                // the same second share an id.
                idLote.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
                enviNFe.AppendChild(idLote);

                var indSinc = docSoap.CreateElement("indSinc", "http://www.portalfiscal.inf.br/nfe");
                indSinc.InnerText = "1";
                enviNFe.AppendChild(indSinc);

                // Nodes cannot move between documents, so the deep import copies the whole NFe,
                // signature included, into docSoap.
                var nodeImportado = docSoap.ImportNode(nodoNfe, true);
                enviNFe.AppendChild(nodeImportado);
                docSoap.AppendChild(enviNFe);

                var xmlLote = docSoap.OuterXml;

                // 2. Salva a NFCe assinada (Upsert)
                if (!string.IsNullOrEmpty(req.CaminhoXml))
                {
                    if (System.IO.File.Exists(req.CaminhoXml))
                    {
                        System.IO.File.Delete(req.CaminhoXml);
                    }

                    // Stores the signed XML as the client sent it, not the batch. Any earlier file
                    // at this path is removed first.
                    await System.IO.File.WriteAllTextAsync(req.CaminhoXml, req.XmlAssinado, utf8SemBOM);
                    finalResponse.CaminhoGravado = req.CaminhoXml; // Grava pra retornar na API
                }

                // Prepara SOAP Cru (Bytes exatos)
                var payloadSanitizado = xmlLote.Replace("\r", "").Replace("\n", "").Replace("\t", "").Trim();
                // Built as text so the bytes posted are exactly these. The batch, stripped of CR,
                // LF and tabs, goes inside nfeDadosMsg under the NFeAutorizacao4 namespace.
                var soapEnvelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                   "<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
                                   "<soap12:Body>" +
                                   "<nfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4\">" +
                                   payloadSanitizado +
                                   "</nfeDadosMsg>" +
                                   "</soap12:Body>" +
                                   "</soap12:Envelope>";

                // File names carry only the hour, minute and second, so two sends in the same
                // second write to the same log file.
                await System.IO.File.WriteAllTextAsync(
                    Path.Combine(logFolder, $"Envio_{DateTime.Now:HHmmss}.xml"),
                    soapEnvelope,
                    utf8SemBOM);

                // 3. Carrega o certificado correto baseado no tipo recebido
                if (req.certificadoTipo == 2)
                {
                    // CERTIFICADO A3 (Token/Smartcard)
                    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);

                    // With validOnly set to false, the certificate matches even if it is expired
                    // or its chain does not verify.
                    var certificados = store.Certificates.Find(
                        X509FindType.FindBySerialNumber, req.certificadoA3ID, false);

                    if (certificados.Count == 0)
                    {
                        // Fallback para localizar na busca por Nome caso o Serial falhe
                        certificados = store.Certificates.Find(X509FindType.FindBySubjectName, req.certificadoA3ID, false);
                    }

                    if (certificados.Count == 0)
                        return BadRequest(new { status = false, message = $"Certificado A3 '{req.certificadoA3ID}' não localizado por Serial ou Nome." });

                    cert = certificados[0];
                }
                else // Enviado como 1 (Certificado A1)
                {
                    if (!System.IO.File.Exists(req.CertificadoPath))
                    {
                        return BadRequest(new { status = false, message = "Arquivo do certificado A1 não encontrado." });
                    }

                    // MachineKeySet keeps the private key in the machine key store. A wrong
                    // password throws and ends in the 500 branch.
                    cert = new X509Certificate2(
                        req.CertificadoPath,
                        req.Senha,
                        X509KeyStorageFlags.MachineKeySet);
                }
                
                if (cert == null)
                    throw new Exception("Certificado não carregado.");

                using var handler = new HttpClientHandler();
                // The certificate is offered for TLS client authentication, and only TLS 1.2 is
                // allowed.
                handler.ClientCertificates.Add(cert);
                handler.SslProtocols = SslProtocols.Tls12;

                using var client = new HttpClient(handler);
                client.Timeout = TimeSpan.FromSeconds(30);

                var endpoint = req.TpAmb == 1
                    ? "https://nfce.fazenda.sp.gov.br/ws/NFeAutorizacao4.asmx"
                    : "https://homologacao.nfce.fazenda.sp.gov.br/ws/NFeAutorizacao4.asmx";
                // When SEFAZ_URL is set, it overrides both environment URLs regardless of TpAmb.
                endpoint = Environment.GetEnvironmentVariable("SEFAZ_URL") ?? endpoint;
                var content = new StringContent(soapEnvelope, utf8SemBOM, "application/soap+xml");

                // PostAsync does not throw on error status codes, so the body is still logged and
                // parsed below.
                var response = await client.PostAsync(endpoint, content);

                // 4. Lê a resposta e processa via Service
                var soapResult = await response.Content.ReadAsStringAsync();
                await System.IO.File.WriteAllTextAsync(
                    Path.Combine(logFolder, $"Resposta_{DateTime.Now:HHmmss}.xml"),
                    soapResult,
                    utf8SemBOM);

                // Only the first parsed item is used. With an empty list, resultado is null,
                // Status stays empty, HttpStatus stays 0, and the call ends in a 400.
                var listaRetorno = SefazReceiverService.Interpretar(soapResult);
                var resultado = listaRetorno.FirstOrDefault();

                if (resultado != null)
                {
                    finalResponse.Status = resultado.Status;
                    finalResponse.Motivo = resultado.Motivo;
                    finalResponse.VerAplic = resultado.VerAplic ?? "";
                    finalResponse.DigVal = resultado.DigVal ?? "";
                    finalResponse.ChaveNFe = resultado.ChaveNFe;
                    finalResponse.Protocolo = resultado.Protocolo; // Mapeado
                    finalResponse.DataRecebimento = resultado.DataRecebimento; // Mapeado
                    finalResponse.HttpStatus = (int)response.StatusCode;
                    finalResponse.SoapResponse = soapResult; // Envia o XML completo devolvido pela SEFAZ
                    finalResponse.Endpoint = endpoint; // URL SEFAZ usada
                    finalResponse.cscUtilizado = req.csc;
                    var idTokenUtilizado = req.idToken ?? "000001";
                    finalResponse.idTokenUtilizado = idTokenUtilizado;
                    finalResponse.debugHash = $"CHAVE:{resultado.ChaveNFe} | AMB:{req.TpAmb} | idToken:{idTokenUtilizado} | CSC:{req.csc}";

                    // Se a Sefaz Aprovou (100) ou Recebeu (104), grava o NfeProc
                    if (resultado.Status == "100" || resultado.Status == "104")
                    {
                        // Overwrites the signed XML saved earlier at CaminhoXml, so on 100 or 104
                        // that file ends up holding the authorized version.
                        var xmlProc = SefazReceiverService.MontarXmlAutorizado(docAssinado, resultado);
                        finalResponse.XmlAutorizado = xmlProc;
                        if (!string.IsNullOrEmpty(req.CaminhoXml))
                            await System.IO.File.WriteAllTextAsync(req.CaminhoXml, xmlProc, utf8SemBOM);
                    }
                }

                // Mapeando HTTP para negócio
                if (!response.IsSuccessStatusCode || finalResponse.Status != "100" && finalResponse.Status != "104")
                    return BadRequest(finalResponse);
                    
                // Reached only with a 2xx reply and status 100 or 104. For example, HTTP 200 with
                // status 103 returns 400, and so does status 100 over HTTP 500.
                return Ok(finalResponse);
            }
            catch (Exception ex)
            {
                // A fresh response is built here, so fields gathered before the failure, such as
                // CaminhoGravado, are not returned.
                return StatusCode(500, new EnviarResponse { 
                    Status = "999", 
                    Motivo = ex.Message,
                    cscUtilizado = req.csc,
                    idTokenUtilizado = req.idToken
                });
            }
            finally
            {
                // Runs on every exit, including the early BadRequest returns. When cert was never
                // assigned, the null check skips disposal.
                if (req.certificadoTipo != 2)
                    cert?.Dispose(); // Se foi tipo A1, dá Dispose pra não travar a memória. Em tipo A3, deixa vivo no Token!
            }
        }
    }
}
