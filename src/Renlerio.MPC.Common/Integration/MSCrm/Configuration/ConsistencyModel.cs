namespace Renlerio.MPC.Common.Integration.MSCrm.Configuration
{
    /// <summary>
    /// How a save of a new record is made consistent.  IndependentWriteRead and WriteTransaction
    /// apply to the SDK proxy; Eventual and Strong to the Web API proxy.
    /// </summary>
    public enum ConsistencyModel
    {
        /// <summary>The record is created or updated in one request.</summary>
        IndependentWriteRead,
        /// <summary>A new record is created empty, then updated; a failed update deletes it.</summary>
        WriteTransaction,
        /// <summary>The record is created or updated in one request.</summary>
        Eventual,
        /// <summary>A new record is created empty, then upserted; a failed upsert deletes it.</summary>
        Strong
    }
}
