/*
 * Authenticates with a Windows network credential at the HTTP handler level rather than per
 * request. No headers are added, initialization completes at once with true, and an unauthorized
 * response triggers no action.
 */
namespace Renlerio.MSCrm.Core.Sdk.Crm50.WebApi
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Common.Threading;
    using MPC.Common.Network.WebClients;

    public sealed class WindowsAuthStrategy : IAuthenticationStrategy
    {
        /// <inheritdoc />
        public AsyncLazy<bool> AuthInitialization => new AsyncLazy<bool>(() => true);

        public WindowsAuthStrategy(NetworkCredential credential)
        {
            _credential = credential ?? throw new ArgumentNullException(nameof(credential));
        }

        private readonly NetworkCredential _credential;

        /// <inheritdoc />
        public Task OnExecuteAsync(ExecutionPlanBase plan) => Task.CompletedTask;

        public Task OnUnauthorizedAsync() => Task.CompletedTask;

        /// <summary>
        /// Each call returns a new handler. PreAuthenticate sends the credentials on later requests
        /// to the same address without waiting for a new challenge.
        /// </summary>
        public HttpClientHandler? GetHttpClientHandler()
            => new HttpClientHandler
            {
                PreAuthenticate = true,
                Credentials = _credential
            };
    }
}
