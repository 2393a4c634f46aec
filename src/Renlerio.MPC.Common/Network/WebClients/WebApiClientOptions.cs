using System;
using System.Net.Http;
using Polly;

namespace Renlerio.MPC.Common.Network.WebClients
{
    /// <summary>
    /// Where a <see cref="WebApiClient"/> sends its requests, the policy each send runs through and how many may run at once.
    /// </summary>
    public class WebApiClientOptions
    {
        public WebApiClientOptions(Uri rootApiUri, IAsyncPolicy<HttpResponseMessage> policy, int concurrencyLimit)
        {
            RootApiUri = rootApiUri ?? throw new ArgumentNullException(nameof(rootApiUri));
            Policy = policy;
            ConcurrencyLimit = concurrencyLimit;
        }

        public Uri RootApiUri { get; }
        public IAsyncPolicy<HttpResponseMessage> Policy { get; }

        /// <summary>
        /// The most requests sent at once; 0 or less for no limit.
        /// </summary>
        public int ConcurrencyLimit { get; }
    }
}
