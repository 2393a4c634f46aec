/*
 * Value kind of a Condition; PrepConditionValue formats Datetime values with the "s" pattern.
 */
namespace Renlerio.MPC.Common.Integration.Query
{
    public enum BaseValueType
    {
        String,
        Number,
        Datetime
    }
}
