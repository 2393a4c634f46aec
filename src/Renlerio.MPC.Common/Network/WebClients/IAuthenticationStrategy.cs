/*
 * Hooks WebApiClient calls: an awaited initialization, a call before each request attempt, a call
 * after any 401, and an optional handler.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Renlerio.Common.Threading;

namespace Renlerio.MPC.Common.Network.WebClients
{
    public interface IAuthenticationStrategy
    {
        AsyncLazy<bool> AuthInitialization { get; }

        Task OnExecuteAsync(ExecutionPlanBase plan);

        Task OnUnauthorizedAsync();

        HttpClientHandler? GetHttpClientHandler();
    }
}
