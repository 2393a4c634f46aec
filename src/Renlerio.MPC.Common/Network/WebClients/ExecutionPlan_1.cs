/*
 * Plan that produces a TResult through Completion. A subclass sets the parsed value on
 * PlanCompletion inside HandleResponseAsync. WebApiClient then calls TrySetDefaultResult, which
 * only succeeds if nothing was set yet. A value the subclass set is kept, and a plan that sets
 * none completes with default, which is null for reference types.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Renlerio.MPC.Common.Network.WebClients
{
    public abstract class ExecutionPlan<TResult> : ExecutionPlanBase
    {
        protected ExecutionPlan(HttpMethod method, FluentUri uri, object content)
            : base(method, uri, content)
        {
        }

        public Task<TResult> Completion => PlanCompletion.Task;

        protected TaskCompletionSource<TResult> PlanCompletion { get; } = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal override bool TrySetDefaultResult() => PlanCompletion.TrySetResult(default);

        internal override bool TrySetException(Exception exception) => PlanCompletion.TrySetException(exception);

        internal override bool TrySetCanceled() => PlanCompletion.TrySetCanceled();
    }
}
