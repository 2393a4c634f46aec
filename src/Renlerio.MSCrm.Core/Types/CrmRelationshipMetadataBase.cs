/*
 * Carries relationship metadata as settable properties: a base with id, schema name and
 * customization flags; a many-to-many type naming both entities, their intersect attributes and
 * the intersect entity; and a one-to-many type naming the referenced and referencing entity and
 * attribute plus a cascade configuration, which holds one SDK CascadeType per action.
 */
using System;
using Microsoft.Xrm.Sdk.Metadata;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core.Types
{
    /// <summary>
    /// Abstract, so only the two derived relationship kinds can be created.
    /// </summary>
    public abstract class CrmRelationshipMetadataBase
    {
        public Guid MetadataId { get; set; }
        public bool IsCustomizable { get; set; }
        public bool IsCustomRelationship { get; set; }
        public bool IsManaged { get; set; }
        public string SchemaName { get; set; }
    }

    public class CrmManyToManyRelationshipMetadata : CrmRelationshipMetadataBase
    {
        public CrmName Entity1LogicalName { get; set; }
        public string Entity1IntersectAttribute { get; set; }
        public CrmName Entity2LogicalName { get; set; }
        public string Entity2IntersectAttribute { get; set; }
        public CrmName IntersectEntityName { get; set; }
    }

    public class CrmOneToManyRelationshipMetadata : CrmRelationshipMetadataBase
    {
        public CrmName ReferencedEntity { get; set; }
        public string ReferencedAttribute { get; set; }
        public CrmName ReferencingEntity { get; set; }
        public string ReferencingAttribute { get; set; }
        /// <summary>
        /// A reference property with no initializer, so it stays null until assigned.
        /// </summary>
        public CrmCascadeConfiguration CascadeConfiguration { get; set; }
    }

    public class CrmCascadeConfiguration
    {
        public CascadeType Assign { get; set; }
        public CascadeType Delete { get; set; }
        public CascadeType Merge { get; set; }
        public CascadeType Reparent { get; set; }
        public CascadeType Share { get; set; }
        public CascadeType Unshare { get; set; }
    }
}
