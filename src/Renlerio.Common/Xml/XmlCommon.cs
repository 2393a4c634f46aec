/*
 * Pretty-prints XML by reparsing it; text that is not valid XML comes back unchanged, but null
 * throws, because only XmlException is caught.
 */
using System.Xml;
using System.Xml.Linq;

namespace Renlerio.Common.Xml
{
    public static class XmlCommon
    {
        public static string FormatXml(string xml)
        {
            try
            {
                return XDocument.Parse(xml).ToString();
            }
            catch (XmlException)
            {
                return xml;
            }
        }
    }
}
