/*
 * CRM fault codes as signed ints; unchecked casts let these high-bit hex values fit in int.
 */
namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public enum CrmErrorCodes
    {
        ENTITY_DOES_NOT_EXIST = unchecked((int)0x80040217),
        DUPLICATE_RECORD = unchecked((int)0x80040237),
        RECORD_ALREADY_EXISTS = unchecked((int)0x80040333)
    }
}
