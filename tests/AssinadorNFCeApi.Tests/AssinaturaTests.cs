/*
 * Tests the signing routes. Each test posts an NFe, NFC-e or cancellation built by Apoio and
 * checks the returned signature against the test certificate. The NFC-e A1 case also checks the QR
 * code and the saved file. A theory posts invalid requests and expects a 400 whose body contains a
 * given message.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using static AssinadorNFCeApi.Tests.Apoio;

namespace AssinadorNFCeApi.Tests
{
    public class AssinaturaTests
    {
        [Fact]
        public async Task NFCe_assinada_com_A1_tem_assinatura_qrcode_e_arquivo()
        {
            string chave = NovaChave("65");
            string arquivo = Path.Combine(PastaDosXml, $"nfce-{chave}.xml");

            // A relative file name is sent, and the API is expected to place it under PastaDosXml,
            // where arquivo points.
            var (resposta, corpo) = await Post("api/Assinatura/assinar", PedidoAssinatura(Nfe(chave, IcmsSn102), caminhoArquivoXml: $"nfce-{chave}.xml"));

            Assert.Equal(200, (int)resposta.StatusCode);
            string xml = corpo["xmlAssinado"].GetString()!;
            Assert.True(AssinaturaConfere(xml, "infNFe"));

            // The expected parameter is the key followed by "|2|2|1". The hash is SHA-1 over that
            // text with the CSC appended, in uppercase hex as Convert.ToHexString produces it.
            string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{chave}|2|2|1{Csc}")));
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.Equal($"https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode?p={chave}|2|2|1|{hash}",
                doc.GetElementsByTagName("qrCode", Ns)[0]!.InnerText);
            // The saved file must equal the returned XML exactly.
            Assert.Equal(xml, File.ReadAllText(arquivo));
        }

        [Fact]
        public async Task NFCe_assinada_com_A3_do_repositorio_pessoal()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // The generated certificate is put in the current user's personal store so the A3 path
            // can find it by serial number; finally removes it even when an assertion fails.
            store.Add(Certificado);
            try
            {
                // certificadoTipo 2 sends no PFX path or password, only the serial number of the
                // certificate to look up.
                var pedido = new { certificadoTipo = 2, certificadoA3ID = Certificado.SerialNumber, XmlOriginal = Nfe(NovaChave("65"), IcmsSn102), csc = Csc, idToken = "1", Ambiente = "2" };
                var (resposta, corpo) = await Post("api/Assinatura/assinar", pedido);

                Assert.Equal(200, (int)resposta.StatusCode);
                Assert.True(AssinaturaConfere(corpo["xmlAssinado"].GetString()!, "infNFe"));
            }
            finally
            {
                store.Remove(Certificado);
            }
        }

        [Fact]
        public async Task NFe_assinada_com_A1()
        {
            string xml = await Assinar("api/AssinaturaNfe/assinar", Nfe(NovaChave("55"), Icms00));
            Assert.True(AssinaturaConfere(xml, "infNFe"));
        }

        [Theory]
        [InlineData("api/AssinaturaEventoNfe/assinarEventoNFe", "55")]
        [InlineData("api/AssinaturaEventoNfce/assinarEventoNFce", "65")]
        public async Task Evento_de_cancelamento_assinado_com_A1(string rota, string mod)
        {
            // Signing does not check the protocol, so any value works here; only the infEvento Id
            // is referenced.
            string xml = await Assinar(rota, Cancelamento(NovaChave(mod), "135260000000001"));
            Assert.True(AssinaturaConfere(xml, "infEvento"));
        }

        /// <summary>
        /// The key is built once, so both entries that use it share it. The path fora lies directly
        /// in the temp folder, outside PastaDosXml, so the path check must refuse it.
        /// </summary>
        public static TheoryData<string, object, string> PedidosInvalidos()
        {
            string chave = NovaChave("55");
            string fora = Path.Combine(Path.GetTempPath(), $"fora-{chave}.xml");
            return new()
            {
                { "api/Assinatura/assinar", new { XmlOriginal = "" }, "Requisição inválida." },
                { "api/AssinaturaEventoNfe/assinarEventoNFe", new { XmlOriginal = "" }, "XML original não fornecido." },
                { "api/AssinaturaNfe/assinar", new { certificadoTipo = 1, XmlOriginal = Nfe(chave, Icms00), CaminhoCertificado = "/nao/existe.pfx" }, "Arquivo do certificado A1 não encontrado." },
                { "api/Assinatura/assinar", PedidoAssinatura(Nfe(NovaChave("65"), IcmsSn102), ambiente: "3"), "Ambiente inválido" },
                { "api/AssinaturaEventoNfce/assinarEventoNFce", PedidoAssinatura(Cancelamento(chave, "1").Replace($" Id=\"ID110111{chave}01\"", "")), "Atributo 'Id' da tag <infEvento> está vazio." },
                { "api/AssinaturaNfe/assinar", new { certificadoTipo = 2, certificadoA3ID = "SERIAL-INEXISTENTE", XmlOriginal = Nfe(chave, Icms00) }, "Certificado A3 'SERIAL-INEXISTENTE' não encontrado." },
                { "api/AssinaturaNfe/assinar", PedidoAssinatura(Nfe(chave, Icms00), caminhoArquivoXml: fora), "O caminho do XML deve ficar dentro da pasta" },
                { "api/Assinatura/assinar", PedidoAssinatura(Nfe(NovaChave("65"), IcmsSn102), caminhoArquivoXml: fora), "O caminho do XML deve ficar dentro da pasta" }
            };
        }

        [Theory]
        [MemberData(nameof(PedidosInvalidos))]
        public async Task Pedido_invalido_responde_400_com_a_mensagem(string rota, object pedido, string mensagem)
        {
            var (resposta, corpo) = await Post(rota, pedido);

            Assert.Equal(400, (int)resposta.StatusCode);
            // Any property of the body may hold the message; JsonElement.ToString gives the raw
            // JSON of nested objects, so text inside an errors object also matches.
            Assert.Contains(corpo.Values, v => v.ToString().Contains(mensagem));
        }
    }
}
