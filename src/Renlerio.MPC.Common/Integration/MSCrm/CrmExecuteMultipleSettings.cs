/*
 * Options for ExecuteMultiple: stop on the first error unless ContinueOnError is set, and return
 * responses unless switched off.
 */
namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public class CrmExecuteMultipleSettings
    {
        public bool ContinueOnError { get; set; }
        public bool ReturnResponses { get; set; } = true;
    }
}
