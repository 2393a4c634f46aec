namespace Renlerio.MPC.Common.Integration.MSCrm.Configuration
{
    // IndependentWriteRead and WriteTransaction apply to the SDK proxy; Eventual and Strong to the Web API proxy.
    public enum ConsistencyModel
    {
        IndependentWriteRead,
        WriteTransaction,
        Eventual,
        Strong
    }
}
