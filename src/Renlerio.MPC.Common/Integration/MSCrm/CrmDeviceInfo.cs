/*
 * Mutable holder for a device id and a password string.
 */
namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public class CrmDeviceInfo
    {
        public string Id { get; set; }
        public string Password { get; set; }
    }
}
