/*
 * Paging settings for a query; PageNumber starts at 1 and the cookie starts null.
 */
namespace Renlerio.MSCrm.Core.Query
{
    public class CrmPagingInfo
    {
        public int Count { get; set; }
        public int PageNumber { get; set; } = 1;
        public string PagingCookie { get; set; }
        public bool ReturnTotalRecordCount { get; set; }
    }
}
