// Stand-in for the Windows toast platform's XML document (Windows.Data.Xml.Dom), which these
// machines lack: System.Xml does the parsing, so bad XML is refused for real.
namespace Windows.Data.Xml.Dom
{
    public class XmlDocument : System.Xml.XmlDocument
    {
    }
}
