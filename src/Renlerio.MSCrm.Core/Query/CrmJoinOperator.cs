/*
 * Join kinds a CrmLinkEntity can use: inner or left outer.
 */
namespace Renlerio.MSCrm.Core.Query
{
    public enum CrmJoinOperator
    {
        Inner,
        LeftOuter
    }
}
