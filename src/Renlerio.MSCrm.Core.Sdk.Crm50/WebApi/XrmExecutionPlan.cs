/*
 * Turns body-less options into an execution plan by copying the method and address, and adds the
 * MSCRMCallerID impersonation header when a user Id is set.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using MPC.Common.Network.WebClients;

    public abstract class XrmExecutionPlan : ExecutionPlan
    {
        public XrmExecutionPlan(XrmExecutionOptions options)
            : base(options.Method, options.Uri, null)
        {
            if (options.ImpersonatedUser.HasValue)
            {
                this.Headers.Add((Constants.ODataHeaderCallerId, options.ImpersonatedUser.ToString()));
            }
        }
    }
}
