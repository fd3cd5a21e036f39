/*
 * Sends a signed event XML to the event reception web service and reports the result. It wraps the
 * XML in a SOAP 1.2 envelope and posts it over TLS 1.2 with a client certificate. The certificate
 * comes from the current user's personal store when certificadoTipo is 2, and from a
 * password-protected file otherwise. The outgoing envelope and the raw reply are written to a log
 * folder for the day. SefazReceiverServiceEventoNfe parses the reply; when the first result's
 * status is an accepted code, the signed XML and that result are merged, returned and optionally
 * saved, while any exception becomes a 500 with status "999".
 */
using Microsoft.AspNetCore.Mvc;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net.Http.Headers;
using System.IO;
using System.Linq;
using System.Xml;
using AssinadorNFCeApi.Services; // Pasta Services

namespace AssinadorNFCeApi.Controllers
{
    // Rota final de produção: /api/TransmissaoEventoNfe
    [ApiController]
    [Route("api/TransmissaoEventoNfe")]
    public class TransmissaoEventoControllerNfe : ControllerBase
    {
        [HttpPost("enviarEventoNFe")]
        public async Task<IActionResult> EnviarEventoAsync([FromBody] EnviarEventoRequestNfe req)
        {
            // 0. Preparação e Logs de Auditoria
            string logFolder = Path.Combine(AppContext.BaseDirectory, "Logs_Sefaz", "Eventos", DateTime.Now.ToString("yyyy-MM-dd"));
            if (!Directory.Exists(logFolder)) Directory.CreateDirectory(logFolder);

            var finalResponse = new EnviarEventoResponseNfe();
            // Passing false means the log and saved XML files are written without a byte order
            // mark.
            var utf8SemBOM = new UTF8Encoding(false);

            // Declared outside the try block so the finally block can dispose it.
            X509Certificate2? cert = null;
            try
            {
                // The path is resolved inside the try block, so a failure here also ends in the
                // 500 response, and the later save uses the resolved value.
                req.CaminhoXml = PastaXml.Resolver(req.CaminhoXml);
                // 1. Configuração de Ambiente SEFAZ-SP
                string endpoint = req.TpAmb == 1
                    ? "https://nfe.fazenda.sp.gov.br/ws/nferecepcaoevento4.asmx"
                    : "https://homologacao.nfe.fazenda.sp.gov.br/ws/nferecepcaoevento4.asmx";
                // When SEFAZ_URL is set it replaces the endpoint for either environment; any TpAmb
                // other than 1 selects homologation.
                endpoint = Environment.GetEnvironmentVariable("SEFAZ_URL") ?? endpoint;

                string soapAction = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4/nfeRecepcaoEvento";
                // 2. Montagem do Envelope SOAP
                string soapEnvelope = $@"<?xml version=""1.0"" encoding=""utf-8""?>
                    <soap12:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap12=""http://www.w3.org/2003/05/soap-envelope"">
                        <soap12:Body>
                            <nfeDadosMsg xmlns=""http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4"">{req.XmlAssinado}</nfeDadosMsg>
                        </soap12:Body>
                    </soap12:Envelope>";

                // Limpeza para evitar o erro de 'Namespace declaration syntax'
                soapEnvelope = System.Text.RegularExpressions.Regex.Replace(soapEnvelope, @">\s+<", "><").Trim();
                // 3. Log de Envio
                await System.IO.File.WriteAllTextAsync(Path.Combine(logFolder, $"EnvioCancelamento_{DateTime.Now:HHmmss}.xml"), soapEnvelope, utf8SemBOM);
                // 4. Seleção do Certificado (A1/A3)
                if (req.certificadoTipo == 2)
                {
                    using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadOnly);
                        // The search tries serial number first and subject name second, and
                        // validOnly false keeps expired certificates; the first match is used.
                        var certs = store.Certificates.Find(X509FindType.FindBySerialNumber, req.certificadoA3ID, false);
                        if (certs.Count == 0) certs = store.Certificates.Find(X509FindType.FindBySubjectName, req.certificadoA3ID, false);
                        if (certs.Count == 0) throw new Exception($"Certificado A3 '{req.certificadoA3ID}' não encontrado.");
                        cert = certs[0];
                    }
                }
                else
                {
                    if (!System.IO.File.Exists(req.CertificadoPath)) throw new Exception("Arquivo do certificado A1 não encontrado.");
                    // MachineKeySet keeps the imported private key in the machine key store rather
                    // than the user profile.
                    cert = new X509Certificate2(req.CertificadoPath, req.Senha, X509KeyStorageFlags.MachineKeySet);
                }

                // 5. Transmissão
                using (var handler = new HttpClientHandler())
                {
                    handler.ClientCertificates.Add(cert);

                    handler.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;

                    using (var client = new HttpClient(handler))
                    {
                        // When the 60-second timeout expires the call throws and the request ends
                        // in the 500 branch.
                        client.Timeout = TimeSpan.FromSeconds(60);
                        var content = new StringContent(soapEnvelope, Encoding.UTF8);
                        // SOAP 1.2 carries the action as a content-type parameter instead of a
                        // separate SOAPAction header.
                        content.Headers.ContentType = MediaTypeHeaderValue.Parse($"application/soap+xml; charset=utf-8; action=\"{soapAction}\"");
                        // A non-success HTTP status does not throw, so the body is still logged
                        // and parsed.
                        var response = await client.PostAsync(endpoint, content);
                        string soapResult = await response.Content.ReadAsStringAsync();

                        // Log do retorno bruto
                        await System.IO.File.WriteAllTextAsync(Path.Combine(logFolder, $"RespostaCancelamento_{DateTime.Now:HHmmss}.xml"), soapResult, utf8SemBOM);
                        // 6. Interpretação dos Resultados via Services
                        var retEvento = SefazReceiverServiceEventoNfe.Interpretar(soapResult);

                        // Only the first parsed result is used; when there is none, finalResponse
                        // keeps its initial values.
                        var ok = retEvento.FirstOrDefault();

                        string[] statusValidos = { "135", "128", "155", "136" };

                        if (ok != null)
                        {
                            finalResponse.Status = ok.Status;
                            finalResponse.Motivo = ok.Motivo;
                            finalResponse.ChaveNFe = ok.ChaveNFe;
                            finalResponse.Protocolo = ok.Protocolo;
                            finalResponse.DataRecebimento = ok.DataRecebimento;
                            finalResponse.HttpStatus = (int)response.StatusCode;
                            finalResponse.SoapResponse = soapResult;
                            finalResponse.Endpoint = endpoint;

                            // SALVAMENTO CONDICIONAL: somente status válidos (135, 128, 155, 136)
                            if (statusValidos.Contains(ok.Status))
                            {
                                // PreserveWhitespace keeps the signed XML exactly as received, so
                                // the signed content is not reformatted when merged.
                                var docEnv = new XmlDocument { PreserveWhitespace = true };
                                docEnv.LoadXml(req.XmlAssinado);

                                // Montagem do XML final para retorno e gravação
                                string xmlAutorizado = SefazReceiverServiceEventoNfe.MontarXmlAutorizado(docEnv, ok);
                                finalResponse.XmlAutorizado = xmlAutorizado;

                                // Without a path the merged XML is only returned in the response.
                                if (!string.IsNullOrEmpty(req.CaminhoXml))
                                {
                                    await System.IO.File.WriteAllTextAsync(req.CaminhoXml, xmlAutorizado, utf8SemBOM);
                                    finalResponse.CaminhoGravado = req.CaminhoXml;
                                }
                            }
                        }

                        // Accepted codes return 200 and any other status returns 400, both with
                        // the same body.
                        return !statusValidos.Contains(finalResponse.Status)
                            ? BadRequest(finalResponse)
                            : Ok(finalResponse);
                    }
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new EnviarEventoResponseNfe { Status = "999", Motivo = "Erro Crítico na Transmissão do Cancelamento: " + ex.Message });
            }
            finally
            {
                // Only the certificate loaded from a file is disposed; the one taken from the
                // store is left as it is.
                if (req.certificadoTipo != 2) cert?.Dispose();
            }
        }
    }
}
