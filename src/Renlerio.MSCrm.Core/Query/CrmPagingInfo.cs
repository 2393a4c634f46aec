namespace Renlerio.MSCrm.Core.Query
{
    /// <summary>
    /// The page of a query's results to return.
    /// </summary>
    public class CrmPagingInfo
    {
        public int Count { get; set; }
        public int PageNumber { get; set; } = 1;
        public string PagingCookie { get; set; }
        public bool ReturnTotalRecordCount { get; set; }
    }
}
