/*
 * Members shared by proxies: the CRM version, the connection identifier and the service URI.
 */
using System;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public interface ICrmProxyBase
    {
        MSCrmVersion CrmVersion { get; }
        ICrmIdentifier CrmIdentifier { get; }
        Uri ServiceUri { get; }
    }
}
