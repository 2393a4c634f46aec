namespace Renlerio.MPC.Common.Integration.MSCrm
{
    /// <summary>
    /// The credentials of a device registered for CRM Online.
    /// </summary>
    public class CrmDeviceInfo
    {
        public string Id { get; set; }
        public string Password { get; set; }
    }
}
