/*
 * Carries an option set's metadata as settable properties, with its options as CrmOption items
 * pairing a label, an integer value and an optional State.
 */
using System;

namespace Renlerio.MSCrm.Core.Types
{
    public class CrmOptionSetMetadata
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool IsCustomizable { get; set; }
        public bool IsGlobal { get; set; }
        public Guid MetadataId { get; set; }
        public string Name { get; set; }
        public CrmOption[] Options { get; set; }
    }

    public class CrmOption
    {
        public string Label { get; set; }
        public int Value { get; set; }
        public int? State { get; set; }
    }
}
