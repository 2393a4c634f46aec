/*
 * How CRM authenticates; CrmIdentifier.GetCrmAuthMode returns only Unknown or Federation.
 */
namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public enum MSCrmAuthMode
    {
        Unknown = 0,
        Windows = 1,
        Federation = 2
    }
}
