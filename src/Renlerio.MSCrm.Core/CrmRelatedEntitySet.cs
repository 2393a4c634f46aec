/*
 * Groups the records joined to a parent through one relationship. The sequence is stored as given,
 * not copied, so a lazy sequence is enumerated again each time it is read, for example on every
 * serialization.
 */
using System.Collections.Generic;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core
{
    public class CrmRelatedEntitySet
    {
        public CrmRelatedEntitySet(CrmName relatedEntityName, string relationshipName, IEnumerable<CrmEntity> relatedCrmEntities)
        {
            RelatedEntityName = relatedEntityName;
            RelationshipName = relationshipName;
            RelatedCrmEntities = relatedCrmEntities;
        }

        public CrmName RelatedEntityName { get; }
        public string RelationshipName { get; }
        public IEnumerable<CrmEntity> RelatedCrmEntities { get; }
    }
}
