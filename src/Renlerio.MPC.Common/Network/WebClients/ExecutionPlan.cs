/*
 * Plan for requests whose caller only needs to know when they end. WebApiClient finishes it once
 * through the three Try overrides; a later call returns false and leaves the first outcome in
 * place.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Renlerio.MPC.Common.Network.WebClients
{
    public abstract class ExecutionPlan : ExecutionPlanBase
    {
        /// <summary>
        /// Continuations run asynchronously, so awaiting code does not run inline inside
        /// WebApiClient's completion calls.
        /// </summary>
        private readonly TaskCompletionSource<bool> _completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        protected ExecutionPlan(HttpMethod method, FluentUri uri, object content)
            : base(method, uri, content)
        {
        }

        public Task Completion => _completion.Task;

        internal override bool TrySetDefaultResult() => _completion.TrySetResult(true);

        internal override bool TrySetException(Exception exception) => _completion.TrySetException(exception);

        internal override bool TrySetCanceled() => _completion.TrySetCanceled();
    }
}
