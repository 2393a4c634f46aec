using System;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    /// <summary>
    /// How a proxy finds the CRM user it acts for.
    /// </summary>
    public abstract class CrmUserIdentificationMode
    {
    }

    /// <summary>
    /// The user the CRM service reports for the connection (WhoAmI).
    /// </summary>
    public sealed class WhoAmIUserMode : CrmUserIdentificationMode
    {
    }

    /// <summary>
    /// The systemuser whose domain name is the current Windows identity.
    /// </summary>
    public sealed class LookupUserMode : CrmUserIdentificationMode
    {
    }

    /// <summary>
    /// A given systemuser.
    /// </summary>
    public sealed class ExplicitUserMode : CrmUserIdentificationMode
    {
        public ExplicitUserMode(Guid userId)
        {
            UserId = userId;
        }

        public Guid UserId { get; }
    }
}
