/*
 * Shared setup for the integration tests, run once by the static constructor. It creates a
 * self-signed RSA certificate, saves it as a password-protected PFX and reloads it. It then starts
 * SefazStub, points SEFAZ_URL at it, sets PASTA_XML, and only after that creates the API client.
 * The helpers build NFe and cancellation XML and the request bodies the routes expect, post them,
 * and check a returned signature against the test certificate.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text.Json;
using System.Xml;
using Microsoft.AspNetCore.Mvc.Testing;

namespace AssinadorNFCeApi.Tests
{
    // A API em memória, a SEFAZ stand-in num Kestrel em porta livre do loopback e um certificado A1 feito na hora
    public static class Apoio
    {
        public const string Ns = "http://www.portalfiscal.inf.br/nfe";
        /// <summary>
        /// The CNPJ goes into the certificate subject, into every generated key and into the emit
        /// and event CNPJ tags.
        /// </summary>
        public const string Cnpj = "12345678000195";
        public const string Senha = "senha-teste";
        /// <summary>
        /// Tests recompute the NFC-e QR code hash with this CSC, so it must match the csc sent in
        /// the requests.
        /// </summary>
        public const string Csc = "0123456789ABCDEF0123456789ABCDEF";
        public const string Icms00 = "<ICMS00><orig>0</orig><CST>00</CST></ICMS00>";
        public const string IcmsSn102 = "<ICMSSN102><orig>0</orig><CSOSN>102</CSOSN></ICMSSN102>";

        public static readonly X509Certificate2 Certificado;
        /// <summary>
        /// The random GUID gives each test run its own PFX file and XML folder under the temp path.
        /// </summary>
        public static readonly string CaminhoPfx = Path.Combine(Path.GetTempPath(), $"a1-{Guid.NewGuid():N}.pfx");
        public static readonly string PastaDosXml = Path.Combine(Path.GetTempPath(), $"xml-{Guid.NewGuid():N}");
        public static readonly HttpClient Cliente;

        static Apoio()
        {
            using var rsa = RSA.Create(2048);
            var pedido = new CertificateRequest($"CN=EMPRESA TESTE LTDA:{Cnpj}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // A notBefore one day back makes the certificate valid from the very start of the run.
            using var gerado = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllBytes(CaminhoPfx, gerado.Export(X509ContentType.Pfx, Senha));
            // Reloading from CaminhoPfx yields the same certificate, with its private key, that
            // the requests point the API to; the using statements dispose gerado and rsa when the
            // constructor ends.
            Certificado = X509CertificateLoader.LoadPkcs12FromFile(CaminhoPfx, Senha, X509KeyStorageFlags.Exportable);

            var sefaz = new WebApplicationFactory<SefazStub.Program>();
            // Port 0 lets Kestrel pick a free port, and BaseAddress is read only after
            // StartServer, so the URL placed in SEFAZ_URL carries the real port.
            sefaz.UseKestrel(0);
            sefaz.StartServer();
            Environment.SetEnvironmentVariable("SEFAZ_URL", sefaz.CreateClient().BaseAddress!.ToString());

            Environment.SetEnvironmentVariable("PASTA_XML", PastaDosXml);
            // Both environment variables are already set when this factory starts the API, so the
            // API runs with the stub's URL and the temporary XML folder.
            Cliente = new WebApplicationFactory<Program>().CreateClient();
        }

        /// <summary>
        /// Layout: "352612", the 14-digit CNPJ, mod, "001", 9 random digits, "1", 8 random digits
        /// and a fixed "9", which is 6+14+2+3+9+1+8+1 = 44 characters. With mod "65", characters
        /// 20–21 are "65", which Nfe reads back.
        /// </summary>
        public static string NovaChave(string mod) =>
            $"352612{Cnpj}{mod}001{Random.Shared.Next(1, 999_999_999):D9}1{Random.Shared.Next(0, 99_999_999):D8}9";

        /// <summary>
        /// A minimal NFe whose mod comes from the key and whose Id is "NFe" plus the key; the
        /// signature must reference that Id.
        /// </summary>
        public static string Nfe(string chave, string icms) =>
            $"<NFe xmlns=\"{Ns}\"><infNFe versao=\"4.00\" Id=\"NFe{chave}\"><ide><cUF>35</cUF><natOp>VENDA</natOp>" +
            $"<mod>{chave.Substring(20, 2)}</mod><serie>1</serie><nNF>1</nNF><dhEmi>2026-12-14T10:00:00-03:00</dhEmi>" +
            "<tpImp>4</tpImp><tpAmb>2</tpAmb></ide><emit><CNPJ>" + Cnpj + "</CNPJ></emit>" +
            $"<det nItem=\"1\"><prod><cProd>1</cProd><vProd>10.00</vProd></prod><imposto><ICMS>{icms}</ICMS></imposto></det>" +
            "<total><ICMSTot><vICMS>0.00</vICMS><vNF>10.00</vNF></ICMSTot></total><transp><modFrete>9</modFrete></transp>" +
            "</infNFe></NFe>";

        /// <summary>
        /// The Id is "ID110111", then the key, then "01". For the stub to answer 135, nProt must
        /// equal the protocol it stored when the key was authorized.
        /// </summary>
        public static string Cancelamento(string chave, string nProt) =>
            $"<envEvento versao=\"1.00\" xmlns=\"{Ns}\"><idLote>1</idLote><evento versao=\"1.00\">" +
            $"<infEvento Id=\"ID110111{chave}01\"><cOrgao>35</cOrgao><tpAmb>2</tpAmb><CNPJ>{Cnpj}</CNPJ><chNFe>{chave}</chNFe>" +
            "<dhEvento>2026-12-14T10:30:00-03:00</dhEvento><tpEvento>110111</tpEvento><nSeqEvento>1</nSeqEvento><verEvento>1.00</verEvento>" +
            $"<detEvento versao=\"1.00\"><descEvento>Cancelamento</descEvento><nProt>{nProt}</nProt>" +
            "<xJust>Erro na emissao do documento fiscal</xJust></detEvento></infEvento></evento></envEvento>";

        /// <summary>
        /// PostAsJsonAsync writes these names in camelCase, so their mixed casing here does not
        /// matter to the API.
        /// </summary>
        public static object PedidoAssinatura(string xml, string ambiente = "2", string caminhoArquivoXml = "") => new
        {
            certificadoTipo = 1,
            XmlOriginal = xml,
            CaminhoCertificado = CaminhoPfx,
            SenhaCertificado = Senha,
            csc = Csc,
            idToken = "000001",
            Ambiente = ambiente,
            UrlBaseQRCode = "https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode",
            UrlConsulta = "https://www.homologacao.nfce.fazenda.sp.gov.br/consulta",
            CaminhoArquivoXml = caminhoArquivoXml
        };

        public static object PedidoEnvio(string xmlAssinado, int tpAmb = 2, string caminhoXml = "") => new
        {
            XmlAssinado = xmlAssinado,
            certificadoTipo = 1,
            TpAmb = tpAmb,
            CertificadoPath = CaminhoPfx,
            Senha,
            csc = Csc,
            idToken = "000001",
            CaminhoXml = caminhoXml
        };

        /// <summary>
        /// The body is read as a JSON object even for error statuses, so each route must answer
        /// with an object for this call to work.
        /// </summary>
        public static async Task<(HttpResponseMessage Resposta, Dictionary<string, JsonElement> Corpo)> Post(string rota, object pedido)
        {
            var resposta = await Cliente.PostAsJsonAsync(rota, pedido);
            return (resposta, (await resposta.Content.ReadFromJsonAsync<Dictionary<string, JsonElement>>())!);
        }

        public static async Task<string> Assinar(string rota, string xml)
        {
            var (resposta, corpo) = await Post(rota, PedidoAssinatura(xml));
            Assert.Equal(200, (int)resposta.StatusCode);
            return corpo["xmlAssinado"].GetString()!;
        }

        // A Signature do documento referencia o elemento assinado e confere com a chave do certificado de teste
        public static bool AssinaturaConfere(string xml, string tagAssinada)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
            string id = ((XmlElement)doc.GetElementsByTagName(tagAssinada)[0]!).GetAttribute("Id");
            // Only the first Reference is compared with the element's Id; passing true checks the
            // signature value against this certificate's key alone, without the chain validation a
            // self-signed certificate would fail.
            return ((Reference)signedXml.SignedInfo!.References[0]!).Uri == "#" + id && signedXml.CheckSignature(Certificado, true);
        }
    }
}
