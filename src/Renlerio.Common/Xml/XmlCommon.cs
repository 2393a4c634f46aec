using System.Xml;
using System.Xml.Linq;

namespace Renlerio.Common.Xml
{
    /// <summary>
    /// XML helpers.
    /// </summary>
    public static class XmlCommon
    {
        /// <summary>
        /// The XML indented for reading; text that is not XML is returned as it is.
        /// </summary>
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
