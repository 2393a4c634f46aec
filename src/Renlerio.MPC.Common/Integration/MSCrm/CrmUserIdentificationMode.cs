/*
 * Ways for a proxy to identify its current user. The abstract base has no members, and only
 * ExplicitUserMode carries data, a fixed user id.
 */
using System;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public abstract class CrmUserIdentificationMode
    {
    }

    public sealed class WhoAmIUserMode : CrmUserIdentificationMode
    {
    }

    public sealed class LookupUserMode : CrmUserIdentificationMode
    {
    }

    public sealed class ExplicitUserMode : CrmUserIdentificationMode
    {
        public ExplicitUserMode(Guid userId)
        {
            UserId = userId;
        }

        public Guid UserId { get; }
    }
}
