/*
 * Authenticates requests by adding a caller-supplied token as the Authorization header of each
 * execution plan. UpdateBearerToken can replace the token later, and there is no setup, no retry
 * handling and no custom HTTP handler.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using System;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Common.Threading;
    using Renlerio.MPC.Common.Network.WebClients;

    public sealed class BearerTokenAuthStrategy : IAuthenticationStrategy
    {
        /// <inheritdoc />
        public AsyncLazy<bool> AuthInitialization => new AsyncLazy<bool>(() => true);

        public BearerTokenAuthStrategy(string bearerToken)
        {
            _bearerToken = bearerToken ?? throw new ArgumentNullException(nameof(bearerToken));
        }

        /// <inheritdoc />
        public Task OnExecuteAsync(ExecutionPlanBase plan)
        {
            // The stored string is sent exactly as given; no scheme prefix is added here.
            plan.Headers.Add(("Authorization", _bearerToken));

            return Task.CompletedTask;
        }

        public void UpdateBearerToken(string bearerToken)
        {
            _bearerToken = bearerToken ?? throw new ArgumentNullException(nameof(bearerToken));
        }

        public Task OnUnauthorizedAsync() => Task.CompletedTask;

        public HttpClientHandler? GetHttpClientHandler() => null;

        private string _bearerToken;
    }
}
