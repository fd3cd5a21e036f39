/*
 * Maps an nfeProc XML document onto objects for XmlSerializer, keeping only the parts the model
 * names: identification, items with their ICMS groups, totals, transport, payment, extra info, and
 * the protocol number and receipt time. Repeated elements such as det, NFref, vol and detPag are
 * read as flat lists with no wrapper element. Most child objects are created by initializers, so
 * an absent element yields an empty object rather than null. ICMS.GetCstOrCsosn reduces an item's
 * tax group to one code.
 */
using System.Xml.Serialization;

namespace AssinadorNFCeApi.Controllers
{
    /// <summary>
    /// The root element must be nfeProc in this namespace, or the serializer rejects the document.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute("nfeProc", Namespace = "http://www.portalfiscal.inf.br/nfe")]
    public class NFeProc
    {
        public NFe NFe { get; set; } = new NFe();
        public ProtNFe protNFe { get; set; } = new ProtNFe();
    }

    public class ProtNFe
    {
        public InfProt infProt { get; set; } = new InfProt();
    }

    public class InfProt
    {
        public string nProt { get; set; } = "";
        public string dhRecbto { get; set; } = "";
    }

    public class NFe
    {
        public InfNFe infNFe { get; set; } = new InfNFe();
    }

    public class InfNFe
    {
        /// <summary>
        /// Read from the Id attribute of infNFe, not from a child element.
        /// </summary>
        [XmlAttribute] public string Id { get; set; } = "";
        public Ide ide { get; set; } = new Ide();
        public Emit emit { get; set; } = new Emit();
        public Dest dest { get; set; } = new Dest();

        /// <summary>
        /// XmlElement on a list makes each sibling det element one entry, in document order, with
        /// no enclosing list element.
        /// </summary>
        [XmlElement("det")]
        public List<Det> det { get; set; } = new List<Det>();

        public Total total { get; set; } = new Total();
        public Transp transp { get; set; } = new Transp();

        /// <summary>
        /// Has no initializer, so pag is null when the document has no pag element.
        /// </summary>
        [XmlElement("pag")]
        public Pagamento? pag { get; set; }

        public InfAdic infAdic { get; set; } = new InfAdic();
    }

    public class Ide
    {
        /// <summary>
        /// Parsed as integers, so non-numeric text here makes deserialization fail.
        /// </summary>
        public int tpImp { get; set; }
        public int tpAmb { get; set; }
        public string mod { get; set; } = "";
        public string nNF { get; set; } = "";
        public string serie { get; set; } = "";
        public string dhEmi { get; set; } = "";
        public string dhSaiEnt { get; set; } = "";
        public string natOp { get; set; } = "";

        [XmlElement("NFref")]
        public List<NFref> NFref { get; set; } = new List<NFref>();
    }

    public class NFref
    {
        public string? refNFe { get; set; }
        public string? refCTe { get; set; }
        public RefNF? refNF { get; set; }
    }

    public class Det
    {
        [XmlAttribute] public int nItem { get; set; }
        public Prod prod { get; set; } = new Prod();
        public Imposto imposto { get; set; } = new Imposto();

        [XmlElement("DFeReferenciado")]
        public List<DFeReferenciado> DFeReferenciado { get; set; } = new List<DFeReferenciado>();
    }

    public class DFeReferenciado
    {
        public string chaveAcesso { get; set; } = "";
        public string nItem { get; set; } = "";
    }

    public class Imposto
    {
        public ICMS ICMS { get; set; } = new ICMS();
    }

    public class ICMS
    {
        /// <summary>
        /// Each property matches one ICMS group element by name. ICMS10, ICMS20, ICMS40 and ICMS60
        /// reuse the ICMS00 type, so only their CST child is read.
        /// </summary>
        [XmlElement("ICMS00")]
        public ICMS00? icms00 { get; set; }

        [XmlElement("ICMS10")]
        public ICMS00? icms10 { get; set; }

        [XmlElement("ICMS20")]
        public ICMS00? icms20 { get; set; }

        [XmlElement("ICMS40")]
        public ICMS00? icms40 { get; set; }

        [XmlElement("ICMS60")]
        public ICMS00? icms60 { get; set; }

        [XmlElement("ICMSSN101")]
        public ICMSSN? icmsSn101 { get; set; }

        [XmlElement("ICMSSN102")]
        public ICMSSN? icmsSn102 { get; set; }

        [XmlElement("ICMSSN500")]
        public ICMSSN? icmsSn500 { get; set; }

        [XmlElement("ICMSSN900")]
        public ICMSSN? icmsSn900 { get; set; }

        /// <summary>
        /// Checks the groups in a fixed order and returns the code of the first one present. For an
        /// item holding only ICMSSN102 with CSOSN 102, the first five checks fail and "102" comes
        /// back. With no group present it returns "000", and a present group that lacks its code
        /// element yields null.
        /// </summary>
        public string GetCstOrCsosn()
        {
            if (icms00 != null) return icms00.CST;
            if (icms10 != null) return icms10.CST;
            if (icms20 != null) return icms20.CST;
            if (icms40 != null) return icms40.CST;
            if (icms60 != null) return icms60.CST;
            if (icmsSn101 != null) return icmsSn101.CSOSN;
            if (icmsSn102 != null) return icmsSn102.CSOSN;
            if (icmsSn500 != null) return icmsSn500.CSOSN;
            if (icmsSn900 != null) return icmsSn900.CSOSN;
            return "000";
        }
    }

    public class ICMS00
    {
        public string? CST { get; set; }
    }

    public class ICMSSN
    {
        public string? CSOSN { get; set; }
    }

    /// <summary>
    /// These types are empty, so XmlSerializer skips any child content of these elements when
    /// reading.
    /// </summary>
    public class Emit { }

    public class Dest { }

    public class RefNF { }

    public class Prod { }

    public class Transporta { }

    public class Vol { }

    public class Total
    {
        public TotalICMS ICMSTot { get; set; } = new TotalICMS();
        public ISSQNtot ISSQNtot { get; set; } = new ISSQNtot();
    }

    public class TotalICMS
    {
        /// <summary>
        /// Amounts stay as text so their formatting passes through unchanged, and each default
        /// applies only when its element is absent.
        /// </summary>
        public string vBC { get; set; } = "0.00";
        public string vICMS { get; set; } = "0.00";
        public string vBCST { get; set; } = "0.00";
        public string vST { get; set; } = "0.00";
        public string vProd { get; set; } = "0.00";
        public string vFrete { get; set; } = "0.00";
        public string vSeg { get; set; } = "0.00";
        public string vDesc { get; set; } = "0.00";
        public string vII { get; set; } = "0.00";
        public string vIPI { get; set; } = "0.00";
        public string vPIS { get; set; } = "0.00";
        public string vCOFINS { get; set; } = "0.00";
        public string vOutro { get; set; } = "0.00";
        public string vNF { get; set; } = "0.00";
        public string vTotTrib { get; set; } = "0.00";
        public string vFCP { get; set; } = "0.00";
        public string vICMSUFDest { get; set; } = "0.00";
        public string vICMSUFRemet { get; set; } = "0.00";
    }

    public class Pagamento
    {
        [XmlElement("detPag")]
        public List<DetPag>? detPag { get; set; }
    }

    public class DetPag
    {
        public string? tPag { get; set; }
        public string? vPag { get; set; }
        public string? indPag { get; set; }
    }

    public class Transp
    {
        public string modFrete { get; set; } = "";
        public Transporta transporta { get; set; } = new Transporta();

        [XmlElement("vol")]
        public List<Vol> vol { get; set; } = new List<Vol>();
    }

    public class ISSQNtot
    {
        public string vServ { get; set; } = "0,00";
        public string vBC { get; set; } = "0,00";
        public string vISS { get; set; } = "0,00";
    }

    public class InfAdic
    {
        public string infCpl { get; set; } = "";
    }
}
