using System;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    /// <summary>
    /// What every CRM proxy tells about its connection.
    /// </summary>
    public interface ICrmProxyBase
    {
        MSCrmVersion CrmVersion { get; }
        ICrmIdentifier CrmIdentifier { get; }
        Uri ServiceUri { get; }
    }
}
