/*
 * Mutable connection description for a CRM organization. Static helpers read an organization URL's
 * host to pick an authentication mode and to build a discovery URL.
 */
using System;
using System.Net;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public class CrmIdentifier : ICrmIdentifier
    {
        private const string OnlineDomain = ".dynamics.com";

        public MSCrmVersion CrmVersion { get; set; }
        public MSCrmAuthMode CrmAuthMode { get; set; }
        public string OAuthHeader { get; set; }
        public string CrmServiceUrl { get; set; }
        public string CrmWebUrl { get; set; }
        public string CrmWebApiUrl { get; set; }
        public NetworkCredential CrmServiceCredentials { get; set; }
        public NetworkCredential ProxyServerCredentials { get; set; }

        public object Clone()
        {
            // MemberwiseClone is shallow, so the clone shares the same NetworkCredential
            // instances.
            return MemberwiseClone();
        }

        // CRM Online is reached by federation; other urls are unknown.
        public static MSCrmAuthMode GetCrmAuthMode(string url)
        {
            // new Uri throws on a relative or malformed url.
            var host = new Uri(url).Host;
            return host.EndsWith(OnlineDomain, StringComparison.OrdinalIgnoreCase) ? MSCrmAuthMode.Federation : MSCrmAuthMode.Unknown;
        }

        public static string GetDefaultDiscoveryUrl(MSCrmVersion version, string url)
        {
            var host = new Uri(url).Host;
            // Drops the first host label and prefixes disco., so host a.b.c yields disco.b.c. A
            // host without a dot keeps all of it, because IndexOf gives -1 and the substring
            // starts at 0.
            var region = host.Substring(host.IndexOf('.') + 1);
            return "https://disco." + region + "/XRMServices/2011/Discovery.svc";
        }
    }
}
