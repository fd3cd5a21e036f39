/*
 * Applies the shared RetornoSefaz parsing and assembly to event replies: results come from
 * retEvento with dhRegEvento as the date, or from retEnvEvento, and procEventoNFe 1.00 wraps the
 * evento element.
 */
using System.Xml;

namespace AssinadorNFCeApi.Services
{
    // Retorno do NFeRecepcaoEvento4 (nfeResultMsg/retEnvEvento)
    public class SefazReceiverServiceEventoNfe
    {
        public static List<RetornoSefaz> Interpretar(string soapResult) =>
            RetornoSefaz.Ler(soapResult, "retEnvEvento", "retEvento", "dhRegEvento");

        // procEventoNFe: o evento assinado seguido do retEvento devolvido
        public static string MontarXmlAutorizado(XmlDocument assinado, RetornoSefaz retorno) =>
            RetornoSefaz.Montar(assinado, retorno, "procEventoNFe", "1.00", "evento");
    }

    /// <summary>
    /// Adds no members, so it parses and assembles exactly as its base does.
    /// </summary>
    public class SefazReceiverServiceEventoNfce : SefazReceiverServiceEventoNfe { }
}
