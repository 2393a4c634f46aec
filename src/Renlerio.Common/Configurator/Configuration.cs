/*
 * Counts lineitem elements at any depth of a configuration XML text; null, empty or white-space
 * input counts as zero, and malformed XML throws.
 */
using System.Linq;
using System.Xml.Linq;

namespace Renlerio.Common.Configurator
{
    public static class Configuration
    {
        public static int GetLineItemCount(string configurationXml)
        {
            if (string.IsNullOrWhiteSpace(configurationXml)) return 0;
            return XDocument.Parse(configurationXml).Descendants("lineitem").Count();
        }
    }
}
