/*
 * Adds a security role to a CRM user or removes one, through the systemuserroles_association
 * relationship. Both methods reload the user's roles when the passed user lacks role information.
 * Each sends its request only when the change is needed, so repeated calls do nothing extra.
 */
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core.Sys;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using Renlerio.MPC.Common.Utility;
using Microsoft.Xrm.Sdk.WebServiceClient;
using static Renlerio.MSCrm.Core.Sys.Metadata;

namespace Renlerio.MSCrm.Core.Sdk.Crm50.Sys
{
    public sealed class SystemUserWorkerImpl : Core.Sys.ISystemUserWorker
    {
        void ISystemUserWorker.AssociateUserWithSecurityRole(ICrmServiceProxy proxy, CrmWhoAmI user, Guid securityRoleId)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            // WhoAmI with GetUserRoles replaces the user object so HasRole below has roles to
            // check.
            if (!user.HasRoleInformation)
            {
                //get the background thread's user if it failed to pull user information the first time
                user = proxy.Helper.WhoAmI(user.UserId, CrmWhoAmIFlags.GetUserRoles);
            }

            // The user already has the role, so no association request is sent.
            if (user.HasRole(securityRoleId))
                return;

            var request = new AssociateRequest
            {
                Target = new EntityReference(CrmName.systemuser, user.UserId),
                Relationship = new Relationship("systemuserroles_association"),
                RelatedEntities =
                    new EntityReferenceCollection(new[]
                    {
                        new EntityReference("role", securityRoleId)
                    })
            };

            // Creates the link between the systemuser record and the role record.
            proxy.Execute(request);
        }

        void ISystemUserWorker.DisassociateUserFromSecurityRole(ICrmServiceProxy proxy, CrmWhoAmI user, Guid securityRoleId)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            if (!user.HasRoleInformation)
            {
                //get the background thread's user if it failed to pull user information the first time
                user = proxy.Helper.WhoAmI(user.UserId, CrmWhoAmIFlags.GetUserRoles);
            }

            // The user lacks the role, so there is nothing to disassociate.
            if (!user.HasRole(securityRoleId))
                return;

            var request = new DisassociateRequest
            {
                Target = new EntityReference(CrmName.systemuser, user.UserId),
                Relationship = new Relationship("systemuserroles_association"),
                RelatedEntities =
                    new EntityReferenceCollection(new[]
                    {
                        new EntityReference("role", securityRoleId)
                    })
            };

            proxy.Execute(request);
        }
    }
}
