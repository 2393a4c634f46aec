/*
 * Immutable result for one request in a batch: a fault text, the index of the request it answers,
 * and that request's response.
 */
namespace Renlerio.MSCrm.Core
{
    public class CrmExecuteMultipleResponseItem
    {
        public CrmExecuteMultipleResponseItem(string fault, int requestIndex, CrmResponse response)
        {
            Fault = fault;
            RequestIndex = requestIndex;
            Response = response;
        }

        public string Fault { get; }
        public int RequestIndex { get; }
        public CrmResponse Response { get; }
    }
}
