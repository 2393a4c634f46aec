/*
 * Carries one entity's metadata as settable properties: names, object type code and id, an array
 * of attribute metadata, and three relationship sequences, of which the many-to-one and
 * one-to-many ones share the CrmOneToManyRelationshipMetadata type.
 */
using System;
using System.Collections.Generic;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core.Types
{
    public class CrmEntityMetadata
    {
        public CrmName LogicalName { get; set; }
        public int ObjectTypeCode { get; set; }
        public string EntityName { get; set; }
        public string PluralEntityName { get; set; }
        public Guid MetadataId { get; set; }
        public CrmAttributeMetadata[] Attributes { get; set; }
        public IEnumerable<CrmManyToManyRelationshipMetadata> ManyToManyRelationships { get; set; }
        public IEnumerable<CrmOneToManyRelationshipMetadata> ManyToOneRelationships { get; set; }
        public IEnumerable<CrmOneToManyRelationshipMetadata> OneToManyRelationships { get; set; }
    }
}
