/*
 * CRM user access levels, each with an explicit integer from 0 to 5.
 */
namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public enum CrmAccessMode
    {
        ReadWrite = 0,
        Administrative = 1,
        Read = 2,
        SupportUser = 3,
        NonInteractive = 4,
        DelegatedAdmin = 5
    }
}
