using System.Net.Http;
using System.Threading.Tasks;
using Renlerio.Common.Threading;

namespace Renlerio.MPC.Common.Network.WebClients
{
    /// <summary>
    /// How a <see cref="WebApiClient"/> authenticates its requests.
    /// </summary>
    public interface IAuthenticationStrategy
    {
        /// <summary>
        /// Awaited once before the first request is sent.
        /// </summary>
        AsyncLazy<bool> AuthInitialization { get; }

        /// <summary>
        /// Called before each attempt to send <paramref name="plan"/>, e.g. to add its Authorization header.
        /// </summary>
        Task OnExecuteAsync(ExecutionPlanBase plan);

        /// <summary>
        /// Called when the service answers 401 (Unauthorized).
        /// </summary>
        Task OnUnauthorizedAsync();

        /// <summary>
        /// The handler of the client's HttpClient, or null for a default handler.
        /// </summary>
        HttpClientHandler? GetHttpClientHandler();
    }
}
