/*
 * Carries one attribute's metadata as settable properties with no logic, typing DataType with the
 * SDK's AttributeTypeCode; the lookup subclass adds only a Targets string array.
 */
using System;
using Microsoft.Xrm.Sdk.Metadata;

namespace Renlerio.MSCrm.Core.Types
{
    public class CrmAttributeMetadata
    {
        public string LogicalName { get; set; }
        /// <summary>
        /// Nullable, so an unset type code reads as null rather than as an enum member.
        /// </summary>
        public AttributeTypeCode? DataType { get; set; }
        public string DataTypeName { get; set; }
        public string AttributeTypeName { get; set; }
        public bool IsCustomField { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public bool IsValidForCreate { get; set; }
        public bool IsValidForRead { get; set; }
        public bool IsValidForUpdate { get; set; }
        public string AttributeOf { get; set; }
        public string CalculationOf { get; set; }
        public string AggregateOf { get; set; }
        public int? MaxLength { get; set; }
        public Guid MetadataId { get; set; }
    }

    public class CrmLookupAttributeMetadata : CrmAttributeMetadata
    {
        public string[] Targets { get; set; }
    }
}
