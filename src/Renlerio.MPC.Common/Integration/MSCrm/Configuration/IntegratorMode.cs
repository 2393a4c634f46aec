/*
 * Chooses between the two integrator modes; MSCrmSettings.Mode is V70.
 */
namespace Renlerio.MPC.Common.Integration.MSCrm.Configuration
{
    public enum IntegratorMode
    {
        V60,
        V70
    }
}
