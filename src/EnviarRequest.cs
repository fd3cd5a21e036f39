using System.ComponentModel.DataAnnotations;

namespace AssinadorNFCeApi.Controllers
{
    public class EnviarRequest
    {
        [Required(ErrorMessage = "O XML assinado é obrigatório.")]
        public string XmlAssinado { get; set; } = string.Empty;
        
        /// <summary>
        /// A missing value binds as 0 and passes Required. TransmissaoController treats every value
        /// except 2 as A1.
        /// </summary>
        [Required(ErrorMessage = "Tipo do certificado é obrigatório.")]
        public int certificadoTipo { get; set; } // 1 para A1, 2 para A3

        /// <summary>
        /// TransmissaoController picks the production endpoint only for 1. Range keeps the value to
        /// 1 or 2.
        /// </summary>
        [Range(1, 2, ErrorMessage = "Ambiente deve ser 1 (Produção) ou 2 (Homologação).")]
        public int TpAmb { get; set; } // 1 para Produção, 2 para Homologação

        // Usado quando certificadoTipo = 2 (A3)
        public string certificadoA3ID { get; set; } = string.Empty; // Serial Number exato do certificado A3 (USB/Token)

        // Usado quando certificadoTipo = 1 (A1)
        public string CertificadoPath { get; set; } = string.Empty;
        /// <summary>
        /// Password for the A1 file at CertificadoPath; not read when certificadoTipo is 2.
        /// </summary>
        public string Senha { get; set; } = string.Empty;
        /// <summary>
        /// TransmissaoController only echoes csc and idToken back in the response and debugHash. It
        /// does not put them into the XML.
        /// </summary>
        public string csc { get; set; } = string.Empty;
        public string idToken { get; set; } = string.Empty;

        // Opcional: Onde salvar o XML enviado e o Retorno
        public string CaminhoXml { get; set; } = string.Empty;
    }

    public class EnviarResponse
    {
        public int HttpStatus { get; set; }
        /// <summary>
        /// Sucesso matches these as exact strings.
        /// </summary>
        public string Status { get; set; } = string.Empty;      // 100=Autorizado, 104=Lote, 103=Lote recebido, 150=Autorizado fora prazo
        public string Motivo { get; set; } = string.Empty;      // Mensagem explicativa da Sefaz
        public string? Protocolo { get; set; } // Novo: Protocolo de autorização
        public string? DataRecebimento { get; set; } // Novo: Data de recebimento
        public string? ChaveNFe { get; set; } // Novo: Chave de acesso
        public string? TpAmb { get; set; }    // Ambiente (1-Prod, 2-Hom)
        public string? VerAplic { get; set; } // Versão da aplicação que processou
        public string? DigVal { get; set; }   // Digest Value para validar integridade do XML assinado
        public string? SoapResponse { get; set; } // Novo: Resposta bruta da Sefaz
        public string? Endpoint { get; set; }    // Novo: URL destino (Auditoria)
        public string? CaminhoGravado { get; set; } // Novo: Caminho final do XML
        public string? debugHash { get; set; } // Novo: "CHAVE:{chave} | AMB:{tpAmb} | idToken:{idToken} | CSC:{csc}"
        public string? cscUtilizado { get; set; } // Novo: CSC enviado
        public string? idTokenUtilizado { get; set; } // Novo: idToken enviado
        
        // Flag auxiliar para facilitar no C#
        public bool Sucesso => Status == "100" || Status == "104" || Status == "103" || Status == "150";
        public string? XmlAutorizado { get; set; }
        public string? LogInterno { get; set; }
        public List<string> ErrosValidacao { get; set; } = new();
    }
}
