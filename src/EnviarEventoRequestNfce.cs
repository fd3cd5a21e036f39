using System.ComponentModel.DataAnnotations;

namespace AssinadorNFCeApi.Controllers
{
    public class EnviarEventoRequestNfce
    {
        [Required(ErrorMessage = "O XML assinado do evento é obrigatório.")]
        public string XmlAssinado { get; set; } = string.Empty;
        
        /// <summary>
        /// Required cannot detect a missing non-nullable int, because an absent value binds as 0.
        /// </summary>
        [Required(ErrorMessage = "O tipo do certificado (1-A1, 2-A3) é obrigatório.")]
        public int certificadoTipo { get; set; } // 1 para A1, 2 para A3

        /// <summary>
        /// The Range check rejects 0, so TpAmb must always be sent explicitly.
        /// </summary>
        [Range(1, 2, ErrorMessage = "Ambiente deve ser 1 (Produção) ou 2 (Homologação).")]
        public int TpAmb { get; set; } // 1 para Produção, 2 para Homologação

        public string certificadoA3ID { get; set; } = string.Empty;
        public string CertificadoPath { get; set; } = string.Empty;
        public string Senha { get; set; } = string.Empty;
        public string CaminhoXml { get; set; } = string.Empty;
    }

    public class EnviarEventoResponseNfce
    {
        public int HttpStatus { get; set; }
        /// <summary>
        /// Sucesso compares this exact text, so a code with spaces or padding counts as failure.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public string Motivo { get; set; } = string.Empty;
        public string? Protocolo { get; set; } // Novo: Protocolo de autorização
        public string? DataRecebimento { get; set; } // Novo: Data de recebimento
        public string? ChaveNFe { get; set; } // Novo: Chave de acesso
        public string? TpAmb { get; set; }    // Ambiente (1-Prod, 2-Hom)
        public string? VerAplic { get; set; } // Versão da aplicação que processou
        public string? DigVal { get; set; }   // Digest Value para validar integridade do XML assinado
        public string? SoapResponse { get; set; } // Novo: Resposta bruta da Sefaz
        public string? Endpoint { get; set; }    // Novo: URL destino (Auditoria)
        public string? CaminhoGravado { get; set; } // Novo: Caminho final do XML
        
        // Flag auxiliar para facilitar no C#
        public bool Sucesso => Status == "135" || Status == "128";
        public string? XmlAutorizado { get; set; }
        public string? LogInterno { get; set; }
        /// <summary>
        /// Starts as an empty list so callers can add errors without a null check.
        /// </summary>
        public List<string> ErrosValidacao { get; set; } = new();
    }
}
