/*
 * CRM versions with numeric values 50 and 90; the example uses v90.
 */
namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public enum MSCrmVersion
    {
        Unknown = 0,
        SDK_CRM50 = 50,
        v90 = 90
    }
}
