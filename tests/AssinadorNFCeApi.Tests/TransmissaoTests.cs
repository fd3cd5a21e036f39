/*
 * Tests transmission end to end. Documents are signed through the API, sent to SefazStub through
 * the API's transmission routes, and the returned status, protocol and proc XML are checked,
 * including the saved file and a NFeProc deserialization. Rotas maps each model to its four routes
 * and ICMS group. Autorizar runs sign-then-send to get a key and protocol for the cancellation
 * tests, which works only while the same stub process keeps them in memory.
 */
using System.Xml;
using System.Xml.Serialization;
using AssinadorNFCeApi.Controllers;
using static AssinadorNFCeApi.Tests.Apoio;

namespace AssinadorNFCeApi.Tests
{
    public class TransmissaoTests
    {
        /// <summary>
        /// Model codes used both as keys of Rotas and as the mod passed to NovaChave.
        /// </summary>
        const string NFe = "55", NFCe = "65";

        /// <summary>
        /// The routes differ in form, one NFC-e route even lacks the api/ prefix, so each must
        /// match its controller exactly.
        /// </summary>
        static readonly Dictionary<string, (string Assinar, string Enviar, string AssinarEvento, string EnviarEvento, string Icms)> Rotas = new()
        {
            [NFe] = ("api/AssinaturaNfe/assinar", "api/TransmissaoNfe/enviarNFe",
                "api/AssinaturaEventoNfe/assinarEventoNFe", "api/TransmissaoEventoNfe/enviarEventoNFe", Icms00),
            [NFCe] = ("api/Assinatura/assinar", "Transmissao/enviar",
                "api/AssinaturaEventoNfce/assinarEventoNFce", "api/TransmissaoEventoNfce/enviarEventoNFce", IcmsSn102)
        };

        static async Task<(string Chave, string Protocolo)> Autorizar(string mod)
        {
            string chave = NovaChave(mod);
            string assinado = await Assinar(Rotas[mod].Assinar, Nfe(chave, Rotas[mod].Icms));
            var (resposta, corpo) = await Post(Rotas[mod].Enviar, PedidoEnvio(assinado));
            Assert.Equal(200, (int)resposta.StatusCode);
            return (chave, corpo["protocolo"].GetString()!);
        }

        [Theory]
        [InlineData(NFe, "00")]
        [InlineData(NFCe, "102")]
        public async Task Documento_autorizado_vira_nfeProc_assinado_gravado_e_legivel(string mod, string cstOuCsosn)
        {
            string chave = NovaChave(mod);
            // An absolute path is allowed when it lies inside PastaDosXml.
            string arquivo = Path.Combine(PastaDosXml, $"proc-{chave}.xml");
            string assinado = await Assinar(Rotas[mod].Assinar, Nfe(chave, Rotas[mod].Icms));

            var (resposta, corpo) = await Post(Rotas[mod].Enviar, PedidoEnvio(assinado, caminhoXml: arquivo));

            Assert.Equal(200, (int)resposta.StatusCode);
            Assert.Equal("100", corpo["status"].GetString());
            string protocolo = corpo["protocolo"].GetString()!;
            // The stub draws protocols from 135_000_000_000_000 up to 136_000_000_000_000, which
            // all have 15 digits.
            Assert.Matches("^[0-9]{15}$", protocolo);

            string proc = corpo["xmlAutorizado"].GetString()!;
            Assert.StartsWith("<nfeProc", proc);
            Assert.True(AssinaturaConfere(proc, "infNFe"));
            Assert.Equal(proc, File.ReadAllText(arquivo));

            // Reading the proc back with XmlSerializer confirms it fits the NFeProc model from the
            // API.
            var nfeProc = (NFeProc)new XmlSerializer(typeof(NFeProc)).Deserialize(new StringReader(proc))!;
            Assert.Equal("NFe" + chave, nfeProc.NFe.infNFe.Id);
            Assert.Equal(protocolo, nfeProc.protNFe.infProt.nProt);
            Assert.NotEmpty(nfeProc.protNFe.infProt.dhRecbto);
            // The expected value pairs with the ICMS group Rotas gives each model: "00" for ICMS00
            // and "102" for ICMSSN102.
            Assert.Equal(cstOuCsosn, nfeProc.NFe.infNFe.det[0].imposto.ICMS.GetCstOrCsosn());
        }

        [Theory]
        [InlineData(NFe)]
        [InlineData(NFCe)]
        public async Task Cancelamento_registrado_vira_procEventoNFe(string mod)
        {
            var (chave, protocolo) = await Autorizar(mod);
            // The cancellation carries the protocol from Autorizar, which the stub compares with
            // the one it stored for that key.
            string evento = await Assinar(Rotas[mod].AssinarEvento, Cancelamento(chave, protocolo));

            var (resposta, corpo) = await Post(Rotas[mod].EnviarEvento, PedidoEnvio(evento));

            Assert.Equal(200, (int)resposta.StatusCode);
            Assert.Equal("135", corpo["status"].GetString());
            var proc = new XmlDocument();
            proc.LoadXml(corpo["xmlAutorizado"].GetString()!);
            Assert.Equal("procEventoNFe", proc.DocumentElement!.LocalName);
            // XmlDocument drops whitespace by default, so the root must hold exactly evento
            // followed by retEvento.
            Assert.Equal(new[] { "evento", "retEvento" }, proc.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => n.LocalName));
            Assert.True(AssinaturaConfere(proc.OuterXml, "infEvento"));
            // chNFe first appears in the signed infEvento, so index 1 is the copy inside the
            // returned retEvento.
            Assert.Equal(chave, proc.GetElementsByTagName("chNFe", Ns)[1]!.InnerText);
        }

        [Theory]
        [InlineData("Transmissao/enviar", NFCe)]
        [InlineData("api/TransmissaoNfe/enviarNFe", NFe)]
        [InlineData("api/TransmissaoEventoNfce/enviarEventoNFce", NFCe)]
        [InlineData("api/TransmissaoEventoNfe/enviarEventoNFe", NFe)]
        public async Task Caminho_fora_da_pasta_dos_xml_nao_e_gravado_nem_transmitido(string rota, string mod)
        {
            string fora = Path.Combine(Path.GetTempPath(), $"fora-{Guid.NewGuid():N}.xml");
            // Event routes also receive a signed NFe here. The test only needs the path to be
            // refused with 500, the message in motivo, and no file at fora.
            string assinado = await Assinar(Rotas[mod].Assinar, Nfe(NovaChave(mod), Rotas[mod].Icms));

            var (resposta, corpo) = await Post(rota, PedidoEnvio(assinado, caminhoXml: fora));

            Assert.Equal(500, (int)resposta.StatusCode);
            Assert.Contains("O caminho do XML deve ficar dentro da pasta", corpo["motivo"].GetString());
            Assert.False(File.Exists(fora));
        }

        [Fact]
        public async Task Cancelamento_de_chave_nao_autorizada_e_rejeitado()
        {
            // This key was never authorized, so the stub answers 217; the API then replies 400
            // with xmlAutorizado null.
            string evento = await Assinar(Rotas[NFCe].AssinarEvento, Cancelamento(NovaChave(NFCe), "135260000000001"));

            var (resposta, corpo) = await Post(Rotas[NFCe].EnviarEvento, PedidoEnvio(evento));

            Assert.Equal(400, (int)resposta.StatusCode);
            Assert.Equal("217", corpo["status"].GetString());
            Assert.Equal(System.Text.Json.JsonValueKind.Null, corpo["xmlAutorizado"].ValueKind);
        }

        [Fact]
        public async Task NFe_alterada_depois_de_assinada_e_rejeitada()
        {
            string assinado = await Assinar(Rotas[NFe].Assinar, Nfe(NovaChave(NFe), Icms00));

            // Changing vNF after signing makes the digest stop matching, so the stub answers 297
            // for that NFe.
            var (resposta, corpo) = await Post(Rotas[NFe].Enviar, PedidoEnvio(assinado.Replace("<vNF>10.00</vNF>", "<vNF>99.00</vNF>")));

            Assert.Equal(400, (int)resposta.StatusCode);
            Assert.Equal("297", corpo["status"].GetString());
        }

        [Fact]
        public async Task Lote_sem_assinatura_e_rejeitado_pelo_cStat_do_retEnviNFe()
        {
            // An unsigned NFe makes the stub reject the whole lot with 225 and no protNFe, so the
            // result comes from retEnviNFe itself.
            var (resposta, corpo) = await Post(Rotas[NFCe].Enviar, PedidoEnvio(Nfe(NovaChave(NFCe), IcmsSn102)));

            Assert.Equal(400, (int)resposta.StatusCode);
            Assert.Equal("225", corpo["status"].GetString());
            Assert.Equal("Rejeição: Falha no Schema XML do lote de NFe", corpo["motivo"].GetString());
        }

        [Fact]
        public async Task Ambiente_fora_de_1_e_2_responde_400()
        {
            // A bare <NFe/> is sent, so the 400 can only come from the TpAmb check, reported under
            // errors.
            var (resposta, corpo) = await Post(Rotas[NFe].Enviar, PedidoEnvio("<NFe/>", tpAmb: 0));

            Assert.Equal(400, (int)resposta.StatusCode);
            Assert.Contains("TpAmb", corpo["errors"].ToString());
        }
    }
}
