namespace Renlerio.MSCrm.Core
{
    /// <summary>
    /// The outcome of one request of an ExecuteMultiple call: its response or its fault.
    /// </summary>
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
