/*
 * Contract for reading CRM metadata: entities by one name or many with chosen items, all entities,
 * an attribute's option set, and a relationship by name. It also executes untyped requests, is
 * disposable, and shares the base proxy's version, identifier and URI.
 */
using System;
using System.Collections.Generic;
using Renlerio.MSCrm.Core.Types;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public interface ICrmMetadataServiceProxy : ICrmProxyBase, IDisposable
    {
        object Execute(object request);
        CrmEntityMetadata GetEntityMetadata(CrmName name, CrmMetadataItems metadataItems);
        IEnumerable<CrmEntityMetadata> GetEntityMetadata(IEnumerable<CrmName> names, CrmMetadataItems metadataItems);
        IEnumerable<CrmEntityMetadata> GetAllEntitiesMetadata();
        CrmOptionSetMetadata GetOptionSetMetadata(CrmName entityName, string attributeName);
        CrmRelationshipMetadataBase GetRelationshipMetadata(string relationshipName);
    }
}
