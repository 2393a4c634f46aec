/*
 * One page of query results: the entities, whether more records follow, the paging cookie for the
 * next request, and a total record count.
 */
using Renlerio.MSCrm.Core;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public class CrmEntityPage
    {
        public CrmEntityPage(CrmEntity[] entities, bool moreRecords, string pagingCookie, int totalRecordCount)
        {
            Entities = entities;
            MoreRecords = moreRecords;
            PagingCookie = pagingCookie;
            TotalRecordCount = totalRecordCount;
        }

        /// <summary>
        /// The array is stored as given, not copied, so later changes to it show through.
        /// </summary>
        public CrmEntity[] Entities { get; }
        public bool MoreRecords { get; }
        public string PagingCookie { get; }
        public int TotalRecordCount { get; }
    }
}
