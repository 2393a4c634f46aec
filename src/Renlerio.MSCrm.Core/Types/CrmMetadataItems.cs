/*
 * Names four fixed EntityFilters combinations, each including Entity, and converts them implicitly
 * to EntityFilters; the private constructor means only these values or default(CrmMetadataItems)
 * exist.
 */
using Microsoft.Xrm.Sdk.Metadata;

namespace Renlerio.MSCrm.Core.Types
{
    public struct CrmMetadataItems
    {
        public static readonly CrmMetadataItems Entity = new CrmMetadataItems(EntityFilters.Entity);
        public static readonly CrmMetadataItems Attributes = new CrmMetadataItems(EntityFilters.Entity | EntityFilters.Attributes);
        public static readonly CrmMetadataItems Relationships = new CrmMetadataItems(EntityFilters.Entity | EntityFilters.Relationships);
        public static readonly CrmMetadataItems All = new CrmMetadataItems(EntityFilters.All);

        private readonly EntityFilters _filters;

        private CrmMetadataItems(EntityFilters filters)
        {
            _filters = filters;
        }

        public static implicit operator EntityFilters(CrmMetadataItems items)
        {
            // default(CrmMetadataItems) holds zero filters, which this maps to Entity, so an
            // uninitialized value asks for entity metadata only.
            return items._filters == 0 ? EntityFilters.Entity : items._filters;
        }
    }
}
