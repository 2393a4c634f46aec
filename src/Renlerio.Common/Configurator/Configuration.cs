using System.Linq;
using System.Xml.Linq;

namespace Renlerio.Common.Configurator
{
    /// <summary>
    /// Reads configuration documents (&lt;mpcconfiguration&gt;).
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// The number of line items (lineitem elements) in a configuration document; 0 for no document.
        /// </summary>
        public static int GetLineItemCount(string configurationXml)
        {
            if (string.IsNullOrWhiteSpace(configurationXml)) return 0;
            return XDocument.Parse(configurationXml).Descendants("lineitem").Count();
        }
    }
}
