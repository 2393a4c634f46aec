/*
 * Runs a delete built from DeleteOptions with no request body; only 204 No Content counts as
 * success.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using System.Net;
    using MPC.Common.Network.WebClients;

    public sealed class DeleteExecutionPlan : XrmExecutionPlan
    {
        public DeleteExecutionPlan(DeleteOptions options)
            : base(options)
        {
            this.ExpectedCodes = _deleteResponseCodes;
        }

        private static readonly HttpStatusCode[] _deleteResponseCodes = {
            HttpStatusCode.NoContent // 204
        };
    }
}
