/*
 * Parses SEFAZ SOAP replies into RetornoSefaz results and builds the proc document that joins a
 * signed document with its returned result. Ler makes one result per result element in the NFe
 * namespace and falls back to the lot element when there are none. Montar wraps the signed
 * document, and that result's Elemento if present, under a new root. The receiver services supply
 * the tag names, so the same code serves both authorizations and events.
 */
using System.Xml;

namespace AssinadorNFCeApi.Services
{
    // Um resultado devolvido pela SEFAZ: de um protNFe/retEvento ou, sem eles, do próprio lote
    public class RetornoSefaz
    {
        const string Ns = "http://www.portalfiscal.inf.br/nfe";

        public string Status { get; set; } = string.Empty;
        public string Motivo { get; set; } = string.Empty;
        public string? ChaveNFe { get; set; }
        public string? Protocolo { get; set; }
        public string? DataRecebimento { get; set; }
        public string? VerAplic { get; set; }
        public string? DigVal { get; set; }
        public XmlElement? Elemento { get; set; } // protNFe ou retEvento de origem

        internal static List<RetornoSefaz> Ler(string soapResult, string tagLote, string tagResultado, string tagData)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(soapResult);

            // The search covers all descendants, so a reply with two protNFe gives two results in
            // document order, each keeping its own element for Montar.
            var lista = doc.GetElementsByTagName(tagResultado, Ns).Cast<XmlElement>()
                .Select(e => Criar(e, tagData, e)).ToList();

            // Lote rejeitado por inteiro: não há resultado por documento
            if (lista.Count == 0 && doc.GetElementsByTagName(tagLote, Ns)[0] is XmlElement lote)
                lista.Add(Criar(lote, tagData, null));

            return lista;
        }

        internal static string Montar(XmlDocument assinado, RetornoSefaz retorno, string tagProc, string versao, string tagDocumento)
        {
            var proc = new XmlDocument { PreserveWhitespace = true };
            var raiz = proc.CreateElement(tagProc, Ns);
            raiz.SetAttribute("versao", versao);
            proc.AppendChild(raiz);

            // The lookup has no namespace and matches the qualified name, so a prefixed element
            // would not be found; ImportNode takes a deep copy into the new document.
            var documento = assinado.GetElementsByTagName(tagDocumento)[0] ?? throw new Exception($"Tag {tagDocumento} não encontrada.");
            raiz.AppendChild(proc.ImportNode(documento, true));
            if (retorno.Elemento != null)
                raiz.AppendChild(proc.ImportNode(retorno.Elemento, true));

            return proc.OuterXml;
        }

        /// <summary>
        /// Status and Motivo fall back to an empty string, and the other fields stay null when
        /// their tag is missing.
        /// </summary>
        static RetornoSefaz Criar(XmlElement e, string tagData, XmlElement? elemento) => new RetornoSefaz
        {
            Status = Valor(e, "cStat") ?? string.Empty,
            Motivo = Valor(e, "xMotivo") ?? string.Empty,
            ChaveNFe = Valor(e, "chNFe"),
            Protocolo = Valor(e, "nProt"),
            DataRecebimento = Valor(e, tagData),
            VerAplic = Valor(e, "verAplic"),
            DigVal = Valor(e, "digVal"),
            Elemento = elemento
        };

        /// <summary>
        /// Takes the text of the first descendant with that local name in the NFe namespace,
        /// however deeply nested, or null when there is none.
        /// </summary>
        static string? Valor(XmlElement e, string tag) => e.GetElementsByTagName(tag, Ns)[0]?.InnerText;
    }
}
