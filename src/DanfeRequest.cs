/*
 * Plain data holder for XML text, a path and the integers tpImp and tpAmb.
 */
namespace AssinadorNFCeApi.Controllers
{
    public class DanfeRequest
    {
        public string Xml { get; set; } = string.Empty;
        public string Path{ get; set; } = string.Empty;
        public int tpImp { get; set; }
        public int tpAmb { get; set; }

    }
}
