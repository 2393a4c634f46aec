namespace Renlerio.MSCrm.Core
{
    /// <summary>
    /// The response to one request of an ExecuteTransaction call.
    /// </summary>
    public class CrmExecuteTransactionResponseItem
    {
        public CrmExecuteTransactionResponseItem(int requestIndex, CrmResponse response)
        {
            RequestIndex = requestIndex;
            Response = response;
        }

        public int RequestIndex { get; }
        public CrmResponse Response { get; }
    }
}
