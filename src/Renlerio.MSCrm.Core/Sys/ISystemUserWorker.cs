/*
 * Declares adding and removing a security role, identified by Guid, for the user a CrmWhoAmI
 * describes, through a proxy.
 */
using System;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core.Sys
{
    public interface ISystemUserWorker
    {
        void AssociateUserWithSecurityRole(ICrmServiceProxy proxy, CrmWhoAmI user, Guid securityRoleId);
        void DisassociateUserFromSecurityRole(ICrmServiceProxy proxy, CrmWhoAmI user, Guid securityRoleId);
    }
}
