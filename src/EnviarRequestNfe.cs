/*
 * Request and response shapes for sending a signed XML for authorization. The request names the
 * XML, the certificate type with either an A3 identifier or a file path and password, the
 * environment, CSC values and a save path. The response gathers the fields returned by the
 * service.
 */
using System.ComponentModel.DataAnnotations;

namespace AssinadorNFCeApi.Controllers
{
    public class EnviarRequestNfe
    {
        [Required(ErrorMessage = "O XML assinado é obrigatório.")]
        public string XmlAssinado { get; set; } = string.Empty;
        
        [Required(ErrorMessage = "Tipo do certificado é obrigatório.")]
        public int certificadoTipo { get; set; } // 1 para A1, 2 para A3

        /// <summary>
        /// Omitting TpAmb leaves it at 0, which the range check rejects.
        /// </summary>
        [Range(1, 2, ErrorMessage = "Ambiente deve ser 1 (Produção) ou 2 (Homologação).")]
        public int TpAmb { get; set; } // 1 para Produção, 2 para Homologação

        public string certificadoA3ID { get; set; } = string.Empty;
        public string CertificadoPath { get; set; } = string.Empty;
        public string Senha { get; set; } = string.Empty;
        public string csc { get; set; } = string.Empty;
        public string idToken { get; set; } = string.Empty;
        public string CaminhoXml { get; set; } = string.Empty;
    }

    public class EnviarResponseNfe
    {
        public int HttpStatus { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Motivo { get; set; } = string.Empty;
        public string? Protocolo { get; set; }
        public string? DataRecebimento { get; set; }
        public string? ChaveNFe { get; set; }
        public string? TpAmb { get; set; }
        public string? VerAplic { get; set; }
        public string? DigVal { get; set; }
        public string? SoapResponse { get; set; }
        public string? Endpoint { get; set; }
        public string? CaminhoGravado { get; set; }
        public string? debugHash { get; set; }
        public string? cscUtilizado { get; set; }
        public string? idTokenUtilizado { get; set; }

        /// <summary>
        /// True only for "100", "104", "103" or "150". Unlike the event response, "135" and "128"
        /// give false here.
        /// </summary>
        public bool Sucesso => Status == "100" || Status == "104" || Status == "103" || Status == "150";
        public string? XmlAutorizado { get; set; }
        public string? LogInterno { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is not null after construction unless reassigned.
        /// </summary>
        public List<string> ErrosValidacao { get; set; } = new();
    }
}
