using System.Xml;

namespace AssinadorNFCeApi.Services
{
    // Retorno do NFeAutorizacao4 (nfeResultMsg/retEnviNFe)
    public class SefazReceiverService
    {
        public static List<RetornoSefaz> Interpretar(string soapResult) =>
            RetornoSefaz.Ler(soapResult, "retEnviNFe", "protNFe", "dhRecbto");

        // nfeProc: a NFe assinada, intacta, seguida do protNFe devolvido
        public static string MontarXmlAutorizado(XmlDocument assinado, RetornoSefaz retorno) =>
            RetornoSefaz.Montar(assinado, retorno, "nfeProc", "4.00", "NFe");
    }

    public class SefazReceiverServiceNfe : SefazReceiverService { }
}
