namespace Renlerio.MPC.Common.Integration.Query
{
    /// <summary>
    /// The kind of value a condition compares.
    /// </summary>
    public enum BaseValueType
    {
        String,
        Number,
        Datetime
    }
}
