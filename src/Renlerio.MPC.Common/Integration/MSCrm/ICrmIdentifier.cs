using System;
using System.Net;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    /// <summary>
    /// Identifies a CRM organization and the way to connect to it.
    /// </summary>
    public interface ICrmIdentifier : ICloneable
    {
        MSCrmVersion CrmVersion { get; }
        MSCrmAuthMode CrmAuthMode { get; }

        /// <summary>
        /// The OAuth authorization header ("Bearer ..."); null when the SOAP service is reached with credentials.
        /// </summary>
        string OAuthHeader { get; }

        string CrmServiceUrl { get; }
        string CrmWebUrl { get; }
        string CrmWebApiUrl { get; }
        NetworkCredential CrmServiceCredentials { get; }
        NetworkCredential ProxyServerCredentials { get; }
    }
}
