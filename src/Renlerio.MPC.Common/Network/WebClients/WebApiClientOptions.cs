/*
 * Immutable inputs for WebApiClient: the root URI that each plan URI is resolved against, the
 * Polly policy that wraps every send, and the cap on concurrent sends.
 */
using System;
using System.Net.Http;
using Polly;

namespace Renlerio.MPC.Common.Network.WebClients
{
    public class WebApiClientOptions
    {
        public WebApiClientOptions(Uri rootApiUri, IAsyncPolicy<HttpResponseMessage> policy, int concurrencyLimit)
        {
            RootApiUri = rootApiUri;
            Policy = policy;
            ConcurrencyLimit = concurrencyLimit;
        }

        public Uri RootApiUri { get; }
        public IAsyncPolicy<HttpResponseMessage> Policy { get; }

        // 0 or less for no limit.
        public int ConcurrencyLimit { get; }
    }
}
