using System;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core.Sys
{
    /// <summary>
    /// Grants and removes security roles of CRM users.
    /// </summary>
    public interface ISystemUserWorker
    {
        void AssociateUserWithSecurityRole(ICrmServiceProxy proxy, CrmWhoAmI user, Guid securityRoleId);
        void DisassociateUserFromSecurityRole(ICrmServiceProxy proxy, CrmWhoAmI user, Guid securityRoleId);
    }
}
