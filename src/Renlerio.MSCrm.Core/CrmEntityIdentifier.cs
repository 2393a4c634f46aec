using System;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core
{
    /// <summary>
    /// A reference to a CRM record: its entity name and id.
    /// </summary>
    public class CrmEntityIdentifier
    {
        /// <summary>
        /// A reference to no record.
        /// </summary>
        public static readonly CrmEntityIdentifier Null = new CrmEntityIdentifier(null, Guid.Empty);

        public CrmEntityIdentifier(CrmName logicalName, Guid id)
            : this(logicalName, id, null)
        {
        }

        public CrmEntityIdentifier(CrmName logicalName, Guid id, string name)
        {
            LogicalName = logicalName;
            Id = id;
            Name = name;
        }

        public CrmName LogicalName { get; }
        public Guid Id { get; }

        /// <summary>
        /// The primary name of the record, when known.
        /// </summary>
        public string Name { get; }

        public bool HasId => Id != Guid.Empty;

        public override string ToString()
        {
            return LogicalName + ":" + Id.ToString("B");
        }
    }
}
