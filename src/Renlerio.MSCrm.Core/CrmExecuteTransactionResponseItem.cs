/*
 * Immutable result for one request in a transaction batch, pairing the request's index with its
 * response.
 */
namespace Renlerio.MSCrm.Core
{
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
