/*
 * Sets up requests the same way as the single-argument content plan, but builds on a plan that
 * produces a TResult, as creation does with the new Guid.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using MPC.Common.Network.WebClients;

    public abstract class XrmExecutionPlanWithContent<TContent, TResult> : ExecutionPlan<TResult>
    {
        public XrmExecutionPlanWithContent(XrmExecutionOptions<TContent> options)
            : base(options.Method, options.Uri, options.Content)
        {
            if (options.ImpersonatedUser.HasValue)
            {
                this.Headers.Add((Constants.ODataHeaderCallerId, options.ImpersonatedUser.ToString()));
            }

            if (options is IDuplicateDetectionOption duplicateDetectionOptions)
            {
                // The header is added only on opt-in; otherwise the server's default behaviour
                // applies.
                if (duplicateDetectionOptions.EnableDuplicateDetection)
                {
                    this.Headers.Add((Constants.ODataHeaderSuppressDuplicateDetection, Constants.False));
                }
            }
        }
    }
}
