namespace Renlerio.MPC.Common.Integration.MSCrm
{
    /// <summary>
    /// The access mode of a CRM user (systemuser.accessmode).
    /// </summary>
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
