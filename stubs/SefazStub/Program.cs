// STAND-IN da SEFAZ-SP: substitui, em testes e execuções locais, os web services NFeAutorizacao4 e
// NFeRecepcaoEvento4, que não são alcançáveis daqui. Não é a SEFAZ: valida só a assinatura, a chave
// autorizada e o protocolo do cancelamento, e guarda as autorizações em memória enquanto roda.
// Uso: dotnet run --project stubs/SefazStub --urls http://127.0.0.1:5080 (e SEFAZ_URL=http://127.0.0.1:5080/ na API)
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace SefazStub
{
    public class Program
    {
        const string Ns = "http://www.portalfiscal.inf.br/nfe";
        static readonly XNamespace N = Ns;
        static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        const string VerAplic = "SP_STUB_1.0";

        // chNFe autorizada -> nProt
        static readonly ConcurrentDictionary<string, string> Autorizadas = new();

        public static void Main(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();

            // Uma rota para os dois serviços: o elemento dentro de nfeDadosMsg diz qual é
            app.MapPost("{**servico}", async (HttpRequest request) =>
            {
                var soap = new XmlDocument { PreserveWhitespace = true };
                soap.LoadXml(await new StreamReader(request.Body).ReadToEndAsync());
                var dados = soap.GetElementsByTagName("nfeDadosMsg")[0]?.ChildNodes.OfType<XmlElement>().FirstOrDefault();

                // Always answers synchronously and never reads indSinc; the SEFAZ service can
                // instead return a receipt that has to be queried later.
                return dados?.LocalName switch
                {
                    "enviNFe" => Envelope("NFeAutorizacao4", Autorizar(dados)),
                    "envEvento" => Envelope("NFeRecepcaoEvento4", RegistrarEventos(dados)),
                    _ => Results.BadRequest("nfeDadosMsg sem enviNFe ou envEvento.")
                };
            });

            app.Run();
        }

        static XElement Autorizar(XmlElement enviNFe)
        {
            var nfes = enviNFe.GetElementsByTagName("NFe", Ns).Cast<XmlElement>().ToList();
            string tpAmb = nfes.Select(n => Valor(n, "tpAmb")).FirstOrDefault() ?? "2";
            string agora = Agora();

            if (nfes.Count == 0 || nfes.Any(n => n.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Count == 0))
                return RetEnviNFe(tpAmb, "225", "Rejeição: Falha no Schema XML do lote de NFe", agora);

            var ret = RetEnviNFe(tpAmb, "104", "Lote processado", agora);
            foreach (var nfe in nfes)
            {
                var infNFe = (XmlElement)nfe.GetElementsByTagName("infNFe", Ns)[0]!;
                string chNFe = infNFe.GetAttribute("Id").Replace("NFe", "");
                bool valida = AssinaturaValida(nfe, infNFe.GetAttribute("Id"), out string digVal);
                string? nProt = valida ? NovoProtocolo() : null;
                // A key sent again gets cStat 100 and a new nProt that replaces the stored one,
                // whereas the SEFAZ service rejects a key it has already authorized.
                if (nProt != null) Autorizadas[chNFe] = nProt;

                ret.Add(new XElement(N + "protNFe", new XAttribute("versao", "4.00"),
                    new XElement(N + "infProt",
                        new XElement(N + "tpAmb", Valor(infNFe, "tpAmb") ?? tpAmb),
                        new XElement(N + "verAplic", VerAplic),
                        new XElement(N + "chNFe", chNFe),
                        new XElement(N + "dhRecbto", agora),
                        nProt == null ? null : new XElement(N + "nProt", nProt),
                        new XElement(N + "digVal", digVal),
                        new XElement(N + "cStat", valida ? "100" : "297"),
                        new XElement(N + "xMotivo", valida ? "Autorizado o uso da NF-e" : "Rejeição: Assinatura difere do calculado"))));
            }
            return ret;
        }

        static XElement RetEnviNFe(string tpAmb, string cStat, string xMotivo, string dhRecbto) =>
            new XElement(N + "retEnviNFe", new XAttribute("versao", "4.00"),
                new XElement(N + "tpAmb", tpAmb),
                new XElement(N + "verAplic", VerAplic),
                new XElement(N + "cStat", cStat),
                new XElement(N + "xMotivo", xMotivo),
                new XElement(N + "cUF", "35"),
                new XElement(N + "dhRecbto", dhRecbto));

        static XElement RegistrarEventos(XmlElement envEvento)
        {
            var eventos = envEvento.GetElementsByTagName("evento", Ns).Cast<XmlElement>().ToList();
            var primeiro = eventos.Select(e => e.GetElementsByTagName("infEvento", Ns)[0] as XmlElement).FirstOrDefault();

            var ret = new XElement(N + "retEnvEvento", new XAttribute("versao", "1.00"),
                new XElement(N + "idLote", Valor(envEvento, "idLote")),
                new XElement(N + "tpAmb", primeiro == null ? "2" : Valor(primeiro, "tpAmb")),
                new XElement(N + "verAplic", VerAplic),
                new XElement(N + "cOrgao", primeiro == null ? "35" : Valor(primeiro, "cOrgao")),
                new XElement(N + "cStat", "128"),
                new XElement(N + "xMotivo", "Lote de Evento Processado"));

            foreach (var evento in eventos)
            {
                var infEvento = (XmlElement)evento.GetElementsByTagName("infEvento", Ns)[0]!;
                string chNFe = Valor(infEvento, "chNFe") ?? "";
                string tpEvento = Valor(infEvento, "tpEvento") ?? "";

                // No event changes the stored authorizations, so a cancelled key can be cancelled
                // again and still gets 135; the SEFAZ service rejects a second cancellation.
                var (cStat, xMotivo) =
                    !AssinaturaValida(evento, infEvento.GetAttribute("Id"), out _) ? ("297", "Rejeição: Assinatura difere do calculado")
                    : !Autorizadas.TryGetValue(chNFe, out string? nProtNFe) ? ("217", "Rejeição: NF-e não consta na base de dados da SEFAZ")
                    : tpEvento == "110111" && Valor(infEvento, "nProt") != nProtNFe ? ("222", "Rejeição: Protocolo de Autorização de Uso difere do cadastrado")
                    : ("135", "Evento registrado e vinculado a NF-e");

                ret.Add(new XElement(N + "retEvento", new XAttribute("versao", "1.00"),
                    new XElement(N + "infEvento",
                        new XElement(N + "tpAmb", Valor(infEvento, "tpAmb")),
                        new XElement(N + "verAplic", VerAplic),
                        new XElement(N + "cOrgao", Valor(infEvento, "cOrgao")),
                        new XElement(N + "cStat", cStat),
                        new XElement(N + "xMotivo", xMotivo),
                        new XElement(N + "chNFe", chNFe),
                        new XElement(N + "tpEvento", tpEvento),
                        new XElement(N + "nSeqEvento", Valor(infEvento, "nSeqEvento")),
                        new XElement(N + "dhRegEvento", Agora()),
                        cStat == "135" ? new XElement(N + "nProt", NovoProtocolo()) : null)));
            }
            return ret;
        }

        // A assinatura deve referenciar o elemento de Id informado e conferir com o certificado do KeyInfo
        static bool AssinaturaValida(XmlElement documento, string id, out string digestValue)
        {
            // Verifica fora do envelope SOAP, para que os namespaces dele não entrem na canonicalização
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(documento.OuterXml);
            var assinatura = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0] as XmlElement;
            digestValue = assinatura?.GetElementsByTagName("DigestValue", SignedXml.XmlDsigNamespaceUrl)[0]?.InnerText ?? "";
            if (assinatura == null) return false;

            try
            {
                var signedXml = new SignedXml(doc);
                signedXml.LoadXml(assinatura);
                return signedXml.SignedInfo!.References.Count == 1
                    && ((Reference)signedXml.SignedInfo.References[0]!).Uri == "#" + id
                    && signedXml.CheckSignature();
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        static IResult Envelope(string servico, XElement retorno) => Results.Content(
            new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body",
                    new XElement(XNamespace.Get("http://www.portalfiscal.inf.br/nfe/wsdl/" + servico) + "nfeResultMsg", retorno)))
                .ToString(SaveOptions.DisableFormatting),
            "application/soap+xml; charset=utf-8");

        static string? Valor(XmlElement e, string tag) => e.GetElementsByTagName(tag, Ns)[0]?.InnerText;

        static string Agora() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

        static string NovoProtocolo() => Random.Shared.NextInt64(135_000_000_000_000, 136_000_000_000_000).ToString();
    }
}
