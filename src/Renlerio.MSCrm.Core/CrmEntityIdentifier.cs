/*
 * Points at one CRM record by logical name and id, with an optional display name. Null is a shared
 * instance with no logical name and Guid.Empty, so its HasId is false. ToString gives the logical
 * name, a colon and the id in braces.
 */
using System;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core
{
    public class CrmEntityIdentifier
    {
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

        public string Name { get; }

        public bool HasId => Id != Guid.Empty;

        public override string ToString()
        {
            return LogicalName + ":" + Id.ToString("B");
        }
    }
}
