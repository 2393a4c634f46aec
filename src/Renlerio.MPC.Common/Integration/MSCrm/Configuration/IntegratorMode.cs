namespace Renlerio.MPC.Common.Integration.MSCrm.Configuration
{
    /// <summary>
    /// The product generation the integration runs for.
    /// </summary>
    public enum IntegratorMode
    {
        V60,
        V70
    }
}
