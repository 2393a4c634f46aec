/*
 * Read-only view of the connection settings passed to a proxy, cloneable so callers can copy it;
 * CrmIdentifier implements it with setters.
 */
using System;
using System.Net;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public interface ICrmIdentifier : ICloneable
    {
        MSCrmVersion CrmVersion { get; }
        MSCrmAuthMode CrmAuthMode { get; }

        // Null when the SOAP service is reached with credentials.
        string OAuthHeader { get; }

        string CrmServiceUrl { get; }
        string CrmWebUrl { get; }
        string CrmWebApiUrl { get; }
        NetworkCredential CrmServiceCredentials { get; }
        NetworkCredential ProxyServerCredentials { get; }
    }
}
