/*
 * Sends an already signed event XML, which the code's messages and log names treat as a
 * cancellation, to the NFC-e event reception endpoint. The event is placed as it is, with no batch
 * wrapper, inside an interpolated SOAP 1.2 envelope, and whitespace between tags is then removed.
 * The certificate is loaded as in the NF-e controller, with small differences.
 * SefazReceiverServiceEventoNfce.Interpretar parses the reply; if the first result's status is in
 * the accepted list, the signed event is parsed again, combined with that result and written to
 * CaminhoXml. Responses are 200 for an accepted status, 400 otherwise, and 500 on any exception.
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
    [Route("api/TransmissaoEventoNfce")]
    public class TransmissaoEventoControllerNfce : ControllerBase
    {
        [HttpPost("enviarEventoNFce")]
        public async Task<IActionResult> EnviarEventoAsync([FromBody] EnviarEventoRequestNfce req)
        {
            // Configura o caminho do LOG para eventos na pasta do executável
            string pastaRaiz = AppContext.BaseDirectory;
            string dataHoje = DateTime.Now.ToString("yyyy-MM-dd");
            // Event logs go into an Eventos subfolder, separate from the NF-e logs, with one
            // folder per day.
            string logFolder = Path.Combine(pastaRaiz, "Logs_Sefaz", "Eventos", dataHoje);


            if (!Directory.Exists(logFolder)) Directory.CreateDirectory(logFolder);

            var finalResponse = new EnviarEventoResponseNfce();
            var utf8SemBOM = new UTF8Encoding(false);
            X509Certificate2 cert = null;

            try
            {
                // The path is resolved before use so that it matches the path written after
                // acceptance.
                req.CaminhoXml = PastaXml.Resolver(req.CaminhoXml);
                // 1. Endpoint de Recepção de Evento (NFeRecepcaoEvento 4.0)
                // Prod: https://nfce.fazenda.sp.gov.br/ws/nferecepcaoevento4.asmx
                // Homolog: https://homologacao.nfce.fazenda.sp.gov.br/ws/nferecepcaoevento4.asmx
                string endpoint = req.TpAmb == 1
                    ? "https://nfce.fazenda.sp.gov.br/ws/nferecepcaoevento4.asmx"
                    : "https://homologacao.nfce.fazenda.sp.gov.br/ws/nferecepcaoevento4.asmx";
                // This is the same SEFAZ_URL variable the NF-e controller reads, so one value
                // overrides both endpoints.
                endpoint = Environment.GetEnvironmentVariable("SEFAZ_URL") ?? endpoint;
                string soapAction = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4/nfeRecepcaoEvento";


                // O cancelamento vai no namespace NFeRecepcaoEvento4
                string soapEnvelope = $@"<?xml version=""1.0"" encoding=""utf-8""?>
                    <soap12:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap12=""http://www.w3.org/2003/05/soap-envelope"">
                        <soap12:Body>
                            <nfeDadosMsg xmlns=""http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4"">{req.XmlAssinado}</nfeDadosMsg>
                        </soap12:Body>
                    </soap12:Envelope>";


                // This removes the indentation of the multi-line template and also any whitespace
                // between tags inside the inserted signed event.
                soapEnvelope = Regex.Replace(soapEnvelope, @">\s+<", "><").Trim();
                // The log file names say cancellation for every event sent through this method,
                // and only the time of day separates them.
                await System.IO.File.WriteAllTextAsync(Path.Combine(logFolder, $"EnvioCancelamento_{DateTime.Now:HHmmss}.xml"), soapEnvelope, utf8SemBOM);

                // 3. Carregar Certificado (igual ao envio)
                if (req.certificadoTipo == 2)
                {
                    using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadOnly);
                        var certs = store.Certificates.Find(X509FindType.FindBySerialNumber, req.certificadoA3ID, false);
                        // Unlike the NF-e controller, this subject-name fallback is not limited to
                        // currently valid certificates.
                        if (certs.Count == 0) certs = store.Certificates.Find(X509FindType.FindBySubjectName, req.certificadoA3ID, false);
                        if (certs.Count == 0) throw new Exception($"Certificado A3 '{req.certificadoA3ID}' não encontrado.");
                        cert = certs[0];
                    }
                }
                else
                {
                    // A missing certificate file throws here, which produces a 500, where the NF-e
                    // controller returns 400.
                    if (!System.IO.File.Exists(req.CertificadoPath)) throw new Exception("Arquivo do certificado A1 não encontrado.");
                    cert = new X509Certificate2(req.CertificadoPath, req.Senha, X509KeyStorageFlags.MachineKeySet);
                }

                // 4. Enviar
                using (var handler = new HttpClientHandler())
                {
                    handler.ClientCertificates.Add(cert);
                    handler.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                    // The callback reads req.TpAmb at handshake time: homologation (2) accepts any
                    // server certificate, and other values need no SslPolicyErrors.
                    handler.ServerCertificateCustomValidationCallback = (message, srvCert, chain, errors) => { return req.TpAmb == 2 || errors == System.Net.Security.SslPolicyErrors.None; };

                    using (var client = new HttpClient(handler))
                    {
                        client.Timeout = TimeSpan.FromSeconds(60);
                        var content = new StringContent(soapEnvelope, Encoding.UTF8);
                        // For SOAP 1.2, the event-reception action goes in the Content-Type
                        // header.
                        content.Headers.ContentType = MediaTypeHeaderValue.Parse($"application/soap+xml; charset=utf-8; action=\"{soapAction}\"");

                        var response = await client.PostAsync(endpoint, content);
                        string soapResult = await response.Content.ReadAsStringAsync();
                        // The raw reply is logged before parsing, so it is kept even if parsing
                        // throws.
                        await System.IO.File.WriteAllTextAsync(Path.Combine(logFolder, $"RespostaCancelamento_{DateTime.Now:HHmmss}.xml"), soapResult, utf8SemBOM);

                        // Interpreta o retorno
                        var retornos = SefazReceiverServiceEventoNfce.Interpretar(soapResult);
                        // Only the first parsed result is used.
                        var ret = retornos.FirstOrDefault();

                        // Lista de códigos que indicam cancelamento aceito na SEFAZ SP
                        var statusValidos = new[] { "135", "128", "155", "136" };

                        if (ret != null)
                        {
                            finalResponse.Status = ret.Status;
                            finalResponse.Motivo = ret.Motivo;
                            finalResponse.ChaveNFe = ret.ChaveNFe;
                            finalResponse.Protocolo = ret.Protocolo;
                            finalResponse.DataRecebimento = ret.DataRecebimento;
                            finalResponse.HttpStatus = (int)response.StatusCode;
                            finalResponse.SoapResponse = soapResult;
                            finalResponse.Endpoint = endpoint;

                            // --- BLOCO DE SUCESSO ---
                            if (statusValidos.Contains(ret.Status))
                            {
                                System.Xml.XmlDocument docEventoAssinado = new System.Xml.XmlDocument { PreserveWhitespace = true };
                                // The event is parsed again from the request with whitespace
                                // preserved, not from the flattened envelope; if LoadXml throws,
                                // the result is a 500 even after acceptance.
                                docEventoAssinado.LoadXml(req.XmlAssinado);

                                // Chama o método MontarXmlAutorizado
                                string xmlAutorizado = SefazReceiverServiceEventoNfce.MontarXmlAutorizado(docEventoAssinado, ret);
                                finalResponse.XmlAutorizado = xmlAutorizado;


                                if (!string.IsNullOrEmpty(req.CaminhoXml))
                                {
                                    // The file is written and CaminhoGravado is set only when the
                                    // status is accepted.
                                    await System.IO.File.WriteAllTextAsync(req.CaminhoXml, xmlAutorizado, utf8SemBOM);

                                    finalResponse.CaminhoGravado = req.CaminhoXml;
                                }
                            }
                        }

                        // The HTTP status is not checked here: an accepted status is returned as
                        // 200 even with a non-success code. If nothing was parsed, Status keeps
                        // the default of EnviarEventoResponseNfce.
                        if (!statusValidos.Contains(finalResponse.Status))
                            return BadRequest(finalResponse);

                        return Ok(finalResponse);
                    }
                }
            }
            catch (Exception ex)
            {
                // This error response carries only status 999 and the message.
                return StatusCode(500, new EnviarEventoResponseNfce
                {
                    Status = "999",
                    Motivo = $"Erro Crítico na Transmissão do Cancelamento: {ex.Message}"
                });
            }
            finally
            {
                // As in the NF-e controller, only a certificate loaded from a file is disposed.
                if (req.certificadoTipo != 2 && cert != null) cert.Dispose();
            }
        }
    }
}
